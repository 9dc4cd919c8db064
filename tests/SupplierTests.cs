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

        public RepeatScopeSupplier<Scoped<int>> Lazy() =>
            Repeatedly<int>(previous =>
            {
                Previous.Add(previous);
                return WhenActive().JustProvide(Previous.Count);
            }).Lazily();

        private BuiltScope Build(IScope? previous)
        {
            Previous.Add(previous);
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
        Assert.Same(first, _module.Previous[1]);

        _module.Previous.Clear();
        RepeatScopeSupplier<Scoped<int>> lazy = _module.Lazy();
        await Within(lazy.WaitUntilAvailableAsync(CancellationToken.None));
        Assert.Empty(_module.Previous);
        Scoped<int> entity = lazy.GetCurrentScope();
        Assert.Same(entity, lazy.GetCurrentScope());
        Assert.Equal(2, await Within(new VisibleModule().Double(entity)));
    }

    [Fact]
    public async Task SuppliersStopWhenTheirScopeOrHostEnds()
    {
        BuiltScopedEntity<int> ended = new VisibleModule().Provide(1);
        ended.Invalidate();
        await Assert.ThrowsAsync<ScopeOperationAbortedException>(
            () => Within(_module.Just(ended).WaitUntilAvailableAsync(CancellationToken.None)));

        RepeatScopeSupplier<Scope> greedy = _module.Greedy();
        await Within(greedy.WaitUntilAvailableAsync(CancellationToken.None));
        Scope current = greedy.GetCurrentScope();

        await Within(TopLevelScope.DestructAsync());
        await Assert.ThrowsAsync<ScopeOperationAbortedException>(
            () => Within(greedy.WaitUntilAvailableAsync(CancellationToken.None)));
        Assert.True(current.IsInvalidated);
        Assert.True(greedy.GetCurrentScope().IsInvalidated);
        Assert.Single(_module.Previous);
    }
}
