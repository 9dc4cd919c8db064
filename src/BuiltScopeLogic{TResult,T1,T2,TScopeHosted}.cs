/*
 * Runs one built scope in two steps that share state through fields. OnActivatingAsync reads each
 * guardian's in-scope entity, creates the hosted object from those entities and starts the
 * precondition; OperateAsync then feeds the same captured values to the operation. OperateAsync
 * must therefore come after activation, or it sees default entities and a null hosted object.
 */
using System.Threading.Tasks;
using Google.Draroro.Utils;

namespace Google.Draroro.Scoping
{
    internal class BuiltScopeLogic<TResult, T1, T2, TScopeHosted> : IBuiltScopeLogic<TResult>
        where TScopeHosted : ScopeHosted
    {
        private readonly Scoped<T1> _guardian1;
        private readonly Scoped<T2> _guardian2;
        private readonly ScopeHostedCreatorLogic<T1, T2, TScopeHosted> _scopeHostedCreator;
        private readonly ScopePreconditionLogic<T1, T2, TScopeHosted> _precondition;
        private readonly ScopeOperationLogic<T1, T2, TScopeHosted, TResult> _operation;
        
        private T1 _entity1;
        private T2 _entity2;
        private TScopeHosted _scopeHosted;

        public BuiltScopeLogic(
            Scoped<T1> guardian1,
            Scoped<T2> guardian2,
            ScopeHostedCreatorLogic<T1, T2, TScopeHosted> scopeHostedCreator,
            ScopePreconditionLogic<T1, T2, TScopeHosted> precondition,
            ScopeOperationLogic<T1, T2, TScopeHosted, TResult> operation)
        {
            _guardian1 = guardian1;
            _guardian2 = guardian2;
            _scopeHostedCreator = scopeHostedCreator;
            _precondition = precondition;
            // Only the operation goes through Check.NotNull; guardians, creator and precondition
            // may be null and are skipped during activation.
            _operation = Check.NotNull(operation, null);    
        }
        
        public Task OnActivatingAsync(Scope scope)
        {
            // A null guardian leaves its entity at default, so the creator and precondition get
            // default for that slot.
            if (_guardian1 != null)
            {
                _entity1 = scope.GetInScopeEntity(_guardian1);
            }

            if (_guardian2 != null)
            {
                _entity2 = scope.GetInScopeEntity(_guardian2);
            }
      
            if (_scopeHostedCreator != null)
            {
                _scopeHosted = _scopeHostedCreator(_entity1, _entity2);
                Require.NotNull(_scopeHosted, $"ScopeHosted created for {scope.Name} must not be null");
                _scopeHosted.HostScope = scope;
            }

            // With no precondition this returns an already completed task, so activation finishes
            // at once.
            return _precondition?.Invoke(_entity1, _entity2, _scopeHosted, scope) ?? Task.CompletedTask;
        }

        public Task<TResult> OperateAsync(Scope scope)
        {
            return _operation(_entity1, _entity2, _scopeHosted, scope);
        }
    }
}
