using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Draroro.Utils;
using Google.Play.Games.Logging;

namespace Google.Draroro.Scoping {

  /// <summary>
  /// Implementation of the repeat (0..n) scope type.
  /// <para>
  /// A ScopeSupplier does not count any individual invocation of scope-building logic; in fact, it ignores
  /// any directly-built instances. Instead, it may "discard" (invalidate) the current scope, if any, and
  /// create a new one. Supplier implementations define the rules for when these discards and creations
  /// must happen.
  /// </para>
  /// <para>
  /// ScopeSupplier implementations are thread-safe, although concurrent invocations of their methods are
  /// not guaranteed to be processed in the order they were called.
  /// </para>
  /// </summary>
  ///
  /// <typeparam name="TScope">
  /// The type of scope built by this supplier.
  /// </typeparam>
  public sealed class RepeatScopeSupplier<TScope>: ScopeSupplier<TScope>
      where TScope: class, IScope {
    private readonly IScopeHost _host;
    private readonly ScopeAvailabilityPrecondition _precondition;
    private readonly RepeatScopeBuilder<IAdopted<TScope>> _builder;
    private readonly string _name;
    private readonly bool _isGreedy;
    /// <summary>
    /// Shared placeholder for every "no scope" state; it wraps the given invalidated scope so it
    /// can be compared by reference against _currentScope and never runs a build.
    /// </summary>
    private readonly Lazy<TScope> _invalidatedScope;

    // State variables:
    private volatile Task _currentPreconditionTask = null;
    /// <summary>
    /// Either _invalidatedScope or the Lazy made by the latest precondition run; only that exact
    /// instance may commit a built scope.
    /// </summary>
    private volatile Lazy<TScope> _currentScope;
    private volatile TScope _previousScope;  // may be any committed or invalidated scope
    private volatile bool _disabled = false;

    private static readonly Logger _log = Logger.For<RepeatScopeSupplier<TScope>>();

    internal RepeatScopeSupplier(
        IScopeHost host,
        ScopeAvailabilityPrecondition precondition,
        RepeatScopeBuilder<IAdopted<TScope>> builder,
        bool isGreedy,
        TScope invalidatedScope,
        string name,
        string callerFilePath,
        string callerMemberName,
        int callerLineNumber) {
      // The precondition may be null, in which case a build is offered as soon as the host is
      // checked.
      _host = Check.NotNull(host);
      _precondition = precondition;
      _builder = Check.NotNull(builder);
      _name = ScopeNamer.Name(builder, name, callerFilePath, callerMemberName, callerLineNumber);
      _isGreedy = isGreedy;

      Check.NotNull(invalidatedScope);
      _invalidatedScope = new Lazy<TScope>(() => invalidatedScope);
      // Start in the unavailable state, so GetCurrentScope returns the invalidated scope until the
      // first precondition finishes.
      _currentScope = _invalidatedScope;
      _previousScope = invalidatedScope;

      // Registered before the first precondition starts, so a host that is already invalidated
      // disables the supplier instead of leaving it waiting.
      OnInvalidation(host, OnHostInvalidated);
      StartPreconditioningAvailability();
    }

    private void OnHostInvalidated() {
      _log.Debug($"$${_name} host invalidated.");
      Disable();
    }

    /// <summary>
    /// The scope is reset before _disabled is set, so a reader that sees _disabled also sees the
    /// invalidated scope.
    /// </summary>
    private void Disable() {
      _currentScope = _invalidatedScope;
      _disabled = true;
    }

    /// <summary>
    /// For a lazy supplier this can run BuildNextScope on the calling thread; Lazy runs it at most
    /// once per instance.
    /// </summary>
    public override TScope GetCurrentScope() => _currentScope.Value;

    public override async Task WaitUntilAvailableAsync(CancellationToken cancellationToken) {

      // There are two ways in which tasks may have to wait out the sequence of scope building operations in
      // order to observe the end state. We want this function to wait out only those building tasks that
      // deliver that end state, i.e. one with the precondition task already complete and no invalidated
      // scope in place. Each of the following two checks considers one way the desired end state might be
      // out of reach just yet, forcing this function to wait a bit for what it's really here to wait for.

      //   1. The supplier may have committed to a new scope which may be in the process of getting
      //      invalidated. This function must wait for such a task to finish the invalidation task and set
      //      the scope back to _invalidatedScope before trying to check if the end state is in sight.
      //
      Lazy<TScope> currentScope = _currentScope;
      if (currentScope != _invalidatedScope) {
        // An unbuilt or still valid scope counts as available; only one that is built and already
        // invalid forces a wait for the reset.
        if (currentScope.IsValueCreated && !currentScope.Value.IsValid) {
          while (_currentScope != _invalidatedScope) {
            await Task.Yield();
            ThrowIfDisabled();  // not when end state is in sight
          }
        } else {
          return;
        }
      }

      //   2. The supplier may be in the process of creating a currently running precondition task, which,
      //      once done, may or may not deliver the desired end state (null precondition task and
      //      _invalidatedScope present in supplier state).
      //
      Task preconditionTask;
      // A null task means InvalidateCurrentScope or OnScopeInvalidated has taken it and
      // StartPreconditioningAvailability has not yet stored the next one.
      while ((preconditionTask = _currentPreconditionTask) == null) {
        // Precondition awaiting has been postponed; wait until the current scope has been reset.
        await Task.Yield();
        ThrowIfDisabled();  // not when end state is in sight
      }

      // Waiting for precondition.
      await preconditionTask.WaitAsync(cancellationToken).ConfigureAwait(false);
      // A precondition that ends without faulting can still have disabled the supplier, so check
      // again after the wait.
      ThrowIfDisabled();  // this could still be too early

      // Let's see, has the waiting finished with _invalidatedScope set? (Waiting for a greedy scope will
      // clash with the sequence of events it triggers.)
      if (_isGreedy) {
        currentScope = _currentScope;
        if (currentScope != _invalidatedScope) {
          // A greedy supplier builds from the precondition continuation; wait until that build has
          // run so callers see the built scope and not a half-started one. A manual invalidation
          // can replace that scope before it is built; then wait for the next one.
          while (!currentScope.IsValueCreated) {
            await Task.Yield();
            ThrowIfDisabled();  // do not when end state is in sight
            if (!currentScope.IsValueCreated && currentScope != _currentScope) {
              await WaitUntilAvailableAsync(cancellationToken).ConfigureAwait(false);
              return;
            }
          }
        }
      }
    }

    public void InvalidateCurrentScope(IScopeInvalidationReason reason = null) {
      // Taking the task first lets only one of several concurrent invalidations go on; the others
      // return here or at the check below.
      Task currentPreconditionTask = Interlocked.Exchange(ref _currentPreconditionTask, null);
      if (currentPreconditionTask == null) return;  // unavailable already, nothing to do

      // Invalidate the current scope using a coordination pattern that's slightly more efficient and also
      // avoids invalidating a scope that may have already been replaced in the meantime. The first
      // operation clears the current scope variable, so no competing invalidation request can invalidate
      // the same scope object and no scope can replace the cleared value.
      Lazy<TScope> retrievedScope = Interlocked.Exchange(ref _currentScope, _invalidatedScope);
      // The scope was already the placeholder, so no scope was committed; restore the task so
      // waiters still have something to await.
      if (retrievedScope == _invalidatedScope) {
        // Lost the race to invalidate; put the precondition task back.
        _currentPreconditionTask = currentPreconditionTask;
        return;
      }

      if (retrievedScope.IsValueCreated) {
        _log.Debug($"$${_name} manually invalidating current scope.");
        // The exchange above has already cleared _currentScope, so the invalidation callback this
        // triggers fails its compare-exchange and does not start a second precondition.
        retrievedScope.Value.InvalidateInternal(reason);
      } else {
        // This scope will be made unavailable when built, by the precondition being set after building.
        _log.Debug($"$${_name} manually invalidating; scope not yet built.");
      }

      // Starts the next cycle; this is the only path from a manual invalidation to a new scope.
      StartPreconditioningAvailability();
    }

    private void OnScopeInvalidated(Lazy<TScope> originator) {
      Task currentPreconditionTask = Interlocked.Exchange(ref _currentPreconditionTask, null);
      if (currentPreconditionTask == null) return;  // unavailable already, nothing to do

      // Invalidate the current scope using a coordination pattern that's slightly more efficient and also
      // avoids invalidating a scope that may have already been replaced in the meantime.
      Lazy<TScope> retrievedScope = Interlocked.CompareExchange(
          ref _currentScope, _invalidatedScope, originator);
      if (retrievedScope != originator) {
        // Some other code must have invalidated this scope already; put the precondition task back.
        _currentPreconditionTask = currentPreconditionTask;
        return;
      }

      StartPreconditioningAvailability();
    }

    private void StartPreconditioningAvailability() {
      if (_disabled) return;

      Task preconditionTask = PreconditionAvailabilityAsync();
      // Stored before the synchronous completion check, so OnPreconditionComplete and waiters see
      // the task for this cycle.
      _currentPreconditionTask = preconditionTask;  // to be used below
      if (preconditionTask.IsSucceeded()) {
        // Preempted; precondition has been satisfied synchronously.
        OnPreconditionComplete(preconditionTask);
        return;
      }

      // Faulted or canceled tasks get no continuation; PreconditionAvailabilityAsync catches its
      // own exceptions, so normally it only succeeds.
      preconditionTask.ContinueWith(
          OnPreconditionComplete,
          TaskContinuationOptions.NotOnFaulted | TaskContinuationOptions.NotOnCanceled |
          TaskContinuationOptions.ExecuteSynchronously);
    }

    private void OnPreconditionComplete(Task ignoredPreconditionTask) {
      // Preventing a scope from being built once it's no longer legal can be done in two ways:
      //
      //   - here, by not calling GetCurrentScope(); or
      //
      //   - in BuildNextScope(), by invalidating and discarding the new scope.
      //
      // Both are done: _disabled is checked here, and BuildNextScope() compares _currentScope with the
      // scope it was started for.
      if (_disabled) return;

      if (_isGreedy) GetCurrentScope();
      else           _log.Debug($"$${_name} ready to build next scope.");
    }

    /// <summary>
    /// Ends with _currentScope set to a new unbuilt Lazy, or with the supplier disabled.
    /// </summary>
    private async Task PreconditionAvailabilityAsync() {
      // Lock in this building effort's scoping host.
      //
      IScope hostScope = _host.GetGuardianForHostedScopes();
      if (hostScope.IsInvalidated) {
        OnHostInvalidated();
        return;
      }

      // Pre-graph-build logic (precondition).
      if (_precondition != null) {
        _log.Debug($"$${_name} preconditioning next scope availability.");
        try {
          // The precondition gets the last committed scope, or the invalidated scope before any
          // commit, and the host token.
          await _precondition(_previousScope, hostScope.InvalidationToken)
              .WaitAsync(hostScope.InvalidationToken)
              .ConfigureAwait(false);
        }
        catch (ScopeOperationAbortedException) {
          if (!_disabled) {
            _log.Debug($"$${_name} disabled by availability precondition.");
            Disable();
          }
        }
        catch (OperationCanceledException) when (hostScope.IsInvalidated) {
          if (!_disabled) {
            _log.Debug($"$${_name} host invalidated while preconditioning.");
            Disable();
          }
        }
        catch (Exception e) {
          _log.Error($"$${_name} availability preconditioning threw {e:full}");
          if (!_disabled) Disable();
        }
      }

      if (_disabled) return;

      // Make scope building effectively lazy (building is guaranteed to be completed eventually, meaning
      // that a strict referential equality for _currentScope is not going to be checked until inside
      // BuildNextScope(), but the decision to start the building operation is subject to the
      // volatile state which can change while Preconditioning... with exceptions stated above).
      //
      Lazy<TScope> nextScope = null;
      // The lambda captures the variable, so the Lazy passes itself as originator once the
      // assignment has run.
      nextScope = new Lazy<TScope>(() => BuildNextScope(nextScope));
      _currentScope = nextScope;
    }

    private TScope BuildNextScope(Lazy<TScope> originator) {

      TScope newScope;
      _log.Debug($"$${_name} building next scope.");
      try {
        // Builds from the last committed scope, not from the originator, which is never itself a
        // built scope.
        newScope = _builder(_previousScope).Scope;
      }
      catch (Exception e) {
        _log.Error($"$${_name} scope building threw {e}.");
        // Just a precaution, the build function should not throw anything in normal operation and in
        // particular should not attempt to build another scope from the same supplier. Not that it
        // could even discover the fact; prior to returning the newly built scope, the supplier does not
        // have any reference thereto with which to compare.
        Disable();
        throw;
      }

      // Check config consistency: all of this supplier's scopes must be hosted by the same IScopeHost.
      if (_host != newScope.Host && newScope.IsValid) {
        Disable();
        throw new InvalidOperationException(
            "$$" + _name + " built $" + newScope.Name + " whose host $" + newScope.Host?.Name +
            " is not supplier's host $" + _host.Name + ".");
      }

      // Check that this building effort has not been invalidated before the current call to committing it.
      if (_currentScope != originator) {
        _log.Debug($"$${_name} built ${newScope.Name} at wrong time; invalidating it.");
        // Invalidate it even if by some coincidence, both its scope and host invalidation has already been
        // observed.
        newScope.InvalidateInternal(reason: null);
        return _invalidatedScope.Value;
      }

      // Recorded before the invalidation hooks so the next precondition and build see this scope.
      _previousScope = newScope;

      // Update the state variables in accordance with the above result, synchronously, and set callbacks
      // for asynchronous invalidation of the new scope and/or its host.
      if (newScope.IsInvalidated) {
        _log.Debug($"$${_name} built ${newScope.Name}; already invalidated.");
        OnScopeInvalidated(originator);
      } else {
        _log.Debug($"$${_name} built ${newScope.Name}.");
        // A scope is its own guardian for hosted scopes, so that guardian's token signals when
        // this scope ends.
        OnInvalidation(newScope, () => {
          _log.Debug($"$${_name} observed ${newScope.Name} invalidation.");
          OnScopeInvalidated(originator);
        });
      }

      return newScope;
    }

    /// <summary>
    /// Fire-and-forget: the task is not awaited; the action runs once the host's guardian token is
    /// cancelled.
    /// </summary>
    private static void OnInvalidation(IScopeHost host, Action action) =>
        OnInvalidationAsync(host, action);

    private static async Task OnInvalidationAsync(IScopeHost host, Action action) {
      try {
        // An infinite delay that ends only by cancellation, so reaching the action always means
        // the host was invalidated.
        await Task.Delay(Timeout.InfiniteTimeSpan, host.GetGuardianForHostedScopes().InvalidationToken);
      }
      catch (OperationCanceledException) {}

      action();
    }

    #region Debugging

    private void ThrowIfDisabled() {
      if (_disabled) throw new ScopeOperationAbortedException();
    }

    #endregion Debugging
  }
}
