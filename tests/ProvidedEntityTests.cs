/*
 * Checks provided entities, which are values built by a Provider module that other scopes take as
 * guardians and read. One test combines every provider form, one checks that providing from a
 * pending scope does not depend on the caller's synchronization context, and one checks disposal
 * on invalidation.
 */
using Xunit;

namespace Google.Draroro.Scoping.Tests;

public class ProvidedEntityTests : ScopingTest
{
    private sealed class Provider : Module<BssStages.Visible>
    {
        /// <summary>
        /// just gives 1, blocking gives 2 and async gives 3; from forwards just, asyncFrom forwards
        /// async, and derived gives 2 * 10. So One is 20, Two is 1 + 3 = 4 and Three is 1 * 2 * 3 =
        /// 6.
        /// </summary>
        public (BuiltScope<int> One, BuiltScope<int> Two, BuiltScope<int> Three) CombineEveryProvider()
        {
            BuiltScopedEntity<int> just = WhenActive().JustProvide(1);
            BuiltScopedEntity<int> blocking = WhenActive().BlockingProvide(() => 2);
            BuiltScopedEntity<int> async = WhenActive().AsyncProvide(async _ =>
            {
                await Task.Yield();
                return 3;
            });
            BuiltScopedEntity<int> from = WhenActive().BlockingProvideFrom<int>(() => just);
            BuiltScopedEntity<int> asyncFrom = WhenActive().AsyncProvideFrom<int>(_ => Task.FromResult<Scoped<int>>(async));
            BuiltScopedEntity<int> derived = WhenActive(blocking).BlockingProvide(value => value * 10);
            return (WhenActive(derived).BlockingReturn(value => value),
                WhenActive(from, asyncFrom).BlockingReturn((first, second) => first + second),
                WhenActive(just, blocking, async).BlockingReturn((first, second, third) => first * second * third));
        }

        public BuiltScopedEntity<Resource> Provide(Resource resource) => WhenActive().JustProvide(resource);

        public BuiltScopedEntity<int> From(Scoped<int> scoped) => WhenActive().BlockingProvideFrom<int>(() => scoped);
    }

    /// <summary>
    /// A caller's single thread that is blocked: nothing posted to it ever runs.
    /// </summary>
    private sealed class BlockedContext : SynchronizationContext
    {
        /// <summary>
        /// Dropping every posted callback stands for a blocked caller thread, so any continuation
        /// posted to this context would never run.
        /// </summary>
        public override void Post(SendOrPostCallback callback, object? state)
        {
        }
    }

    public sealed class Resource : IDisposable
    {
        public TaskCompletionSource Disposed { get; } = new TaskCompletionSource();

        public void Dispose() => Disposed.SetResult();
    }

    [Fact]
    public async Task ProvidedValuesReachTheScopesTheyGuard()
    {
        StartVisible();
        var (one, two, three) = new Provider().CombineEveryProvider();

        Assert.Equal(20, await Within(one));
        Assert.Equal(4, await Within(two));
        Assert.Equal(6, await Within(three));
    }

    [Fact]
    public async Task AProviderFromAPendingScopeDoesNotNeedTheCallersContext()
    {
        StartVisible();
        var module = new VisibleModule();
        ScopedEntitySource<int> source = module.Source<int>();
        BuiltScopedEntity<int> from;
        SynchronizationContext.SetSynchronizationContext(new BlockedContext());
        try
        {
            // The provider is built while the blocked context is current. It still yields once the
            // source supplies 5, so the doubled result is 10.
            from = new Provider().From(source);
        }
        finally
        {
            // Restored in finally so that the blocked context does not apply to the awaits later
            // in this test.
            SynchronizationContext.SetSynchronizationContext(null);
        }

        source.TryProvide(5);
        Assert.Equal(10, await Within(module.Double(from)));
    }

    [Fact]
    public async Task AProvidedEntityIsDisposedOnInvalidationOnlyWhenAsked()
    {
        StartVisible();
        var provider = new Provider();
        var kept = new Resource();
        var disposed = new Resource();
        BuiltScopedEntity<Resource> keeping = provider.Provide(kept);
        // Only the entity marked with DisposeOnInvalidated disposes its value when invalidated,
        // while the other leaves its resource open.
        BuiltScopedEntity<Resource> disposing = provider.Provide(disposed).DisposeOnInvalidated();
        await Within(disposing.WaitForActivationAsync());
        Assert.False(disposed.Disposed.Task.IsCompleted);

        keeping.Invalidate();
        disposing.Invalidate();
        await Within(disposed.Disposed.Task);
        await Within(keeping.WaitForInvalidationAsync());
        // The keeping entity has fully ended at this point, and its resource is still not
        // disposed.
        Assert.False(kept.Disposed.Task.IsCompleted);

        // Asked after invalidation, disposal follows at once.
        keeping.DisposeOnInvalidated();
        await Within(kept.Disposed.Task);
    }
}
