/*
 * Checks objects hosted by a scope or by a module. A Service exposes its host's invalidation token
 * and can build its own scopes. Hosting ties the token and any earlier scopes to whatever hosts
 * the service, and a service accepts only one host.
 */
using Xunit;

namespace Google.Draroro.Scoping.Tests;

public class HostedObjectTests : ScopingTest
{
    private sealed class Service(int value = 0) : ScopeHosted
    {
        public int Value => value;

        public CancellationToken Token => HostInvalidationToken;

        /// <summary>
        /// May be called before or after hosting; the resulting scope waits until the service has a
        /// host, as the second test shows.
        /// </summary>
        public BuiltScope<int> Work() => WhenActive().BlockingReturn(() => value);
    }

    private sealed class Owner : Module<BssStages.Visible>
    {
        /// <summary>
        /// create runs when the scope activates, and the hosted service's Value becomes the scope's
        /// result.
        /// </summary>
        public BuiltScope<int> Use(Func<Service> create) =>
            WhenActive().Hosting(create).BlockingReturn(service => service.Value);

        public BuiltScopedEntity<Service> Provide(Func<Service> create) =>
            WhenActive().Hosting(create).BlockingProvide(service => service);

        public BuiltScope<T> Read<T>(Scoped<T> guardian) => WhenActive(guardian).BlockingReturn(value => value);

        public Service Own(Service service) => Host(service);
    }

    private readonly Owner _owner;

    public HostedObjectTests()
    {
        StartVisible();
        _owner = new Owner();
    }

    [Fact]
    public async Task AScopeOrAHostOwnsTheObjectItHosts()
    {
        Assert.Equal(5, await Within(_owner.Use(() => new Service(5))));

        Service? created = null;
        BuiltScopedEntity<Service> provided = _owner.Provide(() => created = new Service());
        Assert.Same(created, await Within(_owner.Read(provided)));
        Assert.False(created!.Token.IsCancellationRequested);
        // Invalidating the providing entity cancels the hosted service's token at once, with no
        // await in between.
        provided.Invalidate();
        Assert.True(created.Token.IsCancellationRequested);

        // Hosted by the module itself, the object and its own scopes last as long as the stage.
        Service owned = _owner.Own(new Service(3));
        Assert.Equal(3, await Within(owned.Work()));
        Assert.False(owned.Token.IsCancellationRequested);
        // A service hosted by the module keeps its token uncancelled until the program's top-level
        // scope is torn down.
        await Within(TopLevelScope.DestructAsync());
        Assert.True(owned.Token.IsCancellationRequested);
    }

    [Fact]
    public async Task AHostedObjectHasOneHostAndItsEarlierScopesWaitForIt()
    {
        var service = new Service(4);
        BuiltScope<int> early = service.Work();
        Assert.True(early.IsPending);

        _owner.Own(service);
        Assert.Equal(4, await Within(early));
        // A second Own on an already hosted service throws, and a factory that returns null faults
        // the scope with ArgumentNullException.
        Assert.Throws<InvalidOperationException>(() => _owner.Own(service));

        await Assert.ThrowsAsync<ArgumentNullException>(() => Within(_owner.Use(() => null!)));
    }
}
