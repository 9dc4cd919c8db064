/*
 * Tests the scope suppliers of a Visible-stage module: a static supplier that hands back one given
 * scope, a greedy repeat supplier that builds the next scope after the previous one finishes
 * invalidating, and a lazy one that builds only when asked. Each build appends the previous scope
 * it was given to Previous, so tests can count builds and check the hand-off. The base constructor
 * resets the top level scope before each test, and the Visible path is activated before the module
 * is created.
 */
using Xunit;

namespace Google.Draroro.Scoping.Tests;

public class SupplierTests : ScopingTest
{
    private sealed class Idle : Scope
    {
    }

    private sealed class Supplying : Module<BssStages.Visible>
    {
        public List<IScope?> Previous { get; } = [];

        public StaticScopeSupplier<Scope> Just(Scope scope) => JustSupply(scope);

        public StaticScopeSupplier<Scoped<int>> Just(Scoped<int> scope) => JustSupply(scope);

        public RepeatScopeSupplier<Scope> Greedy() =>
            Repeatedly(Build).EachAvailableAfter(PreviousScopeCompletesInvalidation).Greedily();

        public RepeatScopeSupplier<Scope> Gated(Task gate) =>
            Repeatedly(Build).EachAvailableAfter((_, _) => gate).Greedily();

        public RepeatScopeSupplier<Scoped<int>> Lazy() =>
            Repeatedly<int>(previous =>
            {
                // The first call gets null as previous, so the provided value equals the number of
                // builds so far: 1 for the first scope.
                Previous.Add(previous);
                return WhenActive().JustProvide(Previous.Count);
            }).Lazily();

        private BuiltScope Build(IScope? previous)
        {
            Previous.Add(previous);
            // The delay never ends unless cancelled, so the built scope stays active until it is
            // invalidated.
            return WhenActive().AsyncCall(cancellationToken => Task.Delay(Timeout.InfiniteTimeSpan, cancellationToken));
        }
    }

    private readonly Supplying _module;

    public SupplierTests()
    {
        StartVisible();
        _module = new Supplying();
    }

    [Fact]
    public async Task SuppliersKeepGivingACurrentScope()
    {
        var idle = new Idle();
        StaticScopeSupplier<Scope> just = _module.Just(idle);
        Assert.Same(idle, just.GetCurrentScope());
        Assert.True(idle.IsActive);
        await Within(just.WaitUntilAvailableAsync(CancellationToken.None));

        RepeatScopeSupplier<Scope> greedy = _module.Greedy();
        await Within(greedy.WaitUntilAvailableAsync(CancellationToken.None));
        Scope first = greedy.GetCurrentScope();
        Assert.Single(_module.Previous);
        Assert.True(first.IsActive);

        greedy.InvalidateCurrentScope();
        await Within(greedy.WaitUntilAvailableAsync(CancellationToken.None));
        Scope second = greedy.GetCurrentScope();
        Assert.True(first.IsInvalidated);
        Assert.True(second.IsActive);
        // The second build received the invalidated first scope as its previous.
        Assert.Same(first, _module.Previous[1]);

        _module.Previous.Clear();
        RepeatScopeSupplier<Scoped<int>> lazy = _module.Lazy();
        await Within(lazy.WaitUntilAvailableAsync(CancellationToken.None));
        // Waiting on the lazy supplier built nothing; GetCurrentScope is what builds, and repeated
        // calls return the same scope.
        Assert.Empty(_module.Previous);
        Scoped<int> entity = lazy.GetCurrentScope();
        Assert.Same(entity, lazy.GetCurrentScope());
        // The entity provides 1 (one build), so Double yields 2.
        Assert.Equal(2, await Within(new VisibleModule().Double(entity)));
    }

    [Fact]
    public async Task AGreedyWaitOutlastsAScopeInvalidatedBeforeItWasBuilt()
    {
        // The greedy build after the first precondition is held back on a busy scheduler, so the
        // scope the waiter sees is replaced before it is built.
        var exclusive = new ConcurrentExclusiveSchedulerPair().ExclusiveScheduler;
        var gate = new TaskCompletionSource();
        var hold = new TaskCompletionSource();
        RepeatScopeSupplier<Scope> greedy = await Within(Task.Factory.StartNew(
            () => _module.Gated(gate.Task), CancellationToken.None, TaskCreationOptions.None, exclusive));
        Task waiting = greedy.WaitUntilAvailableAsync(CancellationToken.None);
        // This task occupies the exclusive scheduler until hold is set, so work the supplier
        // queued there waits behind it.
        _ = Task.Factory.StartNew(() => hold.Task.Wait(), CancellationToken.None, TaskCreationOptions.None, exclusive);

        // Order matters: the gate releases the precondition, the scope is invalidated while its
        // build is held back, then the scheduler is freed.
        gate.SetResult();
        greedy.InvalidateCurrentScope();
        hold.SetResult();
        await Within(waiting);
        Assert.True(greedy.GetCurrentScope().IsActive);
        Assert.Single(_module.Previous);
    }

    [Fact]
    public async Task SuppliersStopWhenTheirScopeOrHostEnds()
    {
        BuiltScopedEntity<int> ended = new VisibleModule().Provide(1);
        ended.Invalidate();
        // An already invalidated scope makes the wait fail with an abort instead of hanging.
        await Assert.ThrowsAsync<ScopeOperationAbortedException>(
            () => Within(_module.Just(ended).WaitUntilAvailableAsync(CancellationToken.None)));

        RepeatScopeSupplier<Scope> greedy = _module.Greedy();
        await Within(greedy.WaitUntilAvailableAsync(CancellationToken.None));
        Scope current = greedy.GetCurrentScope();

        // Ending the top level scope invalidates the current scope and aborts later waits, with no
        // further build recorded.
        await Within(TopLevelScope.DestructAsync());
        await Assert.ThrowsAsync<ScopeOperationAbortedException>(
            () => Within(greedy.WaitUntilAvailableAsync(CancellationToken.None)));
        Assert.True(current.IsInvalidated);
        Assert.True(greedy.GetCurrentScope().IsInvalidated);
        Assert.Single(_module.Previous);
    }
}
