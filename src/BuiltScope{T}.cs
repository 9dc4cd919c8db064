using Google.Draroro.Utils;
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Google.Draroro.Scoping;

/// <summary>
/// An awaitable scope yielding a value of type T; it invalidates itself when the operation
/// completes, which delivers the result to awaiters.
/// </summary>
public sealed class BuiltScope<T>
    : BuiltScope
{
    private readonly IBuiltScopeLogic<T> _logic;
    private AtomicReference<TaskCompletionSource<T>?> _taskCompletionSource;
    private T _result;
    private AtomicBoolean _resultAvailable;

    internal static BuiltScope<T> InvalidatedInstance { get; } = new BuiltScope<T>();

    private BuiltScope()
        : base("[inval]", ScopeLifeStage.Invalidated)
    {
    }

    internal BuiltScope(IBuiltScopeLogic<T> logic, string name)
        : base(name, ScopeLifeStage.Pending)
    {
        _logic = Check.NotNull(logic);
    }

    protected override Task OnActivatingAsync()
    {
        return _logic.OnActivatingAsync(this);
    }

    protected override async Task OnActiveAsync()
    {
        _result = await _logic.OperateAsync(this).ConfigureAwait(continueOnCapturedContext: false);
        // The result is stored before the flag is set and before invalidation, so DeliverResult
        // never sees the flag without the value.
        _resultAvailable.Value = true;

        Invalidate<ScopeOperationCompleted>();
    }

    public new TaskAwaiter<T> GetAwaiter()
    {
        return GetResultTaskForAwaiting().GetAwaiter();
    }

    public new ConfiguredTaskAwaitable<T> ConfigureAwait(bool continueOnCapturedContext)
    {
        return GetResultTaskForAwaiting().ConfigureAwait(continueOnCapturedContext);
    }

    private protected override Task InternalGetTask()
    {
        // Ensures use of the specific type Task<T> type even when awaiting a BuiltScope<T>.
        return GetResultTaskForAwaiting();
    }

    /// <summary>
    /// The async wrapper gives each awaiter its own task, so awaiters cannot reach the shared
    /// completion source's task.
    /// </summary>
    private async Task<T> GetResultTaskForAwaiting()
    {
        return await GetUnderlyingResultTaskForAwaiting();
    }

    /// <summary>
    /// The completion source is created lazily on first await; only one CompareAndSet winner
    /// installs it, and others reuse the winner's task.
    /// </summary>
    private Task<T> GetUnderlyingResultTaskForAwaiting()
    {
        Task<T>? task = _taskCompletionSource.Value?.Task;

        if (task is not null)
        {
            return task;
        }

        var awaitingTaskCompletionSource = new TaskCompletionSource<T>();

        if (!_taskCompletionSource.CompareAndSet(null, awaitingTaskCompletionSource))
        {
            return _taskCompletionSource.Value!.Task;
        }

        // The CompareAndSet() above either won or lost the race against a concurrent CompareAndSet(null) within DeliverResult().
        //
        // If we won, then we're fully dependent on OnInvalidated being called subsequently. The other racing CompareAndSet() loses and no Task gets stranded indefinitely.
        // If we lost, then the other racing CompareAndSet(null) within DeliverResult() won and might run after we check IsInvalidated immediately here. If that happens,
        // nothing calls OnInvalidated again to resolve the stranded Task, so we do it here.
        if (IsInvalidated)
        {
            DeliverResult();
        }

        return awaitingTaskCompletionSource.Task;
    }

    protected override void OnInvalidated()
    {
        DeliverResult();
    }

    /// <summary>
    /// May run more than once for the same source; TrySetResult and TrySetException make repeat
    /// deliveries no-ops.
    /// </summary>
    private void DeliverResult()
    {
        // If OnActiveAsync succeeded and set a result, deliver that result.
        if (_resultAvailable.Value)
        {
            _taskCompletionSource.Value?.TrySetResult(_result);
            return;
        }

        // A fault is kept even with no awaiter yet, so a later await still observes the exception
        // rather than a generic invalidation.
        if (InvalidationReason is ScopeFaulted scopeFaultedReason)
        {
            // Otherwise, if the scope was invalidated after a fault, deliver that fault.
            var taskCompletionSource = _taskCompletionSource.Value;

            // If no awaiter has created a source yet, create one to hold the fault.
            if (taskCompletionSource == null)
            {
                taskCompletionSource = new TaskCompletionSource<T>();
                if (!_taskCompletionSource.CompareAndSet(null, taskCompletionSource))
                {
                    // A concurrent awaiter created the source first; its IsInvalidated check delivers the fault.
                    return;
                }
            }

            taskCompletionSource.TrySetException(scopeFaultedReason.Exception);
        }
        else
        {
            // Otherwise, fail any awaiter with an exception noting the lack of results.
            _taskCompletionSource.Value?.TrySetException(CreateScopeInvalidatedException());
        }
    }
}
