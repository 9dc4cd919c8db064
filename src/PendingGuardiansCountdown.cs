using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Google.Draroro.Utils;

namespace Google.Draroro.Scoping
{
    /// <summary>
    /// The owning <see cref="IScope"/>'s count of pending guardian operations against it.
    ///
    /// Initial value is zero, indicating that there are no pending operations. <see cref="BeginAdjustCount"/>
    /// increments the count and <see cref="Decrement"/> decrements it; once the count drops back to zero,
    /// whoever waits on the countdown is released with <c>true</c>.
    /// <see cref="EndAdjustCountAndGetWaitTask"/> adjusts the count and returns a task that completes once
    /// the count reaches zero.
    ///
    /// When disabled, the count is set to -1 and can no longer change; the waiters are completed with
    /// <c>false</c>, or failed if the scope is activated while guardians are still pending.
    /// </summary>
    struct PendingGuardiansCountdown
    {
        /// <summary>
        /// This holds a single completion source shared by all current waiters. It is null whenever
        /// no one is waiting.
        /// </summary>
        AtomicReference<TaskCompletionSource<bool>?> _countdownCompletionSource;
        AtomicInteger _count;

        /// <summary>
        /// The value -1 lies outside the valid range of counts, which is never negative, so it can
        /// mark the disabled state.
        /// </summary>
        const int Disabled = -1;

        /// <summary>
        /// This is the +1 that EndAdjustCountAndGetWaitTask balances by applying delta - 1.
        /// </summary>
        public void BeginAdjustCount(Scope myScope) => ChangeAndGetNewCount(+1, myScope);

        public void Decrement(Scope myScope)
        {
            if (ChangeAndGetNewCount(-1, myScope) == 0)
            {
                Scope.Log.Debug($"${myScope.Name} pending guardian count reached zero.");
            }
        }

        int ChangeAndGetNewCount(int delta, Scope myScope)
        {
            // This is a compare-and-set retry loop. It re-reads the count after every lost race,
            // so concurrent increments and decrements are never lost.
            for (var spinWait = new SpinWait();; spinWait.SpinOnce())
            {
                var oldValue = _count.Value;
                if (oldValue == Disabled)
                {
                    // Once disabled the count can no longer be changed.
                    return Disabled;
                }

                var newValue = oldValue + delta;
                // More decrements than begins is a hard failure, not something that gets clamped.
                Check.True(
                    newValue >= 0,
                    $"${myScope.Name}: unexpected insufficient pending guardian count");

                // The source is read before the compare-and-set, and only on a transition from
                // above zero down to zero. That way only the thread that drops the count to zero
                // releases the waiters.
                TaskCompletionSource<bool>? oldCountdownCompletionSource =
                    oldValue > 0 && newValue == 0 ? _countdownCompletionSource.Value : null;

                if (_count.CompareAndSet(from: oldValue, to: newValue))
                {
                    // When no transition to zero happened, the source is null and this call
                    // changes nothing.
                    ResetCountdownCompletionSource(oldCountdownCompletionSource, true);
                    return newValue;
                }
            }
        }

        void ResetCountdownCompletionSource(
            TaskCompletionSource<bool>? taskSource, bool result)
        {
            // Clearing only if the field still holds this exact source means a waiter registered
            // after the transition keeps its fresh source.
            _countdownCompletionSource.CompareAndSet(taskSource, null);
            taskSource?.TrySetResult(result);
        }

        /// <summary>
        /// Adjusts the count by <paramref name="delta"/> less one and gets a task to wait for the count to
        /// reach zero.
        /// </summary>
        /// <returns>
        /// The count still pending together with a task that completes with <c>true</c> once the count reaches
        /// zero; or, if nothing is pending anymore, zero together with an already completed task that is
        /// <c>true</c> if the count reached zero and <c>false</c> if the countdown is disabled.
        /// </returns>
        [SuppressMessage("ReSharper", "TupleElementNamesAttributeOnLocalFunction")]
        internal (int PendingCount, ValueTask<bool> WaitTask) EndAdjustCountAndGetWaitTask(
            int delta, Scope myScope)
        {
            // The net change is delta - 1 because this call also closes the +1 from
            // BeginAdjustCount. For example, with a count of 1 and a delta of 3, the count becomes
            // 3.
            var newValue = ChangeAndGetNewCount(delta - 1, myScope);
            TaskCompletionSource<bool>? countdownCompletionSource = null;

            // A negative result here can only be Disabled, and it falls through to success =
            // false.
            if (newValue > 0)
            {
                // If the count drops to zero after this point, the decrementing thread may have
                // read a null source. The re-read of the count below covers that case.
                countdownCompletionSource = GetOrCreateCountdownCompletionSource();

                // After creating the waiter check for a race condition where all guardians completed
                // before the waiter was in place.
                newValue = _count.Value;

                if (newValue > 0)
                {
                    return (newValue, new ValueTask<bool>(countdownCompletionSource.Task));
                }
            }

            // Nothing left to wait for.
            bool success = newValue == 0;
            // This completes and clears the source created above, so any other waiter that already
            // took it is released as well.
            ResetCountdownCompletionSource(countdownCompletionSource, success);
            return (0, new ValueTask<bool>(success));
        }

        TaskCompletionSource<bool> GetOrCreateCountdownCompletionSource()
        {
            for (var spinWait = new SpinWait();; spinWait.SpinOnce())
            {
                var taskSource = _countdownCompletionSource.Value;

                if (taskSource != null)
                {
                    return taskSource;
                }

                var newTaskSource = new TaskCompletionSource<bool>();

                // Only one source can win the race. Losers loop, read the winner's source and
                // share it.
                if (_countdownCompletionSource.CompareAndSet(null, newTaskSource))
                {
                    return newTaskSource;
                }
                // try again and race with them again
            }
        }

        /// <summary>
        /// Disables the pending guardian count for the activation of <paramref name="myScope"/>. If guardians
        /// were still pending, the failure is logged, the waiters are failed with an
        /// <see cref="InvalidOperationException"/> and <paramref name="myScope"/> is invalidated with it.
        /// When done this instance will stay disabled forever.
        /// </summary>
        /// <param name="myScope">
        /// The <see cref="IScope"/> being activated.
        /// </param>
        /// <returns>
        /// <c>true</c> if no guardians were pending or the count was already disabled; <c>false</c> otherwise.
        /// </returns>
        internal bool DisableForActivation(IScope myScope)
        {
            const string FailureMessage = "did not await all guardians to activate;";
            // GetAndSet makes disabling atomic: any later change to the count sees Disabled and
            // does nothing.
            int oldCount = _count.GetAndSet(Disabled);

            // Zero pending, or an earlier disable, means activation may go ahead.
            if (oldCount is Disabled or 0) return true;

            var activationFailedMessage = $"${myScope.Name} {FailureMessage}" +
                $" {oldCount} still pending";

            Scope.Log.Error(activationFailedMessage);

            var fatalFailureException = new InvalidOperationException(activationFailedMessage);

            // Taking the source out atomically makes sure it is failed only once, even if
            // DisableForInvalidation runs at the same time.
            _countdownCompletionSource.GetAndSet(null)?.TrySetException(fatalFailureException);

            // The scope is invalidated with the same exception that the waiters receive.
            myScope.InvalidateInternal(new ScopeFaulted(fatalFailureException));

            return false;
        }

        /// <summary>
        /// Disables the pending guardian count for an invalidation by setting the count to
        /// <see cref="Disabled"/>, therefore preventing anybody else from waiting on this countdown anymore.
        /// If guardians were still pending, the waiters are completed with <c>false</c>.
        /// </summary>
        internal void DisableForInvalidation()
        { 
            int oldCount = _count.GetAndSet(Disabled);

            if (oldCount is Disabled or 0) return;

            // Waiters see false, meaning the countdown ended by invalidation rather than reaching
            // zero.
            _countdownCompletionSource.GetAndSet(null)?.TrySetResult(false);
        }
    }
}
