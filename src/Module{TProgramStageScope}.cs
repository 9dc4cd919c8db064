/*
 * Base classes for modules bound to one or two program stages. Construction checks that each stage
 * scope is active, failing in different ways when the stage has already ended or has not yet been
 * reached, and then registers the module for diagnostics. Hosted scopes use the first stage scope
 * as their guardian, and ModuleShutdownToken is that stage's invalidation token.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using Google.Draroro.Utils;

namespace Google.Draroro.Scoping;

public abstract class Module<TProgramStageScope, TProgramStageScope2>
    : Module<TProgramStageScope>
    , IModule<TProgramStageScope, TProgramStageScope2>
    , IScopeHost
    where TProgramStageScope
    : ProgramStageScope<TProgramStageScope>, new()
    where TProgramStageScope2
    : ProgramStageScope<TProgramStageScope2>, new()
{
    protected Module(string? name = null)
        : base(name)
    {
        // The base constructor has already checked the first stage, so this adds the same check
        // for the second stage.
        CheckActive(ProgramStageScope<TProgramStageScope2>.Instance);

        ScopingDiagnostics.Register<TProgramStageScope, TProgramStageScope2>(this);
    }

    TProgramStageScope IModule<TProgramStageScope, TProgramStageScope2>.Association => ProgramStageScope<TProgramStageScope>.Instance;

    TProgramStageScope2 IModule<TProgramStageScope, TProgramStageScope2>.Association2 => ProgramStageScope<TProgramStageScope2>.Instance;
}

public abstract class Module<TProgramStageScope>
    : ScopeHost
    , IModule<TProgramStageScope>
    , IScopeHost
    where TProgramStageScope
    : ProgramStageScope<TProgramStageScope>, new()
{
    private readonly ProgramStageScope _programStageScope;

    protected Module(string? name = null)
        : base(name)
    {
        // Kept so that GetGuardianForHostedScopes and ModuleShutdownToken use the same stage
        // instance that is checked here.
        _programStageScope = ProgramStageScope<TProgramStageScope>.Instance;
        CheckActive(_programStageScope);

        ScopingDiagnostics.Register<TProgramStageScope>(this);
    }

    private protected void CheckActive(ProgramStageScope programStageScope)
    {
        if (programStageScope.IsActive)
        {
            return;
        }

        // A stage that has ended throws a scope-invalidated exception, while a stage not yet
        // reached goes to Fatality.Finish instead.
        if (programStageScope.IsInvalidated)
        {
            throw programStageScope.CreateScopeInvalidatedException($"{Name} cannot be created after shutdown: ");
        }

        Fatality.Finish($"{Name} cannot be created before program reaches stage {programStageScope.Name}");
    }

    TProgramStageScope IModule<TProgramStageScope>.Association => ProgramStageScope<TProgramStageScope>.Instance;

    private protected override IScope GetGuardianForHostedScopes()
    {
        return _programStageScope;
    }

    protected CancellationToken ModuleShutdownToken => _programStageScope.InvalidationToken;
}
