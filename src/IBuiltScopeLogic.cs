using System.Threading.Tasks;

namespace Google.Draroro.Scoping
{
    /// <summary>
    /// This contains libraries-defined logic for a 'built scope': what it does while activating,
    /// and the operation it then runs.
    /// </summary>
    /// <typeparam name="TResult">The result of the operation.</typeparam>
    interface IBuiltScopeLogic<TResult>
    {
        /// <summary>
        /// Runs while the scope is activating.
        /// </summary>
        /// <param name="scope">The scope being activated.</param>
        Task OnActivatingAsync(Scope scope);

        /// <summary>
        /// Runs the scope's operation.
        /// </summary>
        /// <param name="scope">The scope running the operation.</param>
		Task<TResult> OperateAsync(Scope scope);
    }
}
