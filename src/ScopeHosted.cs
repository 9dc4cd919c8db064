using System.Threading;
using Google.Draroro.Utils;

namespace Google.Draroro.Scoping
{
// A ScopeHost which can itself be hosted by another ScopeHost, and only once.
public abstract class ScopeHosted : ScopeHost, IScopeHosted
{
    /// <summary>
    /// A placeholder guardian used only until the real host is set; it starts in the Pending stage.
    /// </summary>
    private sealed class TempHostScope : Scope
    {
        public TempHostScope(string name, IScopeHost intendedHost)
        : base(name, ScopeLifeStage.Pending, intendedHost)
        {}
    };
    
    // If _host is null, no host has been assigned to this ScopeHosted.
    // If _host is TempHostScope, then a ScopeHosted was created, then a request for a hosted scope was made, and 
    //    we need a placeholder. It will be swapped out if Host() is later called.
    // Otherwise, host is the real host.
    private AtomicReference<IScopeHost> _host = new AtomicReference<IScopeHost>();

    protected ScopeHosted(string name = null) 
    : base(name) {}

    // Provides a scope whose lifetime matches that of the IScopeHost. If this instance was not hosted by the time that
    // HostScope is requested, this will provide a temporary TempHostScope that lasts until the first Host() call.
    protected IScope HostScope
    {
        get
        {
            var host = _host.Value;
            // Once a host or placeholder is set, the guardian always comes from it.
            if (host != null) return host.GetGuardianForHostedScopes();
            
            // We're not hosted yet and HostScope is being requested, so add a temporary placeholder scope.
            _host.CompareAndSet(null, new TempHostScope($"TempHost<{Name}>", this));
            // Re-read so every caller gets the winning placeholder's guardian, not its own
            // discarded one.
            return _host.Value.GetGuardianForHostedScopes();
        }
    }
    
    void IScopeHosted.SetHost(IScopeHost host)
    {
        Require.NotNull(host);
        // A placeholder must never be installed as the real host, or the swap in the loop could
        // repeat.
        Require.False(host is TempHostScope, $"{host.Name} cannot be used as the real host of {Name}");

        while (true) 
        {
            var existing = _host.Value;
            if (existing == null)
            {
                // Host() is being called for the first time.
                if (_host.CompareAndSet(null, host)) return;
                // Another thread set the host first; loop to see whether that was a placeholder or
                // a real host.
                continue;
            }
            
            if (existing is TempHostScope placeholderScope) 
            {
                // HostScope was requested before the first Host() ever occurred.
                // Swap out the placeholder for the real thing and adopt the placeholder.
                if (_host.CompareAndSet(placeholderScope, host))
                {
                    // The placeholder is adopted under the real host, so scopes created before
                    // hosting now end with it.
                    Adopt(placeholderScope);
                    return;
                }
            }
            else
            {
                // A real host can be set only once; any second SetHost fails, even with the same
                // host.
                throw new System.InvalidOperationException($"{Name} is already hosted in {existing.Name}, cannot swap for {host.Name}");
            }
        }
    }

    /// <summary>
    /// Routes through HostScope, so asking for a guardian before hosting creates the placeholder.
    /// </summary>
    private protected override IScope GetGuardianForHostedScopes()
    {
        return HostScope;
    }

    // Provides the invalidation token of HostScope.
    public CancellationToken HostInvalidationToken => HostScope.InvalidationToken;
}
}
