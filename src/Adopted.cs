/*
 * Wraps a scope in an IAdopted handle whose Invalidate overloads forward to the scope's
 * InvalidateInternal; the generic overload passes the reason type's shared singleton Instance.
 */
namespace Google.Draroro.Scoping
{
    internal sealed class Adopted<TScope>
        : IAdopted<TScope>
        where TScope : class, IScope
    {
        internal Adopted(TScope scope)
        {
            Scope = scope;
        }

        public TScope Scope
        {
            get;
        }

        public void Invalidate(IScopeInvalidationReason? reason = null)
        {
            Scope.InvalidateInternal(reason);
        }

        public void Invalidate<TReason>()
            where TReason
            : SingletonReason<TReason>, new()
        {
            Scope.InvalidateInternal(SingletonReason<TReason>.Instance);
        }
    }
}
