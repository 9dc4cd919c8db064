/*
 * Delegate signatures for scope work: public precondition, action, provider and function families,
 * each taking zero to three entities, where every async form takes a CancellationToken as its last
 * parameter. Internal logic delegates take nullable entities together with the hosted object and
 * the Scope itself, so one shape covers all entity counts.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Google.Draroro.Scoping
{
    /// <summary>
    /// Creates a hosted scope from up to three entities.
    /// </summary>
    internal delegate TScopeHosted ScopeHostedCreatorLogic<T1, T2, T3, TScopeHosted>(
        T1? entity1, T2? entity2, T3? entity3
    );

    /// <summary>
    /// Builds the next scope from the one before it; previousScope is nullable, so builders must
    /// handle having no earlier scope.
    /// </summary>
    public delegate TScope RepeatScopeBuilder<out TScope>(IScope? previousScope);

    /// <summary>
    /// A precondition signals only through its returned Task; the token lets the check be abandoned
    /// while it is pending.
    /// </summary>
    public delegate Task ScopePrecondition(CancellationToken cancellationToken);
    public delegate Task ScopePrecondition<T1>(T1 entity1, CancellationToken cancellationToken);
    public delegate Task ScopePrecondition<T1, T2>(T1 entity1, T2 entity2, CancellationToken cancellationToken);
    public delegate Task ScopePrecondition<T1, T2, T3>(T1 entity1, T2 entity2, T3 entity3, CancellationToken cancellationToken);

    /// <summary>
    /// Async actions return a plain Task, whereas the synchronous ScopedAction forms below return
    /// void and take no token.
    /// </summary>
    public delegate Task ScopedAsyncAction(CancellationToken cancellationToken);
    public delegate Task ScopedAsyncAction<T1>(T1 entity1, CancellationToken cancellationToken);
    public delegate Task ScopedAsyncAction<T1, T2>(T1 entity1, T2 entity2, CancellationToken cancellationToken);
    public delegate Task ScopedAsyncAction<T1, T2, T3>(T1 entity1, T2 entity2, T3 entity3, CancellationToken cancellationToken);
    public delegate void ScopedAction();
    public delegate void ScopedAction<T1>(T1 entity1);
    public delegate void ScopedAction<T1, T2>(T1 entity1, T2 entity2);
    public delegate void ScopedAction<T1, T2, T3>(T1 entity1, T2 entity2, T3 entity3);

    /// <summary>
    /// Providers and functions share identical signatures family by family; only the name separates
    /// them.
    /// </summary>
    public delegate Task<T> ScopedAsyncProvider<T>(CancellationToken cancellationToken);
    public delegate Task<T> ScopedAsyncProvider<T1, T>(T1 entity1, CancellationToken cancellationToken);
    public delegate Task<T> ScopedAsyncProvider<T1, T2, T>(T1 entity1, T2 entity2, CancellationToken cancellationToken);
    public delegate Task<T> ScopedAsyncProvider<T1, T2, T3, T>(T1 entity1, T2 entity2, T3 entity3, CancellationToken cancellationToken);
    public delegate T ScopedProvider<T>();
    public delegate T ScopedProvider<T1, T>(T1 entity1);
    public delegate T ScopedProvider<T1, T2, T>(T1 entity1, T2 entity2);
    public delegate T ScopedProvider<T1, T2, T3, T>(T1 entity1, T2 entity2, T3 entity3);

    public delegate Task<TResult> ScopedAsyncFunction<TResult>(CancellationToken cancellationToken);
    public delegate Task<TResult> ScopedAsyncFunction<T1, TResult>(T1 entity1, CancellationToken cancellationToken);
    public delegate Task<TResult> ScopedAsyncFunction<T1, T2, TResult>(T1 entity1, T2 entity2, CancellationToken cancellationToken);
    public delegate Task<TResult> ScopedAsyncFunction<T1, T2, T3, TResult>(T1 entity1, T2 entity2, T3 entity3, CancellationToken cancellationToken);
    public delegate TResult ScopedFunction<TResult>();
    public delegate TResult ScopedFunction<T1, TResult>(T1 entity1);
    public delegate TResult ScopedFunction<T1, T2, TResult>(T1 entity1, T2 entity2);
    public delegate TResult ScopedFunction<T1, T2, T3, TResult>(T1 entity1, T2 entity2, T3 entity3);

    /// <summary>
    /// Internal operation logic receives up to three nullable entities, the hosted object and the
    /// running Scope, and yields the operation's result.
    /// </summary>
    internal delegate Task<TResult> ScopeOperationLogic<T1, T2, T3, TScopeHosted, TResult>(
        T1? entity1, T2? entity2, T3? entity3, TScopeHosted scopeHosted, Scope scope
    );

    /// <summary>
    /// Same inputs as the operation logic, but completes with no result, so it only gates or
    /// prepares what follows.
    /// </summary>
    internal delegate Task ScopePreconditionLogic<T1, T2, T3, TScopeHosted>(
        T1? entity1, T2? entity2, T3? entity3, TScopeHosted scopeHosted, Scope scope
    );
}
