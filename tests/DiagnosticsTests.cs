/*
 * Checks the diagnostics registry and how invalidation reasons name themselves. The first test
 * turns diagnostics on, reads a live scope's record, and sees that same record updated once the
 * scope ends. The second awaits operations and checks how their reasons render as strings and that
 * singleton reasons refuse a second instance.
 */
using Xunit;

namespace Google.Draroro.Scoping.Tests;

public class DiagnosticsTests : ScopingTest
{
    private sealed class Shutdown : SingletonReason<Shutdown>
    {
    }

    /// <summary>
    /// NotShutdown passes Shutdown rather than itself as the type argument, and the second test
    /// expects constructing it to throw ArgumentException.
    /// </summary>
    private sealed class NotShutdown : SingletonReason<Shutdown>
    {
    }

    [Fact]
    public async Task DiagnosticsListCurrentScopesAndModulesWhileEnabled()
    {
        // Diagnostics are turned on before the stage, module and scope exist, so all of them
        // appear in the listings read below.
        ScopingDiagnostics.IsEnabled = true;
        StartVisible();
        var module = new VisibleModule();
        BuiltScope<int> endless = module.Endless("diagnosed");
        await Within(endless.WaitForActivationAsync());

        ScopeDiagnosticInfo info = Assert.Single(ScopingDiagnostics.GetCurrentScopes(), scope => scope.Name == "diagnosed");
        Assert.Equal(ScopeLifeStage.Active, info.LifeStage);
        Assert.Equal(module.Name, info.HostName);
        Assert.NotNull(info.ActivationDuration);
        Assert.Equal(BssStages.Visible.Instance.Name, Assert.Single(info.Guardians).Name);
        ModuleDiagnosticInfo moduleInfo = Assert.Single(ScopingDiagnostics.GetCurrentModules());
        Assert.Equal(module.Name, moduleInfo.Name);
        Assert.Same(BssStages.Visible.Instance, moduleInfo.Association);
        Assert.Null(moduleInfo.Association2);

        // info is the record captured earlier. After invalidation it carries the reason's type
        // name and a duration, while the scope drops out of the current list.
        endless.Invalidate(Shutdown.Instance);
        await Within(endless.WaitForInvalidationAsync());
        Assert.Equal("DiagnosticsTests.Shutdown", info.InvalidationReason);
        Assert.NotNull(info.InvalidationDuration);
        Assert.DoesNotContain(ScopingDiagnostics.GetCurrentScopes(), scope => scope.Name == "diagnosed");

        // Clearing empties the module list. The "unseen" scope is built while diagnostics are
        // still on, yet no scopes are listed once IsEnabled turns false.
        ScopingDiagnostics.ClearForTesting();
        Assert.Empty(ScopingDiagnostics.GetCurrentModules());
        _ = new VisibleModule().Endless("unseen");
        ScopingDiagnostics.IsEnabled = false;
        Assert.Empty(ScopingDiagnostics.GetCurrentScopes());
    }

    [Fact]
    public async Task ReasonsNameThemselvesAndSingletonsStaySingle()
    {
        StartVisible();
        var module = new VisibleModule();
        BuiltScope<int> completed = module.Return(() => 1);
        await Within(completed);
        Assert.Equal("ScopeOperationCompleted", completed.InvalidationReason?.ToString());

        BuiltScope<int> faulted = module.Return<int>(() => throw new InvalidOperationException("boom"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => Within(faulted));
        // A faulted operation's reason renders as "fault: " followed by the exception's type and
        // message.
        Assert.Equal("fault: System.InvalidOperationException: boom", faulted.InvalidationReason?.ToString());

        // ScopeOperationCompleted is reached only through its shared Instance, so constructing
        // another throws, as does a reason whose type argument is not its own type.
        Assert.Throws<ArgumentException>(() => new ScopeOperationCompleted());
        Assert.Throws<ArgumentException>(() => new NotShutdown());
    }
}
