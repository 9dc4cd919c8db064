using Google.Draroro.Utils;
using Google.Play.Games.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using static Google.Draroro.Utils.CheckRequireErrorMessageHandler;

namespace Google.Draroro.Scoping
{
    /// <summary>
    /// A Scope represents a unit of work, state, or level of concern inside a system.
    /// It is modeled as an invocation of a function in a program, but long-lived rather than just one logical "call".
    /// </summary>
    public abstract class Scope : ScopeHost, IScope
    {
        /// <summary>
        /// Shared logger for all scopes. Messages prefix a scope name with "$", and use "G$" for a
        /// guardian and "D$" for a dependent.
        /// </summary>
        internal static readonly Logger Log = Logger.ForTag("Scope");

        /// <summary>
        /// Dependents keyed by reference. The value is true once this guardian has told that
        /// dependent it is active, so each dependent is counted down at most once per guardian.
        /// </summary>
        private readonly ConcurrentDictionary<Scope, bool> _dependents =
            new ConcurrentDictionary<Scope, bool>(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// Entities handed over by guardians, keyed by guardian reference. Cleared when
        /// invalidation cleanup finishes.
        /// </summary>
        private readonly ConcurrentDictionary<Scope, object> _inScopeEntitiesByGuardian =
            new ConcurrentDictionary<Scope, object>(ReferenceEqualityComparer.Instance);
        private ScopeLifeStageManager _lifeStage;

        /// <summary>
        /// Null only for a scope built already invalidated. Otherwise it is cancelled when
        /// invalidation starts and disposed once this scope and all dependents have finished
        /// invalidating.
        /// </summary>
        private readonly CancellationTokenSource _invalidationTokenSource;

        private List<IScope> _guardians;
        private IScopeHost _host;
        private PendingGuardiansCountdown _pendingGuardiansCountdown;
        /// <summary>
        /// Set only while OnActiveAsync runs synchronously, so an Invalidate call made from inside
        /// it does not spin waiting on its own activation.
        /// </summary>
        private Thread _activationThread;
        /// <summary>
        /// Holds null, a TaskCompletionSource&lt;Task&gt; parked by a waiter that arrived before
        /// activation began, or the activation Task itself. Swapped atomically so a waiter and
        /// BeginActivation can race without losing the task.
        /// </summary>
        private AtomicReference<object> _activationTaskOrCompletionSource;
        /// <summary>
        /// Set while this thread marks or invalidates dependents, so re-entrant waits on the same
        /// thread do not spin forever.
        /// </summary>
        private Thread _invalidationThread;
        // TaskCompletionSource<bool> or Task completed when invalidation is complete.
        private object _invalidationTaskOrCompletionSource;

        /// <summary>Creates a pending scope.</summary>
        /// <param name="name">The name of the scope, for logging.</param>
        protected Scope(string name = null)
            : this(name, ScopeLifeStage.Pending)
        {
        }

        private protected Scope(string name, ScopeLifeStage initialLifeStage, IScopeHost intendedHost = null)
            : base(name)
        {
            // A non-null intended host is checked against the actual host at adoption instead of
            // being replaced.
            _host = intendedHost;

            ScopingDiagnostics.OnScopeCreated(this);

            switch (initialLifeStage)
            {
                case ScopeLifeStage.Pending:
                    // The constructor only sets up the token source for the pending and active
                    // cases. The invalidated case has no source to cancel and uses a token that is
                    // already cancelled.
                    _lifeStage.Value = InternalLifeStage.Unadopted;
                    _invalidationTokenSource = new CancellationTokenSource();
                    InvalidationToken = _invalidationTokenSource.Token;
                    break;

                case ScopeLifeStage.Active:
                    Log.Debug($"${Name} created and activated.");

                    _lifeStage.Value = InternalLifeStage.Activated;
                    _invalidationTokenSource = new CancellationTokenSource();
                    InvalidationToken = _invalidationTokenSource.Token;
                    // Storing a completed task lets WaitForActivationAsync return at once without
                    // parking a completion source.
                    _activationTaskOrCompletionSource.Value = Task.CompletedTask;

                    ScopingDiagnostics.OnScopeActivated(this);

                    break;

                case ScopeLifeStage.Invalidated:
                    _lifeStage.Value = InternalLifeStage.Invalidated;
                    _invalidationTokenSource = null;
                    InvalidationToken = new CancellationToken(canceled: true);
                    _activationTaskOrCompletionSource.Value = Task.CompletedTask;
                    // Both completed tasks are set here, so WaitForInvalidationAsync on this scope
                    // returns them directly and never reaches the invalidation machinery.
                    _invalidationTaskOrCompletionSource = Task.CompletedTask;

                    ScopingDiagnostics.OnScopeInvalidationStarted(this);
                    ScopingDiagnostics.OnScopeInvalidationCompleted(this);

                    break;

                default:
                    throw new InvalidOperationException($"Unexpected initial life stage {initialLifeStage}.");
            }
        }

        /// <inheritdoc/>
        private protected override IScope GetGuardianForHostedScopes() => this;
        #region Life stage

        /// <summary>Gets a pre-invalidated scope for convenience.</summary>
        /// <remarks>
        /// Provides an already-invalidated scope usable as a parameter or argument of an invalid scope.
        /// </remarks>
        public static BuiltScope Invalidated => BuiltScope<object>.InvalidatedInstance;

        /// <summary>Gets the current life stage of this scope.</summary>
        public ScopeLifeStage LifeStage => _lifeStage.ToPublishedLifeStage();

        /// <summary>
        /// Gets a value indicating whether this scope has not yet been adopted by guardians, and is <b>pending</b> activation.
        /// </summary>
        /// <remarks><inheritdoc cref="LifeStage" path="/remarks"/></remarks>
        public bool IsPending => LifeStage == ScopeLifeStage.Pending;

        /// <summary>
        /// Gets a value indicating whether this scope is established, valid, and <b>active</b>.
        /// </summary>
        /// <remarks><inheritdoc cref="LifeStage" path="/remarks"/></remarks>
        public bool IsActive => LifeStage == ScopeLifeStage.Active;

        /// <summary>
        /// Gets a value indicating whether this scope is now invalid and <b>invalidated</b>.
        /// </summary>
        /// <remarks><inheritdoc cref="LifeStage" path="/remarks"/></remarks>
        public bool IsInvalidated => LifeStage == ScopeLifeStage.Invalidated;

        /// <summary>
        /// Gets a value indicating whether this scope is not yet invalid, i.e. <see cref="IsActive"/>,
        /// or can still become active, i.e. <see cref="IsPending"/>.
        /// </summary>
        public bool IsValid => !IsInvalidated;

        /// <summary>
        /// Gets a token that cancels when this scope is invalidated,
        /// used to verify validity while maintaining an invalidated state.
        /// </summary>
        public CancellationToken InvalidationToken { get; }

        /// <summary>
        /// Busy-waits while this scope is in the given transient stage. Returns at once if the
        /// stage differs or the caller is the thread that owns the stage; spinning there would
        /// deadlock.
        /// </summary>
        private void SpinWhile(InternalLifeStage lifeStage, Thread skipForThread = null)
        {
            // Reading the stage first avoids allocating the lambda on the common path.
            if (_lifeStage.Value != lifeStage || (skipForThread != null && skipForThread == Thread.CurrentThread))
            {
                return;
            }

            SpinWait.SpinUntil(() => _lifeStage.Value != lifeStage);
        }
        #endregion

        #region ScopeHost
        IScopeHost IScope.Host => _host;
        #endregion

        #region Activation

        /// <summary>
        /// Invoked once all guardians are active, before this scope becomes active.
        /// Further guardians may be added here with <c>AddGuardiansAsync</c>.
        /// </summary>
        protected virtual Task OnActivatingAsync() => Task.CompletedTask;

        /// <summary>
        /// Adds guardians while activating and returns the entities provided by the first three of them.
        /// </summary>
        protected ValueTask<(T1, T2, T3)> AddGuardiansAsync<T1, T2, T3>(Scoped<T1> guardian1, Scoped<T2> guardian2,
            Scoped<T3> guardian3, params IScope[] moreGuardians)
        {
            // The first three guardians must be non-null because their entities are returned. Only
            // the extra guardians may contain nulls, which CombineAllGuardians drops.
            return AddGuardiansInternalAsync<T1, T2, T3, (T1, T2, T3)>(Require.NotNull(guardian1), Require.NotNull(guardian2),
                Require.NotNull(guardian3), moreGuardians, (entity1, entity2, entity3) => (entity1, entity2, entity3));
        }

        /// <summary>
        /// Adds guardians while activating and returns the entities provided by the first two of them.
        /// </summary>
        protected ValueTask<(T1, T2)> AddGuardiansAsync<T1, T2>(Scoped<T1> guardian1, Scoped<T2> guardian2,
            params IScope[] moreGuardians)
        {
            return AddGuardiansInternalAsync<T1, T2, NA, (T1, T2)>(Require.NotNull(guardian1), Require.NotNull(guardian2),
                null, moreGuardians, (entity1, entity2, _) => (entity1, entity2));
        }

        /// <summary>
        /// Adds guardians while activating and returns the entity provided by the first of them.
        /// </summary>
        protected internal ValueTask<T1> AddGuardiansAsync<T1>(Scoped<T1> guardian1, params IScope[] moreGuardians)
        {
            return AddGuardiansInternalAsync<T1, NA, NA, T1>(Require.NotNull(guardian1), null, null, moreGuardians,
                (entity1, _, _) => entity1);
        }

        /// <summary>Adds guardians while activating.</summary>
        protected ValueTask AddGuardiansAsync(params IScope[] guardians)
        {
            // NA fills unused type slots. Null Scoped guardians yield default entities, and the
            // result is discarded.
            ValueTask<bool> addTask = AddGuardiansInternalAsync<NA, NA, NA, bool>(null, null, null, guardians,
                (_, _, _) => true);
            // A completed ValueTask is consumed here so its source is observed exactly once before
            // returning a default, already completed ValueTask.
            if (addTask.IsCompletedSuccessfully)
            {
                addTask.GetAwaiter().GetResult();
                return default;
            }

            return new ValueTask(addTask.AsTask());
        }

        /// <summary>
        /// Invoked when this scope becomes active. The returned task represents the scope's ongoing operation.
        /// </summary>
        protected virtual Task OnActiveAsync()
        {
            OnActive();
            return Task.CompletedTask;
        }

        /// <summary>Invoked when this scope becomes active.</summary>
        protected virtual void OnActive()
        {
        }

        /// <summary>
        /// Called once by the host. A second call fails in ActivateAsync because the stage is no
        /// longer Unadopted.
        /// </summary>
        void IScope.BeginActivation(IScopeHost host, IScope guardian0, IScope guardian1, IScope guardian2, IScope guardian3,
            IScope[] moreGuardians)
        {
            Check.NotNull(host);
            Check.NotNull(guardian0);
            Task activationTask = ActivateAsync(host, guardian0, guardian1, guardian2, guardian3, moreGuardians);
            // A synchronous fault, such as an adoption precondition failing, is rethrown to the
            // caller rather than left unobserved in the task.
            if (activationTask.IsFaulted)
            {
                activationTask.GetAwaiter().GetResult();
            }

            (_activationTaskOrCompletionSource.GetAndSet(activationTask) as TaskCompletionSource<Task>)?.TrySetResult(activationTask);
        }

        /// <summary>
        /// Waits until this scope is active, or throws <see cref="ScopeInvalidatedException"/>
        /// if it was invalidated without ever becoming active.
        /// </summary>
        public async Task WaitForActivationAsync()
        {
            Task<Task> pendingActivationTask = null;
            Task activationTask = null;
            // Retries only when CompareAndSet loses a race. The next pass then sees whatever the
            // winning thread stored.
            while (pendingActivationTask == null && activationTask == null)
            {
                switch (_activationTaskOrCompletionSource.Value)
                {
                    case Task asTask:
                        activationTask = asTask;
                        break;
                    case TaskCompletionSource<Task> asCompletionSource:
                        pendingActivationTask = asCompletionSource.Task;
                        break;
                    case null:
                        var completionSource = new TaskCompletionSource<Task>();
                        if (_activationTaskOrCompletionSource.CompareAndSet(null, completionSource))
                        {
                            // The parked wait is bound to InvalidationToken, so an invalidation
                            // before activation ever starts ends the wait instead of hanging.
                            pendingActivationTask = Google.Draroro.Utils.TaskExtensions.WaitAsOwnerAsync(completionSource, InvalidationToken);
                        }
                        break;
                }
            }

            if (pendingActivationTask != null)
            {
                try
                {
                    activationTask = await pendingActivationTask.ConfigureAwait(continueOnCapturedContext: false);
                }
                catch when (IsInvalidated)
                {
                    activationTask = Task.CompletedTask;
                }
            }

            try
            {
                await activationTask.ConfigureAwait(continueOnCapturedContext: false);
            }
            catch (OperationCanceledException) when (IsInvalidated)
            {
            }
            catch (Exception ex)
            {
                Log.Fatal($"${Name} internal activation process threw {ex:full}");
                throw;
            }

            // WasActive covers a scope that activated and was invalidated before this waiter
            // resumed; that still counts as having reached activation.
            if (IsActive || WasActive)
            {
                return;
            }

            throw CreateScopeInvalidatedException();
        }

        private async Task ActivateAsync(IScopeHost host, IScope guardian0, IScope guardian1, IScope guardian2, IScope guardian3,
            IScope[] moreGuardians)
        {
            // The Unadopted to AdoptionInProgress move is the single gate that lets activation
            // happen once.
            _lifeStage.MoveOrThrow(InternalLifeStage.Unadopted, InternalLifeStage.AdoptionInProgress,
                "Cannot adopt $" + Name + "; already adopted, activated, or invalidated.");
            Require.False(ReferenceEquals(this, guardian0), $"{Name} cannot adopt itself");
            if (_host == null)
            {
                // The intended host check relies on ReferenceEquals. Adoption by itself or hosting
                // by itself would create a cycle in the dependent graph.
                Require.True(!ReferenceEquals(this, host), $"{Name} cannot host itself");
                _host = host;
            }
            else
            {
                Check.True(ReferenceEquals(_host, host), $"{Name} is intended to be hosted in {_host.Name}, not in {host.Name}");
            }

            // A false result means a guardian was already invalidated and this scope has been
            // invalidated at adoption.
            if (!await DoAdoptionAsync(guardian0, guardian1, guardian2, guardian3, moreGuardians, host)
                .ConfigureAwait(continueOnCapturedContext: false))
            {
                return;
            }

            try
            {
                // OnActivatingAsync is raced against InvalidationToken. An invalidation during
                // preconditions abandons activation without waiting for a precondition that may
                // never finish.
                await Google.Draroro.Utils.TaskExtensions.WaitAsync(OnActivatingAsync(), InvalidationToken)
                    .ConfigureAwait(continueOnCapturedContext: false);
            }
            catch (OperationCanceledException) when (IsInvalidated)
            {
                return;
            }
            catch (ScopeOperationAbortedException ex)
            {
                Log.Debug($"${Name} precondition aborted activation.");
                Invalidate(ex.InvalidationReason);
                return;
            }
            catch (Exception ex)
            {
                Log.Error($"${Name} precondition threw {ex:full}.");
                Invalidate(new ScopeFaulted(ex));
                return;
            }

            // False means invalidation already disabled the countdown, so activation must stop
            // here.
            if (!_pendingGuardiansCountdown.DisableForActivation(this))
            {
                return;
            }

            // Captured before the move so the failure branch can tell why the move failed.
            InternalLifeStage lifeStage = _lifeStage.Value;
            if (!_lifeStage.Move(InternalLifeStage.PreconditioningActivation, InternalLifeStage.ActivationInProgress))
            {
                switch (lifeStage)
                {
                    case >= InternalLifeStage.MarkedForInvalidation:
                        return;
                    // Still adopting means a precondition returned while an AddGuardiansAsync call
                    // was unfinished, which is treated as a fault of this scope.
                    case InternalLifeStage.AdoptionInProgress:
                        Log.Error($"${Name} precondition failed to await all guardians active");
                        Invalidate(new ScopeFaulted(new InvalidOperationException("$" + Name + " must await all guardians active")));
                        return;
                    default:
                        throw new InvalidOperationException($"Unexpected life stage {lifeStage} of {Name}" + " during activation preconditioning");
                }
            }

            Log.Debug($"${Name} activating.");
            // OnActiveAsync runs while the stage is ActivationInProgress. Other threads calling
            // MarkForInvalidation spin until the stage changes; the activation thread itself does
            // not.
            DoWorkInLifeStageActivationInProgress(out Task activeTask);
            // Returns false when this scope was invalidated from inside OnActiveAsync. The
            // invalidation already in flight then owns the rest of the work.
            if (!_lifeStage.MoveOrIfValidThrow(InternalLifeStage.ActivationInProgress, InternalLifeStage.Activated, "activation", Name))
            {
                return;
            }

            // Only a synchronously faulted task is inspected here. An asynchronous fault is
            // handled later in DoPostActivationWorkAsync, after dependents have been notified.
            if (activeTask.IsFaulted)
            {
                try
                {
                    await activeTask.ConfigureAwait(continueOnCapturedContext: false);
                }
                catch (ScopeOperationAbortedException ex)
                {
                    Log.Info($"${Name} activation aborted with {ToLoggingString(ex.InvalidationReason)}");
                    Invalidate(ex.InvalidationReason);
                    return;
                }
                catch (Exception ex)
                {
                    Log.Error($"${Name} activation threw {ex:full}.");
                    Invalidate(new ScopeFaulted(ex));
                    return;
                }
            }

            Log.Debug($"${Name} activated.");
            ScopingDiagnostics.OnScopeActivated(this);
            // Fire-and-forget. That method catches all exceptions itself and turns them into
            // invalidation.
            _ = DoPostActivationWorkAsync(activeTask);
        }

        private async Task DoPostActivationWorkAsync(Task activeTask)
        {
            // Dependents are activated before the operation is awaited, because the operation task
            // may run for the whole life of the scope.
            ActivateDependents();
            try
            {
                await Google.Draroro.Utils.TaskExtensions.WaitAsync(activeTask, InvalidationToken)
                    .ConfigureAwait(continueOnCapturedContext: false);
            }
            catch (ScopeOperationAbortedException ex)
            {
                Log.Info($"${Name} operation aborted with {ToLoggingString(ex.InvalidationReason)}");
                Invalidate(ex.InvalidationReason);
            }
            catch (OperationCanceledException) when (IsInvalidated)
            {
            }
            catch (Exception ex)
            {
                Log.Error($"${Name} operation threw {ex:full}.");
                Invalidate(new ScopeFaulted(ex));
            }
        }

        /// <summary>
        /// Shared by the initial adoption and add-on adoption done through AddGuardiansAsync. A
        /// non-null host marks the initial case. Expects the stage to be AdoptionInProgress on
        /// entry and, on success, leaves it PreconditioningActivation.
        /// </summary>
        private ValueTask<bool> DoAdoptionAsync(IScope guardian0, IScope guardian1, IScope guardian2, IScope guardian3,
            IScope[] moreGuardians, IScopeHost hostIfInitialAdoptionForLogging = null)
        {
            bool isInitial = hostIfInitialAdoptionForLogging != null;
            IScope[] guardians = CombineAllGuardians(guardian0, guardian1, guardian2, guardian3, moreGuardians);
            string adoptionKind;
            if (isInitial)
            {
                adoptionKind = "initial";
                // In the initial case guardian0 is the only required guardian, so guardian1
                // matching the host is taken to mean the host is the parent. This is used only for
                // the log wording.
                bool isParent = ReferenceEquals(hostIfInitialAdoptionForLogging, guardian1);
                Log.Debug($"Start initial adoption of ${Name} by {guardians.Length} guardians,",
                    $"requested by {isParent:parent|host} {hostIfInitialAdoptionForLogging.Name}");
            }
            else
            {
                adoptionKind = "add-on";
                Log.Debug($"Start add-on adoption of ${Name} by {guardians.Length} additional guardians",
                    $"on top of {_guardians?.Count} existing.");
            }

            DoWorkInLifeStageAdoptionInProgress(guardians, out int pendingGuardiansCount,
                out ValueTask<bool> pendingGuardiansWaitTask, out IScope invalidatedGuardian);
            if (invalidatedGuardian != null)
            {
                Log.Debug($"${Name} {adoptionKind} adoption terminated; invalidate now.");
                InvalidateAtAdoption(invalidatedGuardian, isInitial);
                return new ValueTask<bool>(false);
            }

            Log.Debug($"${Name} adopted; now {pendingGuardiansCount} guardians pending.");
            // The move happens before the wait is returned. AddGuardiansAsync and
            // MarkForInvalidation spin while the stage is AdoptionInProgress, so leaving it first
            // keeps them from blocking on this adoption.
            _lifeStage.MoveOrThrow(InternalLifeStage.AdoptionInProgress, InternalLifeStage.PreconditioningActivation,
                "Unexpected life stage change in $" + Name + " during " + adoptionKind + " adoption [target: PreconditioningActivation].");
            return pendingGuardiansWaitTask;
        }

        /// <summary>
        /// Registers this scope with each guardian and works out how many guardians are still
        /// pending. Null guardians are skipped. The first invalidated guardian undoes every
        /// registration made so far and stops the loop.
        /// </summary>
        private void DoWorkInLifeStageAdoptionInProgress(IScope[] guardians, out int pendingGuardiansCount,
            out ValueTask<bool> pendingGuardiansWaitTask, out IScope invalidatedGuardian)
        {
            if (_guardians == null)
            {
                _guardians = new List<IScope>(guardians.Length);
            }

            invalidatedGuardian = null;
            int pendingCountAdjustment = 0;
            // Begin and End bracket the adjustment so concurrent Decrement calls from guardians
            // that activate meanwhile are counted against the right total.
            _pendingGuardiansCountdown.BeginAdjustCount(this);
            try
            {
                foreach (IScope guardian in guardians)
                {
                    if (guardian == null)
                    {
                        continue;
                    }

                    IScope.AddDependentResult result = guardian.AddDependent(this);
                    switch (result)
                    {
                        // Already registered and already counted; nothing changes.
                        case IScope.AddDependentResult.ExistingUnchanged:
                            break;
                        case IScope.AddDependentResult.AddedPending:
                            pendingCountAdjustment++;
                            _guardians.Add(guardian);
                            ScopingDiagnostics.OnGuardianAdded(this, guardian);
                            break;
                        case IScope.AddDependentResult.AddedActive:
                            _guardians.Add(guardian);
                            ScopingDiagnostics.OnGuardianAdded(this, guardian);
                            break;
                        // A duplicate whose guardian only now notified this scope directly, so one
                        // pending slot counted earlier is released. Example: 2 pending, then this
                        // result, leaves 1.
                        case IScope.AddDependentResult.ExistingNowActive:
                            pendingCountAdjustment--;
                            break;
                        case IScope.AddDependentResult.Invalidated:
                            // _guardians holds both earlier adoptions and this one, so every
                            // registration is undone before this scope is invalidated.
                            foreach (IScope addedGuardian in _guardians)
                            {
                                addedGuardian.RemoveDependent(this);
                            }
                            invalidatedGuardian = guardian;
                            _pendingGuardiansCountdown.DisableForInvalidation();
                            ScopingDiagnostics.OnGuardianAdded(this, guardian);
                            return;
                        default:
                            throw new InvalidOperationException($"Unexpected AddDependentResult value {result}.");
                    }
                }
            }
            finally
            {
                (pendingGuardiansCount, pendingGuardiansWaitTask) =
                    _pendingGuardiansCountdown.EndAdjustCountAndGetWaitTask(pendingCountAdjustment, this);
            }
        }

        /// <summary>
        /// Registers a dependent and reports whether the dependent still has to wait for this
        /// guardian. The life stage is read again after TryAdd because this guardian may activate
        /// or invalidate in between.
        /// </summary>
        IScope.AddDependentResult IScope.AddDependent(Scope dependent)
        {
            ScopeLifeStage lifeStageBefore = LifeStage;
            if (lifeStageBefore == ScopeLifeStage.Invalidated)
            {
                Log.Debug($"G${Name} invalidated, reject D${dependent.Name}.");
                return IScope.AddDependentResult.Invalidated;
            }

            bool wasActive = lifeStageBefore == ScopeLifeStage.Active;
            // The stored flag records whether this call is the one that notifies the dependent.
            // Starting at true means the guardian was already active when the entry was added.
            bool added = _dependents.TryAdd(dependent, wasActive);
            string action = added ? "add" : "dedupe";
            ScopeLifeStage lifeStage = LifeStage;
            switch (lifeStage)
            {
                case ScopeLifeStage.Pending:
                    Log.Debug($"G${Name} pending, {action} D${dependent.Name}.");
                    // A duplicate add while pending leaves the existing entry and its count
                    // unchanged.
                    if (!added)
                    {
                        return IScope.AddDependentResult.ExistingUnchanged;
                    }
                    return IScope.AddDependentResult.AddedPending;

                case ScopeLifeStage.Active:
                    bool activateHere;
                    IScope.AddDependentResult result;
                    if (wasActive)
                    {
                        if (added)
                        {
                            activateHere = true;
                            result = IScope.AddDependentResult.AddedActive;
                        }
                        else
                        {
                            // The entry already exists. Only the caller whose TryUpdate flips
                            // false to true notifies the dependent, which stops ActivateDependents
                            // from notifying it a second time.
                            activateHere = _dependents.TryUpdate(dependent, true, false);
                            result = activateHere
                                ? IScope.AddDependentResult.ExistingNowActive
                                : IScope.AddDependentResult.ExistingUnchanged;
                        }
                    }
                    else
                    {
                        // This guardian became active between the two reads. The same TryUpdate
                        // race decides whether this call or ActivateDependents notifies the
                        // dependent. A fresh add is reported as AddedPending only when
                        // ActivateDependents notifies it, so that call counts it down.
                        activateHere = _dependents.TryUpdate(dependent, true, false);
                        result = added ? activateHere ? IScope.AddDependentResult.AddedActive : IScope.AddDependentResult.AddedPending
                            : activateHere ? IScope.AddDependentResult.ExistingNowActive
                            : IScope.AddDependentResult.ExistingUnchanged;
                    }

                    if (activateHere)
                    {
                        Log.Debug($"G${Name} active, {action}+activate D${dependent.Name}.");
                        // Notifies without calling OnOneGuardianActive. The result returned here
                        // tells the dependent how to adjust its own count instead.
                        PrepareDependentForActivation(dependent);
                    }
                    else
                    {
                        Log.Debug($"G${Name} active, {action} D${dependent.Name}, activate elsewhere.");
                    }
                    return result;

                case ScopeLifeStage.Invalidated:
                    // Only an entry this call added is removed. An older entry is left for the
                    // invalidation that is already walking _dependents.
                    if (added)
                    {
                        _dependents.TryRemove(dependent, out _);
                    }
                    Log.Debug($"G${Name} invalidated, reject D${dependent.Name}.");
                    return IScope.AddDependentResult.Invalidated;

                default:
                    throw new InvalidOperationException($"Unexpected ScopeLifeStage value {lifeStage}");
            }
        }

        void IScope.RemoveDependent(Scope dependent)
        {
            _dependents.TryRemove(dependent, out _);
        }

        /// <summary>Invoked when a dependent scope is about to be told that this guardian is active.</summary>
        private protected virtual void PrepareDependentForActivation(IScope dependent)
        {
        }

        /// <summary>
        /// Entities arriving once invalidation has begun are dropped so the map does not refill
        /// after cleanup cleared it.
        /// </summary>
        void IScope.ProvideEntity<T>(Scoped<T> guardian, T entity)
        {
            if (_lifeStage.Value >= InternalLifeStage.MarkedForInvalidation)
            {
                return;
            }

            Log.Debug($"G${guardian.Name} provide {typeof(T).Name} to D${Name}.");
            _inScopeEntitiesByGuardian[guardian] = entity;
        }

        private void OnOneGuardianActive()
        {
            _pendingGuardiansCountdown.Decrement(this);
        }

        private async ValueTask<T> AddGuardiansInternalAsync<T1, T2, T3, T>(Scoped<T1> guardian1, Scoped<T2> guardian2,
            Scoped<T3> guardian3, IScope[] moreGuardians, Func<T1, T2, T3, T> getResult)
        {
            // Waits out a concurrent adoption, since only one adoption may run at a time. The move
            // below then fails if the scope is no longer preconditioning.
            SpinWhile(InternalLifeStage.AdoptionInProgress);
            if (IsInvalidated)
            {
                throw CreateScopeInvalidatedException();
            }

            _lifeStage.MoveOrThrow(InternalLifeStage.PreconditioningActivation, InternalLifeStage.AdoptionInProgress,
                "$" + Name + " is not currently preconditioning activation when AddGuardiansAsync is called");
            if (!await DoAdoptionAsync(guardian1, guardian2, guardian3, null, moreGuardians)
                .ConfigureAwait(continueOnCapturedContext: false))
            {
                throw CreateScopeInvalidatedException();
            }

            // Entities are read after the guardians are all active, by which time each one has had
            // its chance to provide an entity. A missing entity, or one of another type, yields
            // default.
            T1 entity1 = guardian1 == null ? default : GetInScopeEntity(guardian1);
            T2 entity2 = guardian2 == null ? default : GetInScopeEntity(guardian2);
            T3 entity3 = guardian3 == null ? default : GetInScopeEntity(guardian3);
            return getResult(entity1, entity2, entity3);
        }

        private void DoWorkInLifeStageActivationInProgress(out Task activeTask)
        {
            // The thread is recorded so MarkForInvalidation can skip spinning when OnActiveAsync
            // invalidates this scope on the same thread.
            _activationThread = Thread.CurrentThread;
            try
            {
                activeTask = OnActiveAsync();
            }
            catch (Exception ex)
            {
                // A synchronous throw becomes a faulted task, so ActivateAsync moves to Activated
                // first and then handles the fault in one place.
                activeTask = Task.FromException(ex);
            }
            finally
            {
                _activationThread = null;
            }
        }

        private void ActivateDependents()
        {
            // Enumerating a ConcurrentDictionary does not take a snapshot. Entries added during
            // the loop may or may not be seen, and AddDependent covers those it misses.
            foreach (var (dependent, isActivated) in _dependents)
            {
                if (isActivated)
                {
                    continue;
                }

                // Waits until the dependent finishes registering guardians, so its countdown is
                // ready before being decremented.
                dependent.SpinWhile(InternalLifeStage.AdoptionInProgress);
                // Only the false to true winner decrements, so a dependent is counted down once
                // per guardian even when AddDependent races with this loop.
                if (_dependents.TryUpdate(dependent, true, false))
                {
                    Log.Debug($"G${Name} activating D${dependent.Name}.");
                    PrepareDependentForActivation(dependent);
                    dependent.OnOneGuardianActive();
                }
            }
        }
        #endregion

        #region Invalidation

        /// <summary>
        /// Gets the reason this scope was invalidated.
        /// Includes cases either where the scope was explicitly invalidated or terminated early.
        /// Does not include cases in which this scope was invalidated because of a guardian;
        /// see <seealso cref="IScope.FindInvalidationReason"/>.
        /// </summary>
        public IScopeInvalidationReason InvalidationReason { get; private set; }

        /// <summary>
        /// Gets the guardian scope whose invalidation prompted invalidation of this scope.
        /// That guardian may itself have been invalidated by one of its guardians, at any level.
        /// To identify where the reason was produced, follow <see cref="InvalidationGuardian"/>
        /// until reaching a scope without an invalidation guardian, whose <see cref="InvalidationReason"/> applies.
        /// </summary>
        /// <remarks>
        /// This property is <c>null</c> unless this scope was invalidated because a guardian scope was invalidated.
        /// </remarks>
        public IScope InvalidationGuardian { get; private set; }

        /// <summary>
        /// Gets a value indicating the relationship between the time at which this scope was invalidated
        /// and the time at which it was considered active.
        /// </summary>
        public ScopeInvalidatedAt InvalidationTiming { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this scope was invalidated after it had become active.
        /// That is, it <see cref="IsInvalidated"/> with an <see cref="InvalidationTiming"/>
        /// of <see cref="ScopeInvalidatedAt.Active"/>.<para/>
        /// This value is never <c>true</c> while this scope <see cref="IsActive"/>.
        /// </summary>
        public bool WasActive => InvalidationTiming == ScopeInvalidatedAt.Active;

        /// <summary>
        /// Calling <c>Invalidate()</c> indicates this scope ends its lifetime <b>without its own fault</b>.
        /// <list type="number">
        /// <item>
        ///     So long as this scope remains <see cref="IScope.IsPending"/>, it invalidates in a modest
        ///     timeframe which may be immediate, and will be <see cref="InvalidationTiming"/>
        ///     of <see cref="ScopeInvalidatedAt.Precondition"/> or earlier.
        /// </item>
        /// <item>
        ///     Once the scope <see cref="IScope.IsActive"/>, explicit <c>Invalidate()</c> is
        ///     a normal part of the scope's design, used for things like closing resources properly.
        /// </item>
        /// </list>
        /// <para/>The cleanup work is done in the task returned by <see cref="OnInvalidatedAsync"/>.
        /// Any dependent scopes are invalidated too.
        /// So this method <b>may return</b> before <b><see cref="IScope.IsInvalidated"/>.</b>
        /// </summary>
        /// <param name="reason">
        /// The reason for this scope ending its lifetime, for logging and other use.
        /// If an invalid scope is the reason for this scope ending, include that invalid
        /// scope, not its reason, so that the more-specific failure is included and the
        /// <see cref="InvalidationGuardian"/> remains available for the same purpose.
        /// </param>
        protected void Invalidate(IScopeInvalidationReason reason = null)
        {
            // Only the first call does the work. Later calls, and calls on a scope that is already
            // invalidating, return without effect.
            if (!MarkForInvalidation())
            {
                return;
            }

            Log.Debug($"${Name} invalidating by explicit Invalidate() call with {ToLoggingString(reason)}");
            InvalidationReason = reason;
            // Collects every scope marked in this act. Marking all dependents first and only then
            // invalidating keeps each scope from being continued twice or from outside this act.
            var scopesInThisInvalidationAct = new HashSet<IScope>(ReferenceEqualityComparer.Instance);
            DoWorkInLifeStageMarkedForInvalidation(scopesInThisInvalidationAct);
            ContinueInvalidation(scopesInThisInvalidationAct);
        }

        /// <summary>
        /// Calling <see cref="Invalidate(IScopeInvalidationReason)"/> indicates this scope ends its lifetime <b>without its own fault</b>.
        /// <inheritdoc cref="Invalidate(IScopeInvalidationReason)" path="/list"/>
        /// <para/>The cleanup work is done in the task returned by <see cref="OnInvalidatedAsync"/>.
        /// Any dependent scopes are invalidated too.
        /// So this method <b>may return</b> before <b><see cref="IScope.IsInvalidated"/>.</b>
        /// </summary>
        /// <typeparam name="TReason">
        /// Type parameter identifying the reason for this scope ending its lifetime, for logging and other use.
        /// </typeparam>
        protected void Invalidate<TReason>() where TReason : SingletonReason<TReason>, new()
        {
            Invalidate(SingletonReason<TReason>.Instance);
        }

        /// <inheritdoc cref="IScope.WaitForInvalidationAsync"/>
        public Task WaitForInvalidationAsync()
        {
            // The fast path returns the stored completed task. Otherwise the caller waits for the
            // token and for whatever task invalidation stores.
            if (_lifeStage.Value != InternalLifeStage.Invalidated)
            {
                return WaitForInvalidationImplAsync();
            }

            return (Task)_invalidationTaskOrCompletionSource;
        }

        /// <summary>
        /// Invoked when the invalidation process is in progress (in this scope's synchronization-safe context)
        /// for this scope and its dependents.
        /// <para/>
        /// If the synchronous portion of the work arranges for
        /// guardians of this scope or guardians or dependents of any descendant of this scope to
        /// <see cref="Invalidate(IScopeInvalidationReason)"/>, this method is called (for these)
        /// only after this scope is invalidated, ensuring that those other scopes cannot observe
        /// this scope's product after this scope has already terminated.
        /// </summary>
        /// <param name="dependentInvalidationTask">
        /// Task representing when all dependents of this scope have completed invalidation.
        /// <para/>
        /// This task must complete before the returned task can complete. In other words, if any of the
        /// dependencies do not complete at all, then this scope will never complete its invalidation, and
        /// those dependencies will wait forever. Comment well any known reason for this to happen if it can happen.
        /// </param>
        protected virtual Task OnInvalidatedAsync(Task dependentInvalidationTask)
        {
            OnInvalidated();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Invoked when the invalidation process is in progress (in this scope's synchronization-safe context)
        /// for this scope and its dependents.
        /// <para/>
        /// If the synchronous portion of the work arranges for
        /// guardians of this scope or guardians or dependents of any descendant of this scope to
        /// <see cref="Invalidate(IScopeInvalidationReason)"/>, this method is called (for these)
        /// only after this scope is invalidated, ensuring that those other scopes cannot observe
        /// this scope's product after this scope has already terminated.
        /// </summary>
        protected virtual void OnInvalidated()
        {
        }

        /// <summary>
        /// Used when a guardian was invalidated during adoption. Timing is BeforeAdoption for the
        /// initial adoption and Precondition for an add-on adoption made through AddGuardiansAsync.
        /// </summary>
        private void InvalidateAtAdoption(IScope invalidatedGuardian, bool isInitial)
        {
            Check.True(invalidatedGuardian != null && invalidatedGuardian.IsInvalidated,
                "Unexpected null or non-invalidated guardian for invalidation-at-adoption procedure");
            _lifeStage.MoveOrThrow(InternalLifeStage.AdoptionInProgress, InternalLifeStage.MarkedForInvalidation,
                "Unexpected life stage change in $" + Name + " during adoption [t: MarkedForInvalidation].");
            ScopingDiagnostics.OnScopeInvalidationStarted(this);
            InvalidationTiming = isInitial ? ScopeInvalidatedAt.BeforeAdoption : ScopeInvalidatedAt.Precondition;
            InvalidationGuardian = invalidatedGuardian;
            var scopesInThisInvalidationAct = new HashSet<IScope>(ReferenceEqualityComparer.Instance);
            DoWorkInLifeStageMarkedForInvalidation(scopesInThisInvalidationAct);
            ContinueInvalidation(scopesInThisInvalidationAct);
        }

        void IScope.InvalidateInternal(IScopeInvalidationReason reason)
        {
            Invalidate(reason);
        }

        /// <summary>
        /// Marks only; ContinueInvalidation runs later from the guardian's invalidation pass. A
        /// dependent that is already invalidating keeps its own guardian and reason.
        /// </summary>
        private void MarkForInvalidationByGuardian(Scope guardian, ISet<IScope> scopesInThisInvalidationAct)
        {
            if (!MarkForInvalidation())
            {
                Log.Debug($"G${guardian.Name} not marking D${Name} for invalidation, already invalidating.");
                return;
            }

            Log.Debug($"G${guardian.Name} marking D${Name} for invalidation.");
            InvalidationGuardian = guardian;
            DoWorkInLifeStageMarkedForInvalidation(scopesInThisInvalidationAct);
        }

        /// <summary>
        /// Waits out adoption and activation before moving to MarkedForInvalidation. Returns false
        /// when the scope is already marked or invalidated.
        /// </summary>
        private bool MarkForInvalidation()
        {
            SpinWhile(InternalLifeStage.AdoptionInProgress);
            SpinWhile(InternalLifeStage.ActivationInProgress, _activationThread);
            // Read before the move to record when invalidation happened.
            InternalLifeStage oldLifeStage = _lifeStage.Value;
            if (!_lifeStage.MarkForInvalidationIfValid())
            {
                return false;
            }

            ScopingDiagnostics.OnScopeInvalidationStarted(this);
            ScopeInvalidatedAt invalidationTiming;
            switch (oldLifeStage)
            {
                case InternalLifeStage.Unadopted:
                    invalidationTiming = ScopeInvalidatedAt.BeforeAdoption;
                    break;
                case InternalLifeStage.PreconditioningActivation:
                    invalidationTiming = ScopeInvalidatedAt.Precondition;
                    break;
                // A scope invalidated from inside OnActiveAsync still counts as having been
                // active.
                case InternalLifeStage.ActivationInProgress:
                    invalidationTiming = ScopeInvalidatedAt.Active;
                    break;
                case InternalLifeStage.Activated:
                    invalidationTiming = ScopeInvalidatedAt.Active;
                    break;
                default:
                    throw new InvalidOperationException($"Unexpected old life stage {oldLifeStage}");
            }

            InvalidationTiming = invalidationTiming;
            return true;
        }

        /// <summary>
        /// Marks the whole dependent subtree depth-first, so no dependent starts on its own before
        /// its guardian's act reaches it.
        /// </summary>
        private void DoWorkInLifeStageMarkedForInvalidation(ISet<IScope> scopesInThisInvalidationAct)
        {
            _invalidationThread = Thread.CurrentThread;
            try
            {
                scopesInThisInvalidationAct.Add(this);
                foreach (Scope dependent in _dependents.Keys)
                {
                    dependent.MarkForInvalidationByGuardian(this, scopesInThisInvalidationAct);
                }
            }
            finally
            {
                _invalidationThread = null;
            }
        }

        private void ContinueInvalidation(ISet<IScope> scopesInThisInvalidationAct, Scope guardian = null)
        {
            // Only scopes marked in this act are continued. A scope reached twice through a second
            // guardian is continued only once, and one marked by a different act is left to that
            // act.
            if (!scopesInThisInvalidationAct.Remove(this))
            {
                return;
            }

            _lifeStage.MoveOrThrow(InternalLifeStage.MarkedForInvalidation, InternalLifeStage.InvalidationInProgress,
                "Unexpected life stage change in $" + Name + " during invalidation continuation.");
            if (guardian != null)
            {
                Log.Debug($"G${guardian.Name} continuing to invalidate D${Name}.");
            }

            DoWorkInLifeStageInvalidationInProgress(scopesInThisInvalidationAct);
            _lifeStage.MoveOrThrow(InternalLifeStage.InvalidationInProgress, InternalLifeStage.Invalidated,
                "Unexpected life stage change in $" + Name + " during invalidation.");
        }

        private void DoWorkInLifeStageInvalidationInProgress(ISet<IScope> scopesInThisInvalidationAct)
        {
            _invalidationThread = Thread.CurrentThread;
            try
            {
                // The countdown is disabled before guardians are detached, so a late guardian
                // activation cannot start this scope's activation.
                _pendingGuardiansCountdown.DisableForInvalidation();
                // Exchange makes a concurrent detach see null and skip the loop.
                List<IScope> guardians = Interlocked.Exchange(ref _guardians, null);
                if (guardians != null)
                {
                    foreach (IScope guardian in guardians)
                    {
                        guardian?.RemoveDependent(this);
                    }
                }

                try
                {
                    // The token is cancelled before dependents continue, so their waits on it end.
                    // An exception from a callback is logged so the rest of the teardown still
                    // runs.
                    _invalidationTokenSource.Cancel();
                }
                catch (Exception ex)
                {
                    Log.Error($"${Name} InvalidationToken cancellation threw {ex:full}");
                }

                var invalidationTasks = new List<Task>(_dependents.Count + 1);
                foreach (Scope dependent in _dependents.Keys)
                {
                    // Dependents move to invalidating before this scope's own cleanup starts,
                    // which is what OnInvalidatedAsync's dependentInvalidationTask waits for.
                    dependent.ContinueInvalidation(scopesInThisInvalidationAct, this);
                    invalidationTasks.Add(dependent.WaitForInvalidationAsync());
                }

                if (!_dependents.IsEmpty)
                {
                    foreach (Scope dependent in _dependents.Keys)
                    {
                        InternalLifeStage dependentLifeStage = dependent._lifeStage.Value;
                        // A dependent still adopting is allowed because MarkForInvalidation on it
                        // would otherwise spin against the adoption in progress.
                        Check.True(dependentLifeStage is >= InternalLifeStage.MarkedForInvalidation or InternalLifeStage.AdoptionInProgress,
                            $"G${Name} failed to invalidate D${dependent.Name}.");
                    }
                }

                Task selfInvalidationTask = InvalidateSelfAndCleanUpAsync(Task.WhenAll(invalidationTasks));
                // A waiter on this same thread may have parked a completion source while
                // invalidation ran. It is read before being overwritten and completed by the
                // continuation.
                var maybeCompletionSource = _invalidationTaskOrCompletionSource as TaskCompletionSource<bool>;
                invalidationTasks.Add(selfInvalidationTask);
                // This task finishes only after the dependents and this scope's cleanup. The token
                // source is disposed only after that, so no dependent still uses the token.
                _invalidationTaskOrCompletionSource = Task.WhenAll(invalidationTasks).ContinueWith(_ =>
                {
                    _invalidationTokenSource.Dispose();
                    maybeCompletionSource?.TrySetResult(true);
                }, TaskContinuationOptions.ExecuteSynchronously);
                if (!selfInvalidationTask.IsCompleted)
                {
                    Log.Debug($"${Name} invalidation started.");
                }
            }
            finally
            {
                _invalidationThread = null;
            }
        }

        private async Task InvalidateSelfAndCleanUpAsync(Task dependentInvalidationTask)
        {
            try
            {
                await OnInvalidatedAsync(dependentInvalidationTask).ConfigureAwait(continueOnCapturedContext: false);
                Log.Debug($"${Name} invalidated.");
            }
            catch (Exception ex)
            {
                Log.Error($"${Name} invalidation threw {ex:full}.");
                // Wrapped so a failing cleanup is not mistaken for a normal invalidated signal by
                // code that catches ScopeInvalidatedException.
                if (ex is ScopeInvalidatedException)
                {
                    throw new AggregateException(ex.Message, ex);
                }
                throw;
            }
            finally
            {
                // Runs whether cleanup succeeds or fails, so provided entities never outlive
                // invalidation.
                _inScopeEntitiesByGuardian.Clear();
                ScopingDiagnostics.OnScopeInvalidationCompleted(this);
            }
        }

        private async Task WaitForInvalidationImplAsync()
        {
            if (IsValid)
            {
                try
                {
                    await Task.Delay(Timeout.InfiniteTimeSpan, InvalidationToken).ConfigureAwait(continueOnCapturedContext: false);
                }
                catch (OperationCanceledException)
                {
                    // Expected
                }
            }

            // The invalidating thread skips the spin, since it would never see its own stage move
            // forward.
            if (_invalidationThread != Thread.CurrentThread)
            {
                while (_lifeStage.Value is InternalLifeStage.MarkedForInvalidation or InternalLifeStage.InvalidationInProgress)
                {
                    await Task.Yield();
                }
            }

            object invalidationTaskOrCompletionSource = _invalidationTaskOrCompletionSource;
            // On the invalidating thread the task may not be stored yet. That case parks a
            // completion source, which the continuation later completes.
            await (invalidationTaskOrCompletionSource is Task asTask ? asTask
                : invalidationTaskOrCompletionSource is TaskCompletionSource<bool> asCompletionSource ? asCompletionSource.Task
                : CreateNewTaskSourceForInvalidationThread().Task)
                .ConfigureAwait(continueOnCapturedContext: false);
        }

        private TaskCompletionSource<bool> CreateNewTaskSourceForInvalidationThread()
        {
            Check.True(_invalidationThread == Thread.CurrentThread && _invalidationTaskOrCompletionSource == null,
                "Unexpected state combination");
            var completionSource = new TaskCompletionSource<bool>();
            _invalidationTaskOrCompletionSource = completionSource;
            return completionSource;
        }
        #endregion
        /// <inheritdoc cref="IScope.FindInvalidationReason"/>
        public IScopeInvalidationReason FindInvalidationReason()
        {
            if (!IsValid)
            {
                // Follows guardians up the chain to the scope that was invalidated directly and
                // returns its reason. Returns null while the scope is valid.
                return InvalidationGuardian is Scope guardian ? guardian.FindInvalidationReason() : InvalidationReason;
            }

            return null;
        }
        private static IScope[] CombineAllGuardians(IScope guardian0, IScope guardian1, IScope guardian2, IScope guardian3,
            params IScope[] moreGuardians)
        {
            // Rent an overly-large array with all possible guardians in it.
            IScope[] fullRentedArray = System.Buffers.ArrayPool<IScope>.Shared.Rent(4 + (moreGuardians?.Length ?? 0));
            // Determine its true count by its non-null instances.
            int length = 0;
            if (guardian0 != null)
            {
                fullRentedArray[length++] = guardian0;
            }
            if (guardian1 != null)
            {
                fullRentedArray[length++] = guardian1;
            }
            if (guardian2 != null)
            {
                fullRentedArray[length++] = guardian2;
            }
            if (guardian3 != null)
            {
                fullRentedArray[length++] = guardian3;
            }
            if (moreGuardians != null && moreGuardians.Length > 0)
            {
                foreach (IScope additionalGuardian in moreGuardians)
                {
                    if (additionalGuardian != null)
                    {
                        fullRentedArray[length++] = additionalGuardian;
                    }
                }
            }

            // Minimize allocations: if already precisely sized array, return that directly.
            if (length == fullRentedArray.Length)
            {
                // An exactly filled rented array is kept and never returned to the pool.
                return fullRentedArray;
            }

            // Create a properly-sized array, copy the rented array into it, and return the rental.
            IScope[] exactlySizedArray = new IScope[length];
            Array.Copy(fullRentedArray, exactlySizedArray, length);
            // The array is cleared on return so the pool holds no scope references.
            System.Buffers.ArrayPool<IScope>.Shared.Return(fullRentedArray, clearArray: true);
            return exactlySizedArray;
        }

        private static string ToLoggingString(IScopeInvalidationReason reason) => reason?.ToString() ?? "null reason";

        internal ScopeInvalidatedException CreateScopeInvalidatedException(string messagePreface = null)
        {
            IScope topmostInvalidatedGuardian = this;
            // Finds the scope at the root of the invalidation chain, whose reason describes the
            // whole chain.
            while (topmostInvalidatedGuardian.InvalidationGuardian != null)
            {
                topmostInvalidatedGuardian = topmostInvalidatedGuardian.InvalidationGuardian;
            }

            var builder = new System.Text.StringBuilder(messagePreface);
            if (topmostInvalidatedGuardian == this)
            {
                builder.Append('$').Append(Name).Append(" was explicitly invalidated");
            }
            else if (topmostInvalidatedGuardian == InvalidationGuardian)
            {
                builder.Append("D$").Append(Name).Append(" was invalidated by G$").Append(topmostInvalidatedGuardian.Name);
            }
            else
            {
                builder.Append("D$").Append(Name).Append(" was invalidated by ancestor $").Append(topmostInvalidatedGuardian.Name)
                    .Append(" via G$").Append(InvalidationGuardian.Name);
            }
            builder.Append(" with ").Append(ToLoggingString(topmostInvalidatedGuardian.InvalidationReason));
            string message = builder.ToString();

            // The inner exception is set only when the root reason is ScopeFaulted.
            return new ScopeInvalidatedException(message, this,
                (topmostInvalidatedGuardian.InvalidationReason as ScopeFaulted)?.Exception);
        }
        #region Non-published

        protected internal T GetInScopeEntity<T>(Scoped<T> from)
        {
            if (_inScopeEntitiesByGuardian.TryGetValue(from, out var untypedEntity)
                && untypedEntity is T asT)
            {
                return asT;
            }

            return default;
        }
        #endregion
    }
}
