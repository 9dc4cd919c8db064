/*
 * Holds what a built scope runs with: up to three guarded entities, an optional creator for a
 * hosted object, an optional precondition and the required operation. The owning scope calls
 * OnActivatingAsync first, which resolves the entities and creates and hosts the hosted object,
 * and then OperateAsync, which passes those same cached values to the operation. If OperateAsync
 * ran before OnActivatingAsync, the operation would receive default values.
 */
using Google.Draroro.Utils;
using System.Threading.Tasks;

namespace Google.Draroro.Scoping;

internal class BuiltScopeLogic<TResult, T1, T2, T3, TScopeHosted>
    : IBuiltScopeLogic<TResult>
    where TScopeHosted
    : class, IScopeHosted
{
    private readonly Scoped<T1>? _guardian1;
    private readonly Scoped<T2>? _guardian2;
    private readonly Scoped<T3>? _guardian3;
    private readonly ScopeHostedCreatorLogic<T1, T2, T3, TScopeHosted>? _scopeHostedCreator;
    private readonly ScopePreconditionLogic<T1, T2, T3, TScopeHosted>? _precondition;
    private readonly ScopeOperationLogic<T1, T2, T3, TScopeHosted, TResult> _operation;

    /// <summary>
    /// Filled in by OnActivatingAsync, and left as default for any guardian that is null.
    /// </summary>
    private T1? _entity1;
    private T2? _entity2;
    private T3? _entity3;
    private TScopeHosted? _scopeHosted;

    public BuiltScopeLogic(Scoped<T1>? guardian1, Scoped<T2>? guardian2, Scoped<T3>? guardian3, ScopeHostedCreatorLogic<T1, T2, T3, TScopeHosted>? scopeHostedCreator, ScopePreconditionLogic<T1, T2, T3, TScopeHosted>? precondition, ScopeOperationLogic<T1, T2, T3, TScopeHosted, TResult> operation)
    {
        _guardian1 = guardian1;
        _guardian2 = guardian2;
        _guardian3 = guardian3;
        _scopeHostedCreator = scopeHostedCreator;
        _precondition = precondition;
        _operation = Check.NotNull(operation);
    }

    public Task OnActivatingAsync(Scope scope)
    {
        if (_guardian1 != null)
        {
            _entity1 = scope.GetInScopeEntity(_guardian1);
        }

        if (_guardian2 != null)
        {
            _entity2 = scope.GetInScopeEntity(_guardian2);
        }

        if (_guardian3 != null)
        {
            _entity3 = scope.GetInScopeEntity(_guardian3);
        }

        if (_scopeHostedCreator != null)
        {
            // The creator receives the entities resolved just above, so it has to run after them,
            // and any absent entity arrives as default.
            _scopeHosted = _scopeHostedCreator(_entity1, _entity2, _entity3);

            Require.NotNull(_scopeHosted, $"ScopeHosted created for {scope.Name} must not be null");

            scope.Host(_scopeHosted);
        }

        // Without a precondition, activation finishes at once with an already completed Task.
        return _precondition?.Invoke(_entity1, _entity2, _entity3, _scopeHosted, scope) ?? Task.CompletedTask;
    }

    public Task<TResult> OperateAsync(Scope scope)
    {
        return _operation(_entity1, _entity2, _entity3, _scopeHosted, scope);
    }
}
