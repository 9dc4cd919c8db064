using Google.Draroro.Utils;
using System;
using System.Threading.Tasks;

namespace Google.Draroro.Scoping
{
    /// <summary>
    /// A scope that provides an entity once active; the disposal state machine below decides which
    /// path disposes that entity, so it is disposed at most once.
    /// </summary>
    public sealed class BuiltScopedEntity<T>
        : Scoped<T>
        , IAdopted<BuiltScopedEntity<T>>
    {
        // State transitions:
        //
        //  NotRequested  ==> Requested                  (DisposeOnInvalidated)
        //  NotRequested  ==> Invalidated                (OnInvalidatedAsync)
        //  Requested     ==> Acknowledged               (OnInvalidatedAsync, when active)
        //  Requested     ==> RequestedAfterInvalidated  (OnInvalidatedAsync, when not active)
        //  Invalidated   ==> RequestedAfterInvalidated  (DisposeOnInvalidated)
        //
        private enum EntityDisposalState
        {
            NotRequested,
            Requested,
            Acknowledged,
            Invalidated,
            RequestedAfterInvalidated,
        }

        private readonly IBuiltScopeLogic<T> _logic;
        private T _providedEntity;
        private AtomicInteger _entityDisposalState; // of enum EntityDisposalState

        internal static BuiltScopedEntity<T> InvalidatedInstance { get; } = new BuiltScopedEntity<T>();

        private BuiltScopedEntity()
            : base($"[inval]<{Namer.Name<T>()}>", invalidated: true)
        {
        }

        internal BuiltScopedEntity(IBuiltScopeLogic<T> logic, string name)
            : base(name, invalidated: false)
        {
            _logic = Check.NotNull(logic);
        }

        BuiltScopedEntity<T> IAdopted<BuiltScopedEntity<T>>.Scope => this;

        /// <summary>
        /// Safe to call repeatedly or concurrently; only the first transition out of NotRequested
        /// or Invalidated has any effect, and later calls just return this.
        /// </summary>
        public BuiltScopedEntity<T> DisposeOnInvalidated()
        {
            // At most one thread gets a successful result from CompareAndSet(to Requested) ...
            if (_entityDisposalState.CompareAndSet((int)EntityDisposalState.NotRequested, (int)EntityDisposalState.Requested))
            {
                return this;
            }

            // ... and at most one thread gets a successful result from CompareAndSet(to RequestedAfterInvalidated).
            if (_entityDisposalState.CompareAndSet((int)EntityDisposalState.Invalidated, (int)EntityDisposalState.RequestedAfterInvalidated))
            {
                // If already invalid,
                if (WasActive)
                {
                    // initiate provided entity disposal immediately.
                    DisposeEntityAsync(WaitForInvalidationAsync());
                }
            }

            return this;
        }

        public new void Invalidate(IScopeInvalidationReason? reason = null)
        {
            base.Invalidate(reason);
        }

        public new void Invalidate<TReason>()
            where TReason
            : SingletonReason<TReason>, new()
        {
            base.Invalidate<TReason>();
        }

        /// <summary>
        /// The entity is stored before the disposal state is read, so a disposal request that
        /// landed while OperateAsync ran is still honoured here.
        /// </summary>
        protected override async Task OnActivatingAsync()
        {
            await _logic.OnActivatingAsync(this).ConfigureAwait(continueOnCapturedContext: false);

            _providedEntity = await _logic.OperateAsync(this).ConfigureAwait(continueOnCapturedContext: false);

            // In case of racing between thread X initiating disposal and thread Y providing the entity,
            // ensure we call DisposeEntityAsync here in case we lost the race initiating OnInvalidatedAsync-provided disposal.
            if (_entityDisposalState.Value == (int)EntityDisposalState.RequestedAfterInvalidated)
            {
                DisposeEntityAsync(Task.CompletedTask);
            }
        }

        private protected override T GetProvidedEntity()
        {
            // When an entity of type T can be disposed, the caller must coordinate disposal with the lifetime of the BuiltScopedEntity<T> referenced by a Scoped<T> object.
            return _providedEntity;
        }

        /// <summary>
        /// Returns without disposing when disposal was never requested; the Invalidated state then
        /// lets a later DisposeOnInvalidated start disposal itself.
        /// </summary>
        protected override Task OnInvalidatedAsync(Task dependentInvalidationTask)
        {
            if (_entityDisposalState.CompareAndSet((int)EntityDisposalState.NotRequested, (int)EntityDisposalState.Invalidated))
            {
                // Disposal not requested.
                return Task.CompletedTask;
            }

            // If the scope never became active there is no entity yet, so disposal is deferred to
            // OnActivatingAsync via RequestedAfterInvalidated.
            var stateAfterRequested = WasActive ? EntityDisposalState.Acknowledged : EntityDisposalState.RequestedAfterInvalidated;

            if (_entityDisposalState.CompareAndSet((int)EntityDisposalState.Requested, (int)stateAfterRequested))
            {
                if (!WasActive)
                {
                    // Entity will be disposed in OnActivatingAsync.
                    return Task.CompletedTask;
                }
            }

            // Reached when disposal was requested and the scope was active, waiting for dependents
            // to finish invalidating before disposal.
            return DisposeEntityAsync(dependentInvalidationTask);
        }

        /// <summary>
        /// Prefers IAsyncDisposable over IDisposable so an entity implementing both is disposed
        /// only once; disposal errors are logged, not thrown.
        /// </summary>
        private async Task DisposeEntityAsync(Task nonFaultingPreDisposalTask)
        {
            IAsyncDisposable? asyncDisposable = _providedEntity as IAsyncDisposable;
            IDisposable? disposable = asyncDisposable == null ? _providedEntity as IDisposable : null;

            if (asyncDisposable != null || disposable != null)
            {
                // Allow any other disposal dependencies to be disposed first.
                await nonFaultingPreDisposalTask;

                try
                {
                    if (asyncDisposable != null)
                    {
                        await asyncDisposable.DisposeAsync();
                    }

                    disposable?.Dispose();
                }
                catch (Exception exception)
                {
                    Log.Error($"{Name} provided entity disposal error: {exception:full}");
                }
            }

            // Clears the reference even for non-disposable entities, so the entity is no longer
            // held after invalidation.
            _providedEntity = default!;
        }
    }
}
