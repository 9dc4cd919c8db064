/*
 * Builds scopes that host an object made by a required creator delegate. Each terminal method uses
 * a Wrap helper to adapt a user delegate that takes the hosted object into the shared logic shape.
 * It then hands that logic, together with the original delegate and the caller's name and
 * location, to a base build method. Call and Return variants produce awaitable BuiltScope objects,
 * with NA as the result type when nothing is returned, while Provide variants produce
 * BuiltScopedEntity objects. The Blocking and Async prefixes select the synchronous or
 * Task-returning delegate shape.
 */
using Google.Draroro.Utils;

namespace Google.Draroro.Scoping
{
    internal class HostingScopeBuilder<T1, T2, T3, TScopeHosted>
        : ScopeBuilderBase<T1, T2, T3, TScopeHosted, HostingScopeBuilder<T1, T2, T3, TScopeHosted>>
        , ScopeHost.IPreconditionableScopeBuilder<TScopeHosted, HostingScopeBuilder<T1, T2, T3, TScopeHosted>>
        where TScopeHosted
        : class, IScopeHosted
    {
        /// <summary>
        /// Require.NotNull runs before the base constructor, so a null creator fails construction;
        /// the guardians may be null, but the creator here may not.
        /// </summary>
        internal HostingScopeBuilder(IScopeHost host, IScope? parent, Scoped<T1>? scopedGuardian1, Scoped<T2>? scopedGuardian2, Scoped<T3>? scopedGuardian3, IScope[]? moreGuardians, ScopeHostedCreatorLogic<T1, T2, T3, TScopeHosted> scopeHostedCreatorLogic)
            : base(host, parent, scopedGuardian1, scopedGuardian2, scopedGuardian3, moreGuardians, Require.NotNull(scopeHostedCreatorLogic))
        {
        }

        /// <summary>
        /// The precondition sees only the hosted object, so WrapPrecondition adapts it to the full
        /// precondition signature, and the result of SetScopePrecondition is returned so calls can
        /// chain.
        /// </summary>
        public HostingScopeBuilder<T1, T2, T3, TScopeHosted> After(ScopePrecondition<TScopeHosted> precondition)
        {
            return SetScopePrecondition(WrapPrecondition(precondition));
        }

        public BuiltScope BlockingCall(ScopedAction<TScopeHosted> action, string name, string callerFilePath, string callerMemberName, int callerLineNumber)
        {
            // NA is used as the result type because the action yields no value. The unwrapped
            // delegate is passed alongside its wrapper, together with the caller details.
            return BuildOperationScope<NA>(
                WrapAction(action),
                action, name, callerFilePath, callerMemberName, callerLineNumber
            );
        }

        public BuiltScope AsyncCall(ScopedAsyncAction<TScopeHosted> action, string name, string callerFilePath, string callerMemberName, int callerLineNumber)
        {
            return BuildOperationScope<NA>(
                WrapAsyncAction(action),
                action, name, callerFilePath, callerMemberName, callerLineNumber
            );
        }

        public BuiltScope<TResult> BlockingReturn<TResult>(ScopedFunction<TScopeHosted, TResult> function, string name, string callerFilePath, string callerMemberName, int callerLineNumber)
        {
            return BuildOperationScope(
                WrapFunction(function),
                function, name, callerFilePath, callerMemberName, callerLineNumber
            );
        }

        public BuiltScope<TResult> AsyncReturn<TResult>(ScopedAsyncFunction<TScopeHosted, TResult> function, string name, string callerFilePath, string callerMemberName, int callerLineNumber)
        {
            return BuildOperationScope(
                WrapAsyncFunction(function),
                function, name, callerFilePath, callerMemberName, callerLineNumber
            );
        }

        public BuiltScopedEntity<TEntity> BlockingProvide<TEntity>(ScopedProvider<TScopeHosted, TEntity> provider, string name, string callerFilePath, string callerMemberName, int callerLineNumber)
        {
            return BuildProviderScope(
                WrapProvider(provider),
                provider, name, callerFilePath, callerMemberName, callerLineNumber
            );
        }

        public BuiltScopedEntity<TEntity> AsyncProvide<TEntity>(ScopedAsyncProvider<TScopeHosted, TEntity> provider, string name, string callerFilePath, string callerMemberName, int callerLineNumber)
        {
            return BuildProviderScope(
                WrapAsyncProvider(provider),
                provider, name, callerFilePath, callerMemberName, callerLineNumber
            );
        }

        /// <summary>
        /// WrapFunction first turns the function into logic that yields a Scoped&lt;TEntity&gt;,
        /// and WrapProvideFromLogic then adapts that result into provider logic for the new entity
        /// scope.
        /// </summary>
        public BuiltScopedEntity<TEntity> BlockingProvideFrom<TEntity>(ScopedFunction<TScopeHosted, Scoped<TEntity>> providerFunc, string name, string callerFilePath, string callerMemberName, int callerLineNumber)
        {
            return BuildProviderScope(
                WrapProvideFromLogic(WrapFunction(providerFunc)),
                providerFunc, name, callerFilePath, callerMemberName, callerLineNumber
            );
        }

        public BuiltScopedEntity<TEntity> AsyncProvideFrom<TEntity>(ScopedAsyncFunction<TScopeHosted, Scoped<TEntity>> providerFunc, string name, string callerFilePath, string callerMemberName, int callerLineNumber)
        {
            return BuildProviderScope(
                WrapProvideFromLogic(WrapAsyncFunction(providerFunc)),
                providerFunc, name, callerFilePath, callerMemberName, callerLineNumber
            );
        }
    }
}
