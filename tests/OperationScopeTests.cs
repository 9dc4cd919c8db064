/*
 * Checks operation scopes built by a VisibleModule. Each runs its delegate once active and
 * completes with its result, its fault or an invalidation. CallAfter first waits on a precondition
 * task, the async forms take a parameter that these tests ignore, and WithCancellation ties a
 * scope to a token. Each test then checks the exception thrown on await and the reason the scope
 * records.
 */
using Xunit;

namespace Google.Draroro.Scoping.Tests;

public class OperationScopeTests : ScopingTest
{
    private readonly VisibleModule _module;

    public OperationScopeTests()
    {
        StartVisible();
        _module = new VisibleModule();
    }

    [Fact]
    public async Task OperationsRunOnceActiveAndDeliverTheirResults()
    {
        var ran = new List<string>();
        var gate = new TaskCompletionSource();
        // The gate holds the "after" action back until the other operations have finished, which
        // is why ran is expected to end with "after".
        BuiltScope gated = _module.CallAfter(_ => gate.Task, () => ran.Add("after"));
        BuiltScope called = _module.Call(() => ran.Add("call"));
        BuiltScope calledAsync = _module.CallAsync(async _ =>
        {
            await Task.Yield();
            ran.Add("async call");
        });
        BuiltScope<int> returned = _module.Return(() => 6);
        BuiltScope<int> returnedAsync = _module.ReturnAsync(async _ =>
        {
            await Task.Yield();
            return 7;
        });

        Assert.Equal(6, await Within(returned));
        Assert.Equal(7, await Within(returnedAsync));
        await Within(called);
        await Within(calledAsync);
        // gated is still pending after the others complete, because its precondition task is not
        // yet done.
        Assert.True(gated.IsPending);

        gate.SetResult();
        await Within(gated);
        Assert.Equal(["call", "async call", "after"], ran);
        // A completed operation ends with the shared ScopeOperationCompleted instance as its
        // reason.
        Assert.Same(ScopeOperationCompleted.Instance, returned.InvalidationReason);
    }

    [Fact]
    public async Task AwaitingAnOperationThrowsItsFaultOrItsInvalidation()
    {
        var fault = new InvalidOperationException("boom");
        BuiltScope<int> faulted = _module.Return<int>(() => throw fault);
        BuiltScope<int> faultedAsync = _module.ReturnAsync<int>(async _ =>
        {
            await Task.Yield();
            throw fault;
        });
        // Awaiting a faulted operation rethrows the original exception rather than a
        // ScopeInvalidatedException, both for a synchronous throw and for one after a yield.
        Assert.Same(fault, await Assert.ThrowsAsync<InvalidOperationException>(() => Within(faulted)));
        Assert.Same(fault, await Assert.ThrowsAsync<InvalidOperationException>(() => Within(faultedAsync)));
        var reason = Assert.IsType<ScopeFaulted>(faultedAsync.InvalidationReason);
        Assert.Same(fault, reason.Exception);

        BuiltScope<int> endless = _module.Endless();
        // The await starts before activation. Invalidating the endless scope from outside makes it
        // throw a ScopeInvalidatedException that names the scope and marks it as having been
        // active.
        Task<int> awaiting = Within(endless);
        await Within(endless.WaitForActivationAsync());
        endless.Invalidate();
        var invalidated = await Assert.ThrowsAsync<ScopeInvalidatedException>(() => awaiting);
        Assert.Same(endless, invalidated.Scope);
        Assert.True(invalidated.WasActive);
    }

    [Fact]
    public async Task AnAbortedOperationEndsWithTheReasonItGives()
    {
        var reason = new TestReason();
        // Throwing ScopeOperationAbortedException ends the scope with the given reason. Thrown
        // from the body the timing is Active, and thrown from the precondition it is Precondition.
        BuiltScope aborted = _module.Call(() => throw new ScopeOperationAbortedException { InvalidationReason = reason });
        BuiltScope abortedBefore = _module.CallAfter(
            _ => throw new ScopeOperationAbortedException { InvalidationReason = reason }, () => { });

        await Assert.ThrowsAsync<ScopeInvalidatedException>(() => Within(aborted));
        await Assert.ThrowsAsync<ScopeInvalidatedException>(() => Within(abortedBefore));
        Assert.Same(reason, aborted.InvalidationReason);
        Assert.Equal(ScopeInvalidatedAt.Active, aborted.InvalidationTiming);
        Assert.Same(reason, abortedBefore.InvalidationReason);
        Assert.Equal(ScopeInvalidatedAt.Precondition, abortedBefore.InvalidationTiming);
    }

    [Fact]
    public async Task ACanceledOperationEndsWithTheCancellationAsItsReason()
    {
        using var cancellation = new CancellationTokenSource();
        BuiltScope<int> endless = _module.Endless().WithCancellation(cancellation.Token);
        await Within(endless.WaitForActivationAsync());

        // Cancelling the token invalidates the scope with a ScopeOperationCanceled reason that
        // holds that same token.
        cancellation.Cancel();
        var invalidated = await Assert.ThrowsAsync<ScopeInvalidatedException>(() => Within(endless));
        // IsCausedByInvalidation tells the scope's own invalidation error apart from a plain
        // OperationCanceledException raised for the same token.
        Assert.True(invalidated.IsCausedByInvalidation(endless));
        Assert.False(new OperationCanceledException(cancellation.Token).IsCausedByInvalidation(endless));
        var reason = Assert.IsType<ScopeOperationCanceled>(endless.InvalidationReason);
        Assert.Equal(cancellation.Token, reason.CancellationToken);
    }
}
