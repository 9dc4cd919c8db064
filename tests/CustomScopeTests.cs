/*
 * Checks scopes that callers write themselves. A Session subclass records its lifecycle hooks, a
 * Failing scope throws while activating, and a Bookkeeping module starts either as top level or
 * after other modules. Each test builds on the Visible stage started in the constructor and on a
 * VisibleModule that adopts scopes through Take and supplies values through Provide, Source and
 * Double. The tests await scope state through Within and then assert the timing, guardian and
 * reason recorded when a scope ends. Together they show the order in which activation, adoption
 * and invalidation must happen.
 */
using Xunit;

namespace Google.Draroro.Scoping.Tests;

public class CustomScopeTests : ScopingTest
{
    /// <summary>
    /// A caller's scope that takes a port from a guardian while activating.
    /// </summary>
    private sealed class Session(Scoped<int> port) : Scope("session")
    {
        public List<string> Events { get; } = [];

        public int Port { get; private set; }

        public void End() => Invalidate();

        /// <summary>
        /// Activating awaits the port guardian first, so Port is set and "activating" is recorded
        /// only after that guardian yields its value. A guardian that has already ended makes the
        /// scope end with Precondition timing instead, as the late case in the second test expects.
        /// </summary>
        protected override async Task OnActivatingAsync()
        {
            Port = await AddGuardiansAsync(port);
            Events.Add("activating");
        }

        protected override Task OnActiveAsync()
        {
            Events.Add("active");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Awaiting the given task before recording places "invalidated" after whatever that task
        /// waits for. Both sessions in the first test end with the same three entries in this
        /// order.
        /// </summary>
        protected override async Task OnInvalidatedAsync(Task dependentInvalidationTask)
        {
            await dependentInvalidationTask;
            Events.Add("invalidated");
        }
    }

    private sealed class Failing(Exception fault) : Scope
    {
        protected override Task OnActivatingAsync() => throw fault;
    }

    /// <summary>
    /// A bookkeeping module.
    /// </summary>
    private sealed class Bookkeeping(string name) : Module(name)
    {
        /// <summary>
        /// With no dependencies the module activates as top level; otherwise it waits on the given
        /// modules. The list may hold null entries, as the last test passes one.
        /// </summary>
        public void Start(params IIsModule?[] dependencies)
        {
            if (dependencies.Length == 0)
            {
                ActivateAsTopLevel();
            }
            else
            {
                ActivateAfter(dependencies);
            }
        }
    }

    /// <summary>
    /// Created after StartVisible in the constructor; xUnit constructs the class anew for each
    /// test, so every test gets its own module.
    /// </summary>
    private readonly VisibleModule _module;

    public CustomScopeTests()
    {
        StartVisible();
        _module = new VisibleModule();
    }

    [Fact]
    public async Task AnAdoptedScopeActivatesAndItsEndReachesItsDependents()
    {
        // The provided 80 becomes the session's Port once the session activates, and the second
        // session shares the same guardian.
        BuiltScopedEntity<int> port = _module.Provide(80);
        var session = new Session(port);
        IAdopted<Session> adopted = _module.Take(session);
        await Within(session.WaitForActivationAsync());
        Assert.Equal(80, session.Port);

        var dependent = new Session(port);
        // Passing session as the second argument makes the dependent wait on it, so invalidating
        // the first session reaches the dependent too.
        _module.Take(dependent, session);
        await Within(dependent.WaitForActivationAsync());

        var reason = new TestReason();
        // Only the adopted session gets the reason directly. The dependent records no reason of
        // its own, names session as its guardian, and finds the reason by following that guardian.
        adopted.Invalidate(reason);
        await Within(session.WaitForInvalidationAsync());
        Assert.Equal(["activating", "active", "invalidated"], session.Events);
        Assert.Equal(["activating", "active", "invalidated"], dependent.Events);
        Assert.Same(reason, session.InvalidationReason);
        Assert.Same(session, dependent.InvalidationGuardian);
        Assert.Null(dependent.InvalidationReason);
        Assert.Same(reason, dependent.FindInvalidationReason());
        Assert.Equal(ScopeInvalidatedAt.Active, dependent.InvalidationTiming);
        Assert.True(dependent.WasActive);
    }

    [Fact]
    public async Task AScopeThatCannotActivateEndsAndSaysWhy()
    {
        // Awaited, then ended before it was ever adopted.
        var unadopted = new Session(_module.Provide(0));
        // The wait starts before End so that it observes the invalidation of a scope that was
        // never adopted, and it then faults with ScopeInvalidatedException.
        Task activation = Within(unadopted.WaitForActivationAsync());
        unadopted.End();
        await Assert.ThrowsAsync<ScopeInvalidatedException>(() => activation);
        Assert.Equal(ScopeInvalidatedAt.BeforeAdoption, unadopted.InvalidationTiming);

        var ended = _module.Provide(1);
        // ended is invalidated before anything uses it, so both the orphan adopted under it and
        // the late session that takes it as port fail.
        ended.Invalidate();

        // Adopted under an ended guardian.
        var orphan = new Session(_module.Provide(2));
        _module.Take(orphan, ended);
        var error = await Assert.ThrowsAsync<ScopeInvalidatedException>(() => Within(orphan.WaitForActivationAsync()));
        Assert.Same(orphan, error.Scope);
        Assert.Same(ended, orphan.InvalidationGuardian);
        Assert.Equal(ScopeInvalidatedAt.BeforeAdoption, orphan.InvalidationTiming);

        // Given an ended guardian while activating.
        var late = new Session(ended);
        // Here the ended scope is the session's own port guardian, so the session fails during
        // activation with Precondition timing. The orphan, by contrast, failed at adoption because
        // its adopting guardian had already ended.
        _module.Take(late);
        await Assert.ThrowsAsync<ScopeInvalidatedException>(() => Within(late.WaitForActivationAsync()));
        Assert.Same(ended, late.InvalidationGuardian);
        Assert.Equal(ScopeInvalidatedAt.Precondition, late.InvalidationTiming);
        Assert.False(late.WasActive);

        // Faulting while activating.
        var fault = new InvalidOperationException("no");
        var failing = new Failing(fault);
        _module.Take(failing);
        error = await Assert.ThrowsAsync<ScopeInvalidatedException>(() => Within(failing.WaitForActivationAsync()));
        // The activation error wraps the thrown fault, and the reason found on the scope is a
        // ScopeFaulted holding the same exception; adopting failing a second time afterwards
        // throws.
        Assert.Same(fault, error.InnerException);
        Assert.Same(fault, Assert.IsType<ScopeFaulted>(failing.FindInvalidationReason()).Exception);

        // Adopted twice.
        Assert.Throws<InvalidOperationException>(() => _module.Take(failing));
    }

    [Fact]
    public async Task AnEntitySourceHandsInAValueFromOutside()
    {
        ScopedEntitySource<int> source = _module.Source<int>();
        BuiltScope<int> doubled = _module.Double(source);
        // doubled stays pending until the source supplies a value. The first TryProvide succeeds
        // and the second returns false, so 21 doubles to 42 and 5 is ignored.
        Assert.True(doubled.IsPending);

        Assert.True(source.TryProvide(21));
        Assert.False(source.TryProvide(5));
        Assert.Equal(42, await Within(doubled));

        ScopedEntitySource<int> unused = _module.Source<int>();
        BuiltScope<int> waiting = _module.Double(unused);
        var reason = new TestReason();
        // Invalidating a source that never supplied a value ends the scope waiting on it, which
        // names the source as its guardian and finds the reason through it.
        unused.Invalidate(reason);
        await Assert.ThrowsAsync<ScopeInvalidatedException>(() => Within(waiting));
        Assert.Same(unused, waiting.InvalidationGuardian);
        Assert.Same(reason, waiting.FindInvalidationReason());
    }

    [Fact]
    public async Task BookkeepingModulesEndWithTheModulesTheyFollow()
    {
        var first = new Bookkeeping("first");
        var second = new Bookkeeping("second");
        // second follows first plus a null entry; first has not started, so second stays pending
        // until first.Start() activates it.
        second.Start(first, null);
        Assert.True(second.IsPending);

        first.Start();
        await Within(second.WaitForActivationAsync());
        Assert.True(first.IsActive);

        ((IDisposable)first).Dispose();
        // Disposing first ended it, and second then ends with first named as its guardian.
        await Within(second.WaitForInvalidationAsync());
        Assert.True(first.IsInvalidated);
        Assert.Same(first, second.InvalidationGuardian);
    }
}
