/*
 * Gives a parent a handle on a child scope and its invalidation. Both overloads go through the
 * scope's explicit IScope.InvalidateInternal, and the generic one passes the reason type's shared
 * singleton instance.
 */
namespace Google.Draroro.Scoping
{
    internal sealed class CustomScopeParentView<S> : IScopeParentView<S>
        where S : Scope
    {
        internal CustomScopeParentView(S scope)
        {
            Scope = scope;
        }
        
        public S Scope { get; }

        public void Invalidate(IScopeInvalidationReason? reason = null)
            => ((IScope)Scope).InvalidateInternal(reason);

        public void Invalidate<TReason>()
            where TReason : SingletonReason<TReason>, new()
            => ((IScope)Scope).InvalidateInternal(SingletonReason<TReason>.Instance);
    }
}
