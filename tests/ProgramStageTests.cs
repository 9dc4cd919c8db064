/*
 * Checks program stages and stage modules: a ProgramStagesController activates stages, and modules
 * of a stage live only while that stage does. Stages form a path, so ActivatePath also activates
 * each ancestor, while Activate needs an active parent. Tearing down the top-level scope ends the
 * stages, and the reason passes from guardian to guardian. Resolving a module through IResolvable
 * waits until its stages are active and is cancelled when the resolving host ends.
 */
using Google.Play.Games.DIUtils;
using Xunit;

namespace Google.Draroro.Scoping.Tests;

public class ProgramStageTests : ScopingTest
{
    /// <summary>
    /// A module of an earlier stage that resolves a Visible module through its own host.
    /// </summary>
    private sealed class RunnableModule : Module<BssStages.Runnable>
    {
        public bool CanResolveVisible(IResolvable<VisibleModule> resolvable) =>
            CanResolve<BssStages.Visible>(resolvable);

        /// <summary>
        /// The resolvable goes in as both arguments; the static form rejects two different
        /// resolvables, as the last test checks.
        /// </summary>
        public ValueTask<VisibleModule> ResolveVisibleAsync(IResolvable<VisibleModule> resolvable) =>
            ResolveAsync<VisibleModule, BssStages.Visible>(resolvable, resolvable);
    }

    [Fact]
    public async Task StagesActivateAlongTheirPathAndEndWithTheProgram()
    {
        var stages = new ProgramStagesController();
        Assert.True(stages.IsTopLevelScopeActive);

        // ActivatePath activates Visible together with ancestors such as Runnable. Activate then
        // adds EmulatorCompatible, while DevEmulator stays pending.
        stages.ActivatePath<BssStages.Visible>();
        stages.Activate<BssStages.EmulatorCompatible>();
        var runnable = BssStages.Runnable.Instance;
        var compatible = BssStages.EmulatorCompatible.Instance;
        Assert.True(runnable.IsActive);
        Assert.True(BssStages.Visible.Instance.IsActive);
        Assert.True(compatible.IsActive);
        Assert.True(BssStages.DevEmulator.Instance.IsPending);

        var reason = new TestReason();
        await Within(TopLevelScope.DestructAsync(reason));
        Assert.False(stages.IsTopLevelScopeActive);
        Assert.True(compatible.IsInvalidated);
        Assert.Same(BssStages.Visible.Instance, compatible.InvalidationGuardian);
        Assert.Same(reason, compatible.FindInvalidationReason());
    }

    [Fact]
    public async Task TheControllerKeepsItsRules()
    {
        var stages = new ProgramStagesController();
        // A second controller throws while the first one exists.
        Assert.Throws<InvalidOperationException>(() => new ProgramStagesController());

        // A stage whose parent is not active is not activated by Activate, only by ActivatePath.
        Assert.Throws<InvalidOperationException>(() => stages.Activate<BssStages.Visible>());
        Assert.True(BssStages.Visible.Instance.IsPending);

        // Once the program has ended, activation does nothing and stages read as ended.
        await Within(TopLevelScope.DestructAsync());
        // After teardown ActivatePath neither throws nor activates anything, and both Visible and
        // GooglePlayGames read as invalidated.
        stages.ActivatePath<BssStages.Visible>();
        Assert.True(BssStages.Visible.Instance.IsInvalidated);
        Assert.True(BssStages.GooglePlayGames.Instance.IsInvalidated);
    }

    [Fact]
    public async Task StageModulesLiveWhileTheirStagesDo()
    {
        StartVisible();
        var module = new VisibleModule();
        // Stage modules can be built only while their stages have not ended; after teardown both
        // constructors throw ScopeInvalidatedException.
        _ = new TwoStageModule();
        var hosted = module.Endless();
        await Within(hosted.WaitForActivationAsync());
        Assert.False(module.ShutdownToken.IsCancellationRequested);

        await Within(TopLevelScope.DestructAsync());
        // Teardown cancels the module's ShutdownToken and ends the scope it hosts, with Visible
        // named as that scope's guardian.
        Assert.True(module.ShutdownToken.IsCancellationRequested);
        await Within(hosted.WaitForInvalidationAsync());
        Assert.Same(BssStages.Visible.Instance, hosted.InvalidationGuardian);

        // After shutdown a stage module cannot be created.
        Assert.Throws<ScopeInvalidatedException>(() => new VisibleModule());
        Assert.Throws<ScopeInvalidatedException>(() => new TwoStageModule());
    }

    [Fact]
    public async Task ModulesResolveOnlyWhereTheirStagesAllow()
    {
        var stages = new ProgramStagesController();
        var visible = new Resolvable<VisibleModule>(() => new VisibleModule());
        var both = new Resolvable<TwoStageModule>(() => new TwoStageModule());

        // Before the stages start, the synchronous checks say no and the asynchronous forms wait
        // rather than fail. The waits complete once ActivatePath activates Visible and the
        // Runnable stage it passes through.
        Assert.False(Modules.CanResolve<BssStages.Visible>(visible));
        Assert.False(Modules.TryResolve<VisibleModule, BssStages.Visible>(visible, visible, out _));
        var one = Within(Modules.ResolveAsync<VisibleModule, BssStages.Visible>(
            visible, visible, CancellationToken.None));
        var two = Within(Modules.ResolveAsync<TwoStageModule, BssStages.Runnable, BssStages.Visible>(
            both, both, CancellationToken.None));
        Assert.False(one.IsCompleted);
        Assert.False(two.IsCompleted);

        stages.ActivatePath<BssStages.Visible>();
        Assert.NotNull(await one);
        Assert.NotNull(await two);
        Assert.True(Modules.CanResolve<BssStages.Runnable, BssStages.Visible>(both));
        Assert.True(Modules.TryResolve<VisibleModule, BssStages.Visible>(visible, visible, out var resolved));
        Assert.NotNull(resolved);

        // A RunnableModule host resolves the Visible module through itself once Visible is active.
        var host = new RunnableModule();
        Assert.True(host.CanResolveVisible(visible));
        Assert.NotNull(await Within(host.ResolveVisibleAsync(visible)));
    }

    [Fact]
    public async Task ResolutionRejectsTwoResolvablesAndEndsWithTheResolvingHost()
    {
        var stages = new ProgramStagesController();
        var visible = new Resolvable<VisibleModule>(() => new VisibleModule());
        var other = new Resolvable<VisibleModule>(() => new VisibleModule());
        Assert.Throws<ArgumentException>(() => Modules.TryResolve<VisibleModule, BssStages.Visible>(visible, other, out _));

        stages.ActivatePath<BssStages.Runnable>();
        var host = new RunnableModule();
        // With only Runnable active, resolving Visible waits and CanResolve is false. Ending the
        // program then cancels the pending resolution with an OperationCanceledException.
        var resolving = Within(host.ResolveVisibleAsync(visible));
        Assert.False(host.CanResolveVisible(visible));

        await Within(TopLevelScope.DestructAsync());
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => resolving);
    }
}
