/*
 * Builder stage used once a hosted object creator is set. Every finishing method wraps the
 * caller's hosted-only delegate into the shared logic form and hands it to the base class
 * builders, together with the original delegate, the name and the caller details. Call and Return
 * forms build operation scopes, with actions using NA as their empty result type; Provide forms
 * build provider scopes. After stores a precondition and returns this same builder type, so
 * further calls can chain.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using Google.Draroro.Utils;

namespace Google.Draroro.Scoping
{
    internal class HostingScopeBuilder<T1, T2, TScopeHosted> :
        ScopeBuilderBase<T1, T2, TScopeHosted, HostingScopeBuilder<T1, T2, TScopeHosted>>,
        ScopeHost.IPreconditionableScopeBuilder<TScopeHosted, HostingScopeBuilder<T1, T2, TScopeHosted>>
        where TScopeHosted : ScopeHosted
    {
        /// <summary>
        /// The creator is mandatory at this stage, since the stage exists to host an object, so it
        /// is checked with Require.NotNull before it reaches the base.
        /// </summary>
        internal HostingScopeBuilder(ScopeHost host, Scope[] allGuardians, Scoped<T1> scopedGuardian1,
            Scoped<T2> scopedGuardian2, ScopeHostedCreatorLogic<T1, T2, TScopeHosted> scopeHostedCreatorLogic)
            : base(host, allGuardians, scopedGuardian1, scopedGuardian2, Require.NotNull(scopeHostedCreatorLogic, null))
        {
        }
        
        /// <summary>
        /// The precondition sees only the hosted object; WrapPrecondition adapts it before
        /// SetScopePrecondition stores it.
        /// </summary>
        public HostingScopeBuilder<T1, T2, TScopeHosted> After(ScopePrecondition<TScopeHosted> precondition)
        {
            return SetScopePrecondition(WrapPrecondition(precondition));
        }

        public BuiltScope BlockingCall(ScopedAction<TScopeHosted> action, string name,
            string callerFilePath,
            string callerMemberName,
            int callerLineNumber)
        {
            // Actions have no result, so the operation scope is built over NA; the raw action is
            // passed alongside its wrapped logic.
            return BuildOperationScope<NA>(WrapAction(action), action, name, callerFilePath, callerMemberName,
                callerLineNumber);
        }

        public BuiltScope AsyncCall(ScopedAsyncAction<TScopeHosted> action, string name,
            string callerFilePath,
            string callerMemberName,
            int callerLineNumber)
        {
            return BuildOperationScope<NA>(WrapAsyncAction(action), action, name, callerFilePath, callerMemberName,
                callerLineNumber);
        }

        public BuiltScope<TResult> BlockingReturn<TResult>(ScopedFunction<TScopeHosted, TResult> function,
            string name,
            string callerFilePath,
            string callerMemberName,
            int callerLineNumber)
        {
            return BuildOperationScope<TResult>(WrapFunction<TResult>(function), function, name, callerFilePath,
                callerMemberName, callerLineNumber);
        }

        public BuiltScope<TResult> AsyncReturn<TResult>(ScopedAsyncFunction<TScopeHosted, TResult> function,
            string name, string callerFilePath,
            string callerMemberName,
            int callerLineNumber)
        {
            return BuildOperationScope<TResult>(WrapAsyncFunction<TResult>(function), function, name, callerFilePath,
                callerMemberName, callerLineNumber);
        }

        public BuiltScopedEntity<TEntity> Provide<TEntity>(ScopedProvider<TScopeHosted, TEntity> provider,
            string name, string callerFilePath,
            string callerMemberName,
            int callerLineNumber)
        {
            // Provide builds a provider scope directly from the wrapped provider; the async
            // overload differs only in wrapping an async provider.
            return BuildProviderScope(WrapProvider<TEntity>(provider), provider, name, callerFilePath,
                callerMemberName, callerLineNumber);
        }

        public BuiltScopedEntity<TEntity> Provide<TEntity>(ScopedAsyncProvider<TScopeHosted, TEntity> provider,
            string name, string callerFilePath,
            string callerMemberName,
            int callerLineNumber)
        {
            return BuildProviderScope(WrapAsyncProvider<TEntity>(provider), provider, name, callerFilePath,
                callerMemberName, callerLineNumber);
        }

        public BuiltScopedEntity<TEntity> BlockingProvideFrom<TEntity>(ScopedFunction<TScopeHosted, Scoped<TEntity>> providerFunc,
            string name,
            string callerFilePath,
            string callerMemberName,
            int callerLineNumber)
        {
            // The function yields a Scoped of TEntity rather than the entity, so its wrapped form
            // is wrapped again by WrapProvideFromLogic to turn that result into provider logic.
            return BuildProviderScope(WrapProvideFromLogic<TEntity>(WrapFunction<Scoped<TEntity>>(providerFunc)), providerFunc,
                name, callerFilePath, callerMemberName, callerLineNumber);
        }
        
        public BuiltScopedEntity<TEntity> AsyncProvideFrom<TEntity>(ScopedAsyncFunction<TScopeHosted, Scoped<TEntity>> providerFunc,
            string name,
            string callerFilePath,
            string callerMemberName,
            int callerLineNumber)
        {
            // Same two-layer wrapping as the blocking form, with WrapAsyncFunction as the inner
            // layer.
            return BuildProviderScope(WrapProvideFromLogic<TEntity>(WrapAsyncFunction<Scoped<TEntity>>(providerFunc)), providerFunc,
                name, callerFilePath, callerMemberName, callerLineNumber);
        }
    }
}
