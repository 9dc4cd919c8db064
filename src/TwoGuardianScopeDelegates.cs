/*
 * Declares internal delegates over two entities: one builds a hosted value, and the others run
 * asynchronous work with it and a scope.
 */
using System.Threading.Tasks;

namespace Google.Draroro.Scoping;

internal delegate TScopeHosted ScopeHostedCreatorLogic<T1, T2, TScopeHosted>(T1 entity1, T2 entity2);

internal delegate Task<TResult> ScopeOperationLogic<T1, T2, TScopeHosted, TResult>(T1 entity1, T2 entity2, TScopeHosted scopeHosted, Scope scope);

/// <summary>
/// Unlike the operation delegate, this one completes without a result value.
/// </summary>
internal delegate Task ScopePreconditionLogic<T1, T2, TScopeHosted>(T1 entity1, T2 entity2, TScopeHosted scopeHosted, Scope scope);
