/*
 * Scoped<T> is a scope that hands an entity of type T to each dependent as that dependent is
 * prepared for activation. ScopedEntitySource<T> supplies that entity from outside. Its activation
 * waits on a task completion source until TryProvide sets a value, and invalidation cancels the
 * pending task.
 */
using System.Threading.Tasks;
using Google.Draroro.Utils;

namespace Google.Draroro.Scoping {
    public abstract class Scoped<T> : Scope {
        public static BuiltScopedEntity<T> Invalidated { get; } = BuiltScopedEntity<T>.InvalidatedInstance;

        /// <summary>
        /// A scope built with invalidated set to true starts in Invalidated instead of Pending.
        /// </summary>
        private protected Scoped(string name, bool invalidated = false) : base(name, invalidated ? ScopeLifeStage.Invalidated : ScopeLifeStage.Pending) { }

        private protected sealed override void PrepareDependentForActivation(IScope dependent) => dependent.ProvideEntity(this, GetProvidedEntity());

        private protected abstract T GetProvidedEntity();
    }

    public sealed class ScopedEntitySource<T> :
        Scoped<T>, IAdopted<ScopedEntitySource<T>> {
        private readonly TaskCompletionSource<T> _source = new TaskCompletionSource<T>();

        internal ScopedEntitySource(string name) : base(name, false) { }

        ScopedEntitySource<T> IAdopted<ScopedEntitySource<T>>.Scope => this;

        protected override Task OnActivatingAsync() => _source.WaitAsOwnerAsync(InvalidationToken);

        /// <summary>
        /// Only the first call can complete the source. Later calls, or calls after invalidation
        /// has canceled it, return false.
        /// </summary>
        public bool TryProvide(T entity) => _source.TrySetResult(entity);

        private protected override T GetProvidedEntity() {
            // This guards the Result read below, so an entity that was never provided is not
            // waited on here.
            Check.True(_source.Task.IsCompleted, $"GetProvidedEntity called before {Name} is activated.");
            return _source.Task.Result;
        }

        // Promote these methods to public.

        /// <seealso cref="Scope.Invalidate(IScopeInvalidationReason)"/>
        public void Invalidate(IScopeInvalidationReason reason = null) => base.Invalidate(reason);

        public void Invalidate<TReason>() where TReason : SingletonReason<TReason>, new() => base.Invalidate<TReason>();

        protected override void OnInvalidated() => _source.TrySetCanceled();
    }
}
