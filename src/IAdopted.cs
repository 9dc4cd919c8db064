namespace Google.Draroro.Scoping
{
    /// <summary>
    /// A relatively simple-to-use type to allow users of a given scope type to access the scope
    /// and manage its lifetime.
    /// </summary>
    public interface IAdopted<out TScope> where TScope : class, IScope
    {
        /// <summary>
        /// Gets the adopted scope instance.
        /// </summary>
        TScope Scope { get; }

        /// <inheritdoc cref="IScope.InvalidateInternal" />
        void Invalidate(IScopeInvalidationReason? reason = null);

        /// <inheritdoc cref="Scope.Invalidate{TReason}" />
        void Invalidate<TReason>() where TReason : SingletonReason<TReason>, new();
    }
}
