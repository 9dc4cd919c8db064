using Google.Draroro.Utils;

namespace Google.Draroro.Scoping
{
    /// <summary>
    /// Only one instance of this type can be constructed per top level scope to have a controller object managing
    /// the entire program stages life cycle.
    ///
    /// <remarks>
    /// No type lookup provided over TopLevelScope for now.
    /// </remarks>
    /// </summary>
    public sealed class ProgramStagesController
    {
        readonly TopLevelScope _topLevelScope;

        /// <summary>
        /// Constructs the singleton object managing the <see cref="ProgramStageScope"/>s that descend
        /// from the <see cref="TopLevelScope"/>, which are accessed via their <see cref="ProgramStageScope{TSelf}.Instance"/>.
        /// There can be only one <see cref="ProgramStagesController"/> instance associated with the
        /// <see cref="TopLevelScope"/>.
        /// </summary>
        public ProgramStagesController()
        {
            // Reading Instance may create the top level scope as a side effect.
            _topLevelScope = ProgramStageScope<TopLevelScope>.Instance;
            // Only the first controller succeeds. A second one fails here, after it has already
            // read the instance.
            Check.True(_topLevelScope.SetAssociatedWithProgramStagesController(),
                $"A {nameof(ProgramStagesController)} associated with the current" +
                $" {nameof(TopLevelScope)} already exists");
        }

        public bool IsTopLevelScopeActive => _topLevelScope.IsActive;

        /// <summary>
        /// Activate a specific program stage scope by type. Its parent stage is expected to be
        /// active already. Nothing happens while the top level scope is not active.
        /// </summary>
        /// <typeparam name="TProgramStageScope">
        /// The stage to activate.
        /// </typeparam>
        public void Activate<TProgramStageScope>() where TProgramStageScope : ProgramStageScope<TProgramStageScope>, new()
        {
            // With checkParentActive set, an inactive parent fails the Check instead of being
            // activated.
            GetProgramStageScopeOrNull<TProgramStageScope>()?.Activate(checkParentActive: true);
        }

        /// <summary>
        /// Activate a specific program stage scope by type along with the stages leading into it.
        /// Nothing happens while the top level scope is not active.
        /// </summary>
        /// <typeparam name="TProgramStageScope">
        /// This scope will be activated along the scopes leading into it.
        /// </typeparam>
        public void ActivatePath<TProgramStageScope>() where TProgramStageScope : ProgramStageScope<TProgramStageScope>, new()
        {
            // Without the flag, Activate recursively activates each inactive ancestor first, top
            // down.
            GetProgramStageScopeOrNull<TProgramStageScope>()?.Activate();
        }

        ProgramStageScope? GetProgramStageScopeOrNull<TProgramStageScope>()
            where TProgramStageScope : ProgramStageScope<TProgramStageScope>, new()
        {
            // Null makes both Activate methods do nothing while the top level scope is not active.
            return _topLevelScope.IsActive ? ProgramStageScope<TProgramStageScope>.Instance : null;
        }
    }

    /// <summary>
    /// A program stage scope hosted by the program stage scope <typeparamref name="TParent"/>.
    /// </summary>
    /// <typeparam name="TSelf">
    /// The derived scope type.
    /// </typeparam>
    /// <typeparam name="TParent">
    /// The parent program stage scope type.
    /// </typeparam>
    public abstract class ProgramStageScope<TSelf, TParent> : ProgramStageScope<TSelf>
        where TSelf : ProgramStageScope<TSelf, TParent>, new()
        where TParent : ProgramStageScope<TParent>, new()
    {
        /// <summary>
        /// The parent's Instance is fetched before this constructor runs, so building a child also
        /// builds its whole chain of ancestors.
        /// </summary>
        protected ProgramStageScope() : base(ProgramStageScope<TParent>.Instance)
        { }
    }

    /// <summary>
    /// A program stage scope of which a single instance exists per type, accessed via <see cref="Instance"/>.
    /// </summary>
    public abstract class ProgramStageScope<TSelf> : ProgramStageScope where TSelf : ProgramStageScope<TSelf>, new()
    {
        public static TSelf Instance => GetOrCreateSingletonInstance();

        /// Construct a scope that is pre-registered for the entire ProgramStageScope life cycle
        /// returned by each <see cref="Instance"/>.
        private protected ProgramStageScope() : base()
        {
            // Any construction that does not go through GetOrCreateSingletonInstance fails this
            // check, because _creationThread holds only that thread.
            VerifyOnCreationThread();
        }

        /// Construct a scope that is pre-registered for the entire ProgramStageScope life cycle
        /// but as hosted in the parent scope.
        private protected ProgramStageScope(ProgramStageScope parentStageScope) : base(parentStageScope)
        {
            VerifyOnCreationThread();
        }

        void VerifyOnCreationThread() =>
            Check.True(_creationThread.Value == Thread.CurrentThread,
                $"{Name} should only be constructed via {Namer.Name<TSelf>()}.{nameof(Instance)}");

        static TSelf GetOrCreateSingletonInstance()
        {
            TSelf instance = _singletonInstance!;

            // If the instance is accessed only after the underlying top level scope has been invalidated, it should
            // establish the invalidation path to signal that it's no longer valid, as opposed to it just assuming
            // it's still valid.
            if (instance != null)
            {
                instance.InvalidateIfTopLevelScopeInvalidated();
                // A cached instance whose top level scope is no longer current is replaced with a
                // fresh one.
                if (instance.FindTopLevelScope().IsCurrent)
                {
                    return instance;
                }
            }

            var newCreationThread = Thread.CurrentThread;
            // _creationThread works as a lock: only the thread that sets it from null may
            // construct.
            while (!_creationThread.CompareAndSet(null, newCreationThread))
            {
                // Another thread is in the process of initializing the instance, unless it's this very thread,
                // in which case the construction of the scope led back to accessing its own instance.
                var otherThread = _creationThread.Value;

                // The same thread finding itself already set means constructing TSelf led back
                // into its own Instance, so waiting would deadlock.
                if (otherThread == newCreationThread)
                {
                    throw Fatality.Finish("Cyclic path detected while constructing "
                        + $"{Namer.Name<TSelf>()}");
                }

                // Keep waiting until the other thread is done constructing, but not forever.
                if (otherThread != null && !SpinWait.SpinUntil(()
                    => _creationThread.Value == null, TimeSpan.FromSeconds(15)))
                {
                    throw Fatality.Finish("Cyclic path suspected while constructing "
                        + $"{Namer.Name<TSelf>()}; timed out waiting for"
                        + $" thread {otherThread.ManagedThreadId} to finish creation of the same scope");
                }
            }
            try
            {
                // Double-check the 'validity' (see above)
                instance = _singletonInstance!;
                // Another thread may have finished constructing while this one was waiting for the
                // lock.
                if (instance != null)
                {
                    instance.InvalidateIfTopLevelScopeInvalidated();
                    if (instance.FindTopLevelScope().IsCurrent)
                    {
                        return instance;
                    }
                }

                instance = new TSelf();
                _singletonInstance = instance;
                // A scope created after the top level scope has gone inactive is invalidated right
                // away rather than left pending.
                instance.InvalidateIfTopLevelScopeInvalidated();
                return instance;
            }
            finally
            {
                // The lock is released even if construction throws, so a later access can try
                // again.
                _creationThread.Value = null;
            }
        }

        static volatile TSelf? _singletonInstance;
        static AtomicReference<Thread?> _creationThread;
    }

    /// <summary>
    /// The base of all program stage scopes.
    /// </summary>
    public abstract class ProgramStageScope : Scope
    {
        readonly ProgramStageScope? _parentStageScope;

        /// <summary>
        /// Initial construction of a ProgramStageScope without a parent.
        /// </summary>
        private protected ProgramStageScope() :
            // Special case for this constructor - starts out Active
            base(null, ScopeLifeStage.Active, null!)
        { }

        /// <summary>
        /// Build a ProgramStageScope hosted inside another explicit existing ProgramStageScope. 
        /// </summary>
        /// <param name="parentStageScope">
        /// The parent ProgramStageScope.
        /// </param>
        private protected ProgramStageScope(ProgramStageScope parentStageScope) :
            // Unlike the other constructor, the LifeStage is Pending since the scope is to be activated later.
            base(null,
                ScopeLifeStage.Pending, parentStageScope.FindTopLevelScope())
        {
            _parentStageScope = parentStageScope;
        }

        internal ProgramStageScope? Parent => _parentStageScope;

        /// <summary>
        /// Always expected to find and return a top level scope, being either this scope or its host.
        /// Failing to do so throws an <see cref="InvalidOperationException"/>.
        /// </summary>
        private protected TopLevelScope FindTopLevelScope()
        {
            return
                this is TopLevelScope topLevelScope ? topLevelScope :
                ((IScope)this).Host is TopLevelScope topLevelScopeHost ? topLevelScopeHost :
                throw new InvalidOperationException("Unexpectedly could not locate the associated " +
                    $"{nameof(TopLevelScope)} from {Name}");
        }

        internal void Activate(bool checkParentActive = false)
        {
            if (IsActive)
            {
                return;
            }
            InvalidateIfTopLevelScopeInvalidated();
            // Invalidation is final here: an invalidated stage is never activated.
            if (IsInvalidated)
            {
                return;
            }

            // Only a parentless stage has no parent, and that stage starts Active, so it has
            // already returned above.
            Check.NotNull(_parentStageScope);
            if (checkParentActive)
            {
                Check.True(_parentStageScope.IsActive,
                    $"{Name} cannot be activated because its parent {_parentStageScope.Name} is not active");
            }
            else
            {
                _parentStageScope.Activate();
            }

            AdoptSelfForActivationOrInvalidation(this);
        }

        void AdoptSelfForActivationOrInvalidation(IScope self)
        {
            self.BeginActivation(self.Host!, _parentStageScope!, null!, null!, null!, null!);
        }

        private protected void InvalidateIfTopLevelScopeInvalidated()
        {
            // only for scopes that are still pending
            if (LifeStage != ScopeLifeStage.Pending)
            {
                return;
            }
            // no change
            if (FindTopLevelScope().IsActive)
            {
                return;
            }

            // Establish the invalidation path for this scope by triggering the invalidation chain along the
            // scopes down to this scope.
            Log.Debug($"{Name}'s associated {nameof(TopLevelScope)} is invalidated; establishing invalidation path");

            // Ancestors are invalidated first, so the invalidation proceeds from the top down to
            // this scope.
            _parentStageScope?.InvalidateIfTopLevelScopeInvalidated();

            AdoptSelfForActivationOrInvalidation(this);
        }

        /// <summary>
        /// These overrides are sealed, so stage scopes cannot add activation or invalidation work
        /// of their own.
        /// </summary>
        protected sealed override Task OnActivatingAsync() => Task.CompletedTask;

        protected sealed override Task OnActiveAsync() => Task.CompletedTask;

        protected sealed override void OnActive() { }

        protected sealed override Task OnInvalidatedAsync(Task unused) => Task.CompletedTask;

        protected sealed override void OnInvalidated() { }
    }
}
