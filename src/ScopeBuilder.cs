/*
 * Exposes a fluent builder over scopes guarded by up to three typed guardians plus an extra array,
 * and turns caller delegates into hosting builders, preconditions or built scopes. No public
 * method does work of its own: each picks a Wrap helper from the base class to adapt the caller's
 * delegate, then hands the result to a single base method: ToHostingScopeBuilder,
 * SetScopePrecondition, BuildOperationScope or BuildProviderScope. Overloads differ only in how
 * many of T1, T2 and T3 the delegate takes, so C# overload resolution picks the matching wrapper.
 * The After methods are typed to return ScopeBuilder<T1, T2, T3>, so a precondition can be set and
 * the chain continued.
 */
using Google.Draroro.Utils;
using System;

namespace Google.Draroro.Scoping {
    // This is OK because ScopeBuilder is internal, not public
    internal class ScopeBuilder<T1, T2, T3>
        : ScopeBuilderBase<T1, T2, T3, NA, ScopeBuilder<T1, T2, T3>>,
          ScopeHost.IPreconditionableHostingScopeBuilder<T1, T2, T3, ScopeBuilder<T1, T2, T3>>,
          ScopeHost.IPreconditionableHostingScopeBuilder<T1, T2, ScopeBuilder<T1, T2, T3>>,
          ScopeHost.IPreconditionableHostingScopeBuilder<T1, ScopeBuilder<T1, T2, T3>>,
          ScopeHost.IPreconditionableHostingScopeBuilder<ScopeBuilder<T1, T2, T3>>,
          ScopeHost.IPreconditionableScopeBuilder<ScopeBuilder<T1, T2, T3>>,
          ScopeHost.IScopeBuilder,
          ScopeHost.IPreconditionableScopeBuilder<T1, ScopeBuilder<T1, T2, T3>>,
          ScopeHost.IScopeBuilder<T1>,
          ScopeHost.IPreconditionableScopeBuilder<T1, T2, ScopeBuilder<T1, T2, T3>>,
          ScopeHost.IScopeBuilder<T1, T2>,
          ScopeHost.IPreconditionableScopeBuilder<T1, T2, T3, ScopeBuilder<T1, T2, T3>>,
          ScopeHost.IScopeBuilder<T1, T2, T3> {

        /// <summary>
        /// Forwards every argument unchanged to the base constructor and appends null as the final
        /// base argument. The class declares no fields, so the host, parent and all guardians live
        /// only in the base.
        /// </summary>
        internal ScopeBuilder(
            IScopeHost host,
            IScope parent,
            Scoped<T1> scopedGuardian1,
            Scoped<T2> scopedGuardian2,
            Scoped<T3> scopedGuardian3,
            IScope[] moreGuardians)
            : base(host, parent, scopedGuardian1, scopedGuardian2, scopedGuardian3, moreGuardians, null)
        {
        }

        // ***********************************************************************************
        // Methods: IScopeBuilder
        // ***********************************************************************************

        #region Methods: IScopeBuilder

        // <ScopeHosted> Hosting(hostedScopeBlockingCreator)

        public ScopeHost.IPreconditionableScopeBuilder<TScopeHosted, ScopeHost.IScopeBuilder<TScopeHosted>> Hosting<TScopeHosted>(
            Func<T1, T2, T3, TScopeHosted> scopeHostedCreator)
            where TScopeHosted : class, IScopeHosted
        {
            // The creator receives all three guardian values, and only its wrapped form reaches
            // ToHostingScopeBuilder. The return type is keyed by TScopeHosted alone, so the chain
            // after Hosting continues over the hosted object rather than over T1, T2 and T3.
            return ToHostingScopeBuilder(WrapScopeHostedCreator(scopeHostedCreator));
        }

        /// <summary>
        /// Same result type as the three-argument form. Here the creator takes only T1 and T2, and
        /// the compiler selects the WrapScopeHostedCreator overload whose parameter matches
        /// Func&lt;T1, T2, TScopeHosted&gt;.
        /// </summary>
        public ScopeHost.IPreconditionableScopeBuilder<TScopeHosted, ScopeHost.IScopeBuilder<TScopeHosted>> Hosting<TScopeHosted>(
            Func<T1, T2, TScopeHosted> scopeHostedCreator)
            where TScopeHosted : class, IScopeHosted
        {
            return ToHostingScopeBuilder(WrapScopeHostedCreator(scopeHostedCreator));
        }

        /// <summary>
        /// Single-guardian creator. Apart from which wrapper overload is bound, it follows the
        /// identical path through ToHostingScopeBuilder.
        /// </summary>
        public ScopeHost.IPreconditionableScopeBuilder<TScopeHosted, ScopeHost.IScopeBuilder<TScopeHosted>> Hosting<TScopeHosted>(
            Func<T1, TScopeHosted> scopeHostedCreator)
            where TScopeHosted : class, IScopeHosted
        {
            return ToHostingScopeBuilder(WrapScopeHostedCreator(scopeHostedCreator));
        }

        public ScopeHost.IPreconditionableScopeBuilder<TScopeHosted, ScopeHost.IScopeBuilder<TScopeHosted>> Hosting<TScopeHosted>(
            Func<TScopeHosted> scopeHostedCreator)
            where TScopeHosted : class, IScopeHosted
        {
            // This creator takes no guardian values at all. As in every Hosting overload,
            // TScopeHosted must still be a class implementing IScopeHosted.
            return ToHostingScopeBuilder(WrapScopeHostedCreator(scopeHostedCreator));
        }

        // ScopeBuilder After(scopePrecondition)

        public ScopeBuilder<T1, T2, T3> After(ScopePrecondition<T1, T2, T3> precondition)
        {
            // The Hosting, call, return and provide methods forward the caller's delegate a second
            // time, but this method does not. Only the wrapped precondition reaches
            // SetScopePrecondition, and its ScopeBuilder<T1, T2, T3> result keeps the full
            // three-guardian builder available for chaining.
            return SetScopePrecondition(WrapPrecondition(precondition));
        }

        /// <summary>
        /// The precondition may read only T1 and T2, yet the return type is still the
        /// three-guardian builder. Later steps can therefore take delegates over T1, T2 and T3.
        /// </summary>
        public ScopeBuilder<T1, T2, T3> After(ScopePrecondition<T1, T2> precondition)
        {
            return SetScopePrecondition(WrapPrecondition(precondition));
        }

        public ScopeBuilder<T1, T2, T3> After(ScopePrecondition<T1> precondition)
        {
            // A precondition over T1 alone takes the same path, differing only in which
            // WrapPrecondition overload is bound.
            return SetScopePrecondition(WrapPrecondition(precondition));
        }

        // BuiltScope BlockingCall(scopedAction)

        public BuiltScope BlockingCall(
            ScopedAction<T1, T2, T3> action,
            string name,
            string callerFilePath,
            string callerMemberName,
            int callerLineNumber)
        {
            // The action is passed twice: once adapted by WrapAction and once as given, so
            // BuildOperationScope receives both the callable form and the caller's own delegate.
            // In this class name and the three caller fields carry no caller-info attributes and
            // are forwarded exactly as received.
            return BuildOperationScope(WrapAction(action), action, name, callerFilePath, callerMemberName, callerLineNumber);
        }

        /// <summary>
        /// Two-guardian action. It ends in the same BuildOperationScope call, so the BuiltScope
        /// result does not depend on how many guardians the action reads.
        /// </summary>
        public BuiltScope BlockingCall(
            ScopedAction<T1, T2> action,
            string name,
            string callerFilePath,
            string callerMemberName,
            int callerLineNumber)
        {
            return BuildOperationScope(WrapAction(action), action, name, callerFilePath, callerMemberName, callerLineNumber);
        }

        public BuiltScope BlockingCall(
            ScopedAction<T1> action,
            string name,
            string callerFilePath,
            string callerMemberName,
            int callerLineNumber)
        {
            // A single-guardian action, otherwise identical to the two overloads above.
            return BuildOperationScope(WrapAction(action), action, name, callerFilePath, callerMemberName, callerLineNumber);
        }

        // BuiltScope AsyncCall(scopedTask)

        public BuiltScope AsyncCall(
            ScopedAsyncAction<T1, T2, T3> action,
            string name,
            string callerFilePath,
            string callerMemberName,
            int callerLineNumber)
        {
            // Async variant: only the wrapper changes, to WrapAsyncAction in place of WrapAction.
            // The result is still a plain BuiltScope, so blocking and async calls share one build
            // method.
            return BuildOperationScope(WrapAsyncAction(action), action, name, callerFilePath, callerMemberName, callerLineNumber);
        }

        public BuiltScope AsyncCall(
            ScopedAsyncAction<T1, T2> action,
            string name,
            string callerFilePath,
            string callerMemberName,
            int callerLineNumber)
        {
            return BuildOperationScope(WrapAsyncAction(action), action, name, callerFilePath, callerMemberName, callerLineNumber);
        }

        public BuiltScope AsyncCall(
            ScopedAsyncAction<T1> action,
            string name,
            string callerFilePath,
            string callerMemberName,
            int callerLineNumber)
        {
            // Last AsyncCall form, reading T1 only.
            return BuildOperationScope(WrapAsyncAction(action), action, name, callerFilePath, callerMemberName, callerLineNumber);
        }

        // BuiltScope<TResult> BlockingReturn<TResult>(scopedFunctionBlocking)

        public BuiltScope<TResult> BlockingReturn<TResult>(
            ScopedFunction<T1, T2, T3, TResult> function,
            string name,
            string callerFilePath,
            string callerMemberName,
            int callerLineNumber)
        {
            // Here BuildOperationScope is reached with a function rather than an action, so the
            // result is BuiltScope<TResult>. TResult is inferred from the delegate: a
            // ScopedFunction<T1, T2, T3, int> yields BuiltScope<int>.
            return BuildOperationScope(WrapFunction(function), function, name, callerFilePath, callerMemberName, callerLineNumber);
        }

        public BuiltScope<TResult> BlockingReturn<TResult>(
            ScopedFunction<T1, T2, TResult> function,
            string name,
            string callerFilePath,
            string callerMemberName,
            int callerLineNumber)
        {
            return BuildOperationScope(WrapFunction(function), function, name, callerFilePath, callerMemberName, callerLineNumber);
        }

        /// <summary>
        /// Same inference with one guardian: a ScopedFunction&lt;T1, bool&gt; gives
        /// BuiltScope&lt;bool&gt;.
        /// </summary>
        public BuiltScope<TResult> BlockingReturn<TResult>(
            ScopedFunction<T1, TResult> function,
            string name,
            string callerFilePath,
            string callerMemberName,
            int callerLineNumber)
        {
            return BuildOperationScope(WrapFunction(function), function, name, callerFilePath, callerMemberName, callerLineNumber);
        }

        // BuiltScope<TResult> AsyncReturn<TResult>(scopedFunctionAsync)

        public BuiltScope<TResult> AsyncReturn<TResult>(
            ScopedAsyncFunction<T1, T2, T3, TResult> function,
            string name,
            string callerFilePath,
            string callerMemberName,
            int callerLineNumber)
        {
            // Async counterpart of BlockingReturn. WrapAsyncFunction adapts the delegate, and
            // TResult is again inferred from it, so an async function declared with TResult string
            // yields BuiltScope<string>.
            return BuildOperationScope(WrapAsyncFunction(function), function, name, callerFilePath, callerMemberName, callerLineNumber);
        }

        public BuiltScope<TResult> AsyncReturn<TResult>(
            ScopedAsyncFunction<T1, T2, TResult> function,
            string name,
            string callerFilePath,
            string callerMemberName,
            int callerLineNumber)
        {
            return BuildOperationScope(WrapAsyncFunction(function), function, name, callerFilePath, callerMemberName, callerLineNumber);
        }

        public BuiltScope<TResult> AsyncReturn<TResult>(
            ScopedAsyncFunction<T1, TResult> function,
            string name,
            string callerFilePath,
            string callerMemberName,
            int callerLineNumber)
        {
            // Single-guardian async function, reaching the same BuildOperationScope overload
            // family as the blocking form.
            return BuildOperationScope(WrapAsyncFunction(function), function, name, callerFilePath, callerMemberName, callerLineNumber);
        }

        // BuiltScopedEntity<TEntity> BlockingProvide<TEntity>( scopedProvider )

        public BuiltScopedEntity<TEntity> BlockingProvide<TEntity>(
            ScopedProvider<T1, T2, T3, TEntity> provider,
            string name,
            string callerFilePath,
            string callerMemberName,
            int callerLineNumber)
        {
            // Provider methods go through BuildProviderScope instead of BuildOperationScope and
            // yield BuiltScopedEntity<TEntity>. As with the other builders, both the wrapped and
            // the original provider are forwarded.
            return BuildProviderScope(WrapProvider(provider), provider, name, callerFilePath, callerMemberName, callerLineNumber);
        }

        public BuiltScopedEntity<TEntity> BlockingProvide<TEntity>(
            ScopedProvider<T1, T2, TEntity> provider,
            string name,
            string callerFilePath,
            string callerMemberName,
            int callerLineNumber)
        {
            return BuildProviderScope(WrapProvider(provider), provider, name, callerFilePath, callerMemberName, callerLineNumber);
        }

        /// <summary>
        /// Single-guardian provider. TEntity is taken from the delegate's type argument, exactly as
        /// in the wider overloads.
        /// </summary>
        public BuiltScopedEntity<TEntity> BlockingProvide<TEntity>(
            ScopedProvider<T1, TEntity> provider,
            string name,
            string callerFilePath,
            string callerMemberName,
            int callerLineNumber)
        {
            return BuildProviderScope(WrapProvider(provider), provider, name, callerFilePath, callerMemberName, callerLineNumber);
        }

        // BuiltScopedEntity<TEntity> AsyncProvide<TEntity>( scopedProviderAsync )

        public BuiltScopedEntity<TEntity> AsyncProvide<TEntity>(
            ScopedAsyncProvider<T1, T2, T3, TEntity> provider,
            string name,
            string callerFilePath,
            string callerMemberName,
            int callerLineNumber)
        {
            // Async providers differ only by using WrapAsyncProvider. TEntity and the resulting
            // BuiltScopedEntity<TEntity> are the same as in BlockingProvide.
            return BuildProviderScope(WrapAsyncProvider(provider), provider, name, callerFilePath, callerMemberName, callerLineNumber);
        }

        public BuiltScopedEntity<TEntity> AsyncProvide<TEntity>(
            ScopedAsyncProvider<T1, T2, TEntity> provider,
            string name,
            string callerFilePath,
            string callerMemberName,
            int callerLineNumber)
        {
            return BuildProviderScope(WrapAsyncProvider(provider), provider, name, callerFilePath, callerMemberName, callerLineNumber);
        }

        public BuiltScopedEntity<TEntity> AsyncProvide<TEntity>(
            ScopedAsyncProvider<T1, TEntity> provider,
            string name,
            string callerFilePath,
            string callerMemberName,
            int callerLineNumber)
        {
            // Last async provider form; like every method here, it returns the base result
            // directly and adds no checks.
            return BuildProviderScope(WrapAsyncProvider(provider), provider, name, callerFilePath, callerMemberName, callerLineNumber);
        }

        // BuiltScopedEntity<TEntity> BlockingProvideFrom<TEntity>( scopedFunctionProvider )

        public BuiltScopedEntity<TEntity> BlockingProvideFrom<TEntity>(
            ScopedFunction<T1, T2, T3, Scoped<TEntity>> providerFunc,
            string name,
            string callerFilePath,
            string callerMemberName,
            int callerLineNumber)
        {
            // Two wrappers are nested. WrapFunction first adapts a function whose result is itself
            // a Scoped<TEntity>, and WrapProvideFromLogic then wraps that adapted function before
            // BuildProviderScope sees it. For ScopedFunction<T1, T2, T3, Scoped<Foo>>, the
            // function's own result type is Scoped<Foo>, TEntity is Foo, and the method returns
            // BuiltScopedEntity<Foo>.
            return BuildProviderScope(WrapProvideFromLogic(WrapFunction(providerFunc)), providerFunc, name, callerFilePath, callerMemberName, callerLineNumber);
        }

        public BuiltScopedEntity<TEntity> BlockingProvideFrom<TEntity>(
            ScopedFunction<T1, T2, Scoped<TEntity>> providerFunc,
            string name,
            string callerFilePath,
            string callerMemberName,
            int callerLineNumber)
        {
            // Same two-layer wrapping for a function over T1 and T2; the raw providerFunc, not
            // either wrapped form, is what goes in the second argument.
            return BuildProviderScope(WrapProvideFromLogic(WrapFunction(providerFunc)), providerFunc, name, callerFilePath, callerMemberName, callerLineNumber);
        }

        public BuiltScopedEntity<TEntity> BlockingProvideFrom<TEntity>(
            ScopedFunction<T1, Scoped<TEntity>> providerFunc,
            string name,
            string callerFilePath,
            string callerMemberName,
            int callerLineNumber)
        {
            return BuildProviderScope(WrapProvideFromLogic(WrapFunction(providerFunc)), providerFunc, name, callerFilePath, callerMemberName, callerLineNumber);
        }

        // BuiltScopedEntity<TEntity> AsyncProvideFrom<TEntity>( scopedFunctionProviderAsync )

        public BuiltScopedEntity<TEntity> AsyncProvideFrom<TEntity>(
            ScopedAsyncFunction<T1, T2, T3, Scoped<TEntity>> providerFunc,
            string name,
            string callerFilePath,
            string callerMemberName,
            int callerLineNumber)
        {
            // Async form of BlockingProvideFrom: WrapAsyncFunction replaces WrapFunction as the
            // inner wrapper, and WrapProvideFromLogic is still applied last, so both forms end in
            // BuildProviderScope.
            return BuildProviderScope(WrapProvideFromLogic(WrapAsyncFunction(providerFunc)), providerFunc, name, callerFilePath, callerMemberName, callerLineNumber);
        }

        public BuiltScopedEntity<TEntity> AsyncProvideFrom<TEntity>(
            ScopedAsyncFunction<T1, T2, Scoped<TEntity>> providerFunc,
            string name,
            string callerFilePath,
            string callerMemberName,
            int callerLineNumber)
        {
            return BuildProviderScope(WrapProvideFromLogic(WrapAsyncFunction(providerFunc)), providerFunc, name, callerFilePath, callerMemberName, callerLineNumber);
        }

        public BuiltScopedEntity<TEntity> AsyncProvideFrom<TEntity>(
            ScopedAsyncFunction<T1, Scoped<TEntity>> providerFunc,
            string name,
            string callerFilePath,
            string callerMemberName,
            int callerLineNumber)
        {
            // Last single-guardian provide form. Like every method in this class, it returns the
            // base builder's result directly and performs no null or argument checks of its own.
            return BuildProviderScope(WrapProvideFromLogic(WrapAsyncFunction(providerFunc)), providerFunc, name, callerFilePath, callerMemberName, callerLineNumber);
        }

        #endregion Methods: IScopeBuilder
    }
}
