using Xunit;

// The library keeps program-wide state (the stage singletons, the diagnostics tables).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Google.Draroro.Scoping.Tests;

/// <summary>
/// Starts each test from a fresh top level scope and empty diagnostics, and bounds every wait.
/// </summary>
public abstract class ScopingTest
{
    private static readonly TimeSpan Limit = TimeSpan.FromSeconds(20);

    protected ScopingTest()
    {
        Assert.True(TopLevelScope.DestructAsync(allowReviveForTests: true).Wait(Limit));
        ScopingDiagnostics.IsEnabled = false;
        ScopingDiagnostics.ClearForTesting();
    }

    protected static ProgramStagesController StartVisible()
    {
        var stages = new ProgramStagesController();
        stages.ActivatePath<BssStages.Visible>();
        return stages;
    }

    protected static Task Within(Task task) => task.WaitAsync(Limit);

    protected static Task<T> Within<T>(Task<T> task) => task.WaitAsync(Limit);

    protected static Task<T> Within<T>(ValueTask<T> task) => task.AsTask().WaitAsync(Limit);

    protected static Task Within(BuiltScope scope) => Within(AwaitAsync(scope));

    protected static Task<T> Within<T>(BuiltScope<T> scope) => Within(AwaitAsync(scope));

    private static async Task AwaitAsync(BuiltScope scope) => await scope;

    private static async Task<T> AwaitAsync<T>(BuiltScope<T> scope) => await scope;

    /// <summary>
    /// A reason a test gives, to find it again.
    /// </summary>
    protected sealed class TestReason : IScopeInvalidationReason
    {
    }
}

/// <summary>
/// A caller's module of the Visible stage, doing what tests need of its scope builders.
/// </summary>
public sealed class VisibleModule : Module<BssStages.Visible>
{
    public CancellationToken ShutdownToken => ModuleShutdownToken;

    public BuiltScope<int> Endless(string name = "endless") =>
        WhenActive().AsyncReturn(async cancellationToken =>
        {
            await Task.Delay(Timeout.InfiniteTimeSpan, cancellationToken);
            return 0;
        }, name);

    public BuiltScope<T> Return<T>(ScopedFunction<T> function) => WhenActive().BlockingReturn(function);

    public BuiltScope<T> ReturnAsync<T>(ScopedAsyncFunction<T> function) => WhenActive().AsyncReturn(function);

    public BuiltScope Call(ScopedAction action) => WhenActive().BlockingCall(action);

    public BuiltScope CallAsync(ScopedAsyncAction action) => WhenActive().AsyncCall(action);

    public BuiltScope CallAfter(ScopePrecondition precondition, ScopedAction action) =>
        WhenActive().After(precondition).BlockingCall(action);

    public BuiltScopedEntity<T> Provide<T>(T entity) => WhenActive().JustProvide(entity);

    public BuiltScope<int> Double(Scoped<int> guardian) => WhenActive(guardian).BlockingReturn(value => value * 2);

    public ScopedEntitySource<T> Source<T>() => CreateScopedEntitySource<T>();

    public IAdopted<TScope> Take<TScope>(TScope child, params IScope[] guardians)
        where TScope : class, IScope => Adopt(child, guardians);
}

/// <summary>
/// A caller's module of two stages.
/// </summary>
public sealed class TwoStageModule : Module<BssStages.Runnable, BssStages.Visible>
{
}

/// <summary>
/// Hands in a module as a caller's container would.
/// </summary>
public sealed class Resolvable<T>(Func<T> create) : Google.Play.Games.DIUtils.IResolvable<T>
{
    public T Resolve() => create();
}
