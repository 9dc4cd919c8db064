/*
 * Abstract base for scopes that run an operation and can be awaited directly, since GetAwaiter and
 * ConfigureAwait both await the Task that a subclass supplies through InternalGetTask. It also
 * serves as its own IAdopted handle, so holders can invalidate it without a separate wrapper.
 */
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Google.Draroro.Scoping;

public abstract class BuiltScope
    : Scope
    , IAdopted<BuiltScope>
{
    private protected abstract Task InternalGetTask();

    private protected BuiltScope(string name, ScopeLifeStage initialLifeStage)
        : base(name, initialLifeStage, null)
    {
    }

    /// <summary>
    /// Hides the inherited Invalidate with a public one that simply forwards to it.
    /// </summary>
    public new void Invalidate(IScopeInvalidationReason? reason = null)
    {
        base.Invalidate(reason);
    }

    public new void Invalidate<TReason>()
        where TReason
        : SingletonReason<TReason>, new()
    {
        base.Invalidate<TReason>();
    }

    BuiltScope IAdopted<BuiltScope>.Scope => this;

    public TaskAwaiter GetAwaiter()
    {
        return InternalGetTask().GetAwaiter();
    }

    public ConfiguredTaskAwaitable ConfigureAwait(bool continueOnCapturedContext)
    {
        return InternalGetTask().ConfigureAwait(continueOnCapturedContext);
    }
}
