/*
 * First builder stage for a scope guarded by up to two scoped entities plus any further guardian
 * scopes. It has no hosted object, so it uses NA as the hosted type and passes no creator to the
 * base. From here a caller either picks Hosting to move to a builder whose delegates receive a
 * created hosted object, or adds preconditions with After and finishes with a Call, Return,
 * Provide or ProvideFrom method. Each finishing method has one overload taking both entities and
 * one taking only the first, and each wraps its delegate into the shared logic form before the
 * base builds the scope.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using Google.Draroro.Utils;

namespace Google.Draroro.Scoping
{
    internal class ScopeBuilder<T1, T2> :
        ScopeBuilderBase<T1, T2, NA, ScopeBuilder<T1, T2>>,
        ScopeHost.IPreconditionableHostingScopeBuilder<T1, T2, ScopeBuilder<T1, T2>>
    {
        /// <summary>
        /// Scope.CombineAllGuardians merges the parent, both scoped guardians and the extra
        /// guardian scopes into the single guardian array the base keeps. The two scoped guardians
        /// are also passed on their own, typed by T1 and T2.
        /// </summary>
        internal ScopeBuilder(
            ScopeHost host,
            Scope parent,
            Scoped<T1> scopedGuardian1,
            Scoped<T2> scopedGuardian2,
            Scope[] moreGuardians)
            : base(host, Scope.CombineAllGuardians(parent, scopedGuardian1, scopedGuardian2, moreGuardians), scopedGuardian1, scopedGuardian2, null)
        {
        }
        
        /// <summary>
        /// The Hosting overloads accept creators taking zero, one or two entities.
        /// WrapScopeHostedCreator adapts each one into a common creator form, and
        /// ToHostingScopeBuilder then switches stages. The result is typed as the preconditionable
        /// builder interface over TScopeHosted.
        /// </summary>
        public ScopeHost.IPreconditionableScopeBuilder<TScopeHosted, ScopeHost.IScopeBuilder<TScopeHosted>> Hosting<TScopeHosted>(
            Func<T1, T2, TScopeHosted> scopeHostedCreator)
            where TScopeHosted : ScopeHosted
        {
            return ToHostingScopeBuilder(WrapScopeHostedCreator(scopeHostedCreator));
        }
        
        public ScopeHost.IPreconditionableScopeBuilder<TScopeHosted, ScopeHost.IScopeBuilder<TScopeHosted>> Hosting<TScopeHosted>(
            Func<T1, TScopeHosted> scopeHostedCreator)
            where TScopeHosted : ScopeHosted
        {
            return ToHostingScopeBuilder(WrapScopeHostedCreator(scopeHostedCreator));
        }
        
        public ScopeHost.IPreconditionableScopeBuilder<TScopeHosted, ScopeHost.IScopeBuilder<TScopeHosted>> Hosting<TScopeHosted>(
            Func<TScopeHosted> scopeHostedCreator)
            where TScopeHosted : ScopeHosted
        {
            return ToHostingScopeBuilder(WrapScopeHostedCreator(scopeHostedCreator));
        }

        /// <summary>
        /// Preconditions over both entities or just the first are adapted by WrapPrecondition and
        /// stored with SetScopePrecondition. The returned builder is this same type, so After
        /// chains with the finishing methods.
        /// </summary>
        public ScopeBuilder<T1, T2> After(ScopePrecondition<T1, T2> precondition)
        {
            return SetScopePrecondition(WrapPrecondition(precondition));
        }

        public ScopeBuilder<T1, T2> After(ScopePrecondition<T1> precondition)
        {
            return SetScopePrecondition(WrapPrecondition(precondition));
        }

        /// <summary>
        /// Operation scopes built from actions carry NA as their result type because actions return
        /// nothing; the original delegate is forwarded next to its wrapped logic.
        /// </summary>
        public BuiltScope BlockingCall(ScopedAction<T1, T2> action, string name,
            string callerFilePath,
            string callerMemberName,
            int callerLineNumber)
        {
            return BuildOperationScope<NA>(WrapAction(action), action, name, callerFilePath, callerMemberName,
                callerLineNumber);
        }

        /// <summary>
        /// This overload's action takes only the first entity; the matching wrapper is chosen by
        /// overload resolution on the delegate type.
        /// </summary>
        public BuiltScope BlockingCall(ScopedAction<T1> action, string name,
            string callerFilePath,
            string callerMemberName,
            int callerLineNumber)
        {
            return BuildOperationScope<NA>(WrapAction(action), action, name, callerFilePath, callerMemberName,
                callerLineNumber);
        }

        /// <summary>
        /// Async actions use the same NA result type; only the wrapper differs.
        /// </summary>
        public BuiltScope AsyncCall(ScopedAsyncAction<T1, T2> action, string name,
            string callerFilePath,
            string callerMemberName,
            int callerLineNumber)
        {
            return BuildOperationScope<NA>(WrapAsyncAction(action), action, name, callerFilePath, callerMemberName,
                callerLineNumber);
        }

        public BuiltScope AsyncCall(ScopedAsyncAction<T1> action, string name,
            string callerFilePath,
            string callerMemberName,
            int callerLineNumber)
        {
            return BuildOperationScope<NA>(WrapAsyncAction(action), action, name, callerFilePath, callerMemberName,
                callerLineNumber);
        }

        /// <summary>
        /// Return forms keep TResult as the operation's result, so the built scope is typed by it.
        /// Blocking and Async forms differ only in using WrapFunction or WrapAsyncFunction.
        /// </summary>
        public BuiltScope<TResult> BlockingReturn<TResult>(ScopedFunction<T1, T2, TResult> function,
            string name,
            string callerFilePath,
            string callerMemberName,
            int callerLineNumber)
        {
            return BuildOperationScope<TResult>(WrapFunction<TResult>(function), function, name, callerFilePath,
                callerMemberName, callerLineNumber);
        }

        public BuiltScope<TResult> AsyncReturn<TResult>(ScopedAsyncFunction<T1, T2, TResult> function,
            string name, string callerFilePath,
            string callerMemberName,
            int callerLineNumber)
        {
            return BuildOperationScope<TResult>(WrapAsyncFunction<TResult>(function), function, name, callerFilePath,
                callerMemberName, callerLineNumber);
        }
        
        public BuiltScope<TResult> BlockingReturn<TResult>(ScopedFunction<T1, TResult> function,
            string name,
            string callerFilePath,
            string callerMemberName,
            int callerLineNumber)
        {
            return BuildOperationScope<TResult>(WrapFunction<TResult>(function), function, name, callerFilePath,
                callerMemberName, callerLineNumber);
        }

        public BuiltScope<TResult> AsyncReturn<TResult>(ScopedAsyncFunction<T1, TResult> function,
            string name, string callerFilePath,
            string callerMemberName,
            int callerLineNumber)
        {
            return BuildOperationScope<TResult>(WrapAsyncFunction<TResult>(function), function, name, callerFilePath,
                callerMemberName, callerLineNumber);
        }

        /// <summary>
        /// Provide builds a provider scope from a delegate that returns the entity itself, unlike
        /// ProvideFrom below.
        /// </summary>
        public BuiltScopedEntity<TEntity> Provide<TEntity>(ScopedProvider<T1, T2, TEntity> provider,
            string name, string callerFilePath,
            string callerMemberName,
            int callerLineNumber)
        {
            return BuildProviderScope(WrapProvider<TEntity>(provider), provider, name, callerFilePath,
                callerMemberName, callerLineNumber);
        }

        public BuiltScopedEntity<TEntity> Provide<TEntity>(ScopedAsyncProvider<T1, T2, TEntity> provider,
            string name, string callerFilePath,
            string callerMemberName,
            int callerLineNumber)
        {
            return BuildProviderScope(WrapAsyncProvider<TEntity>(provider), provider, name, callerFilePath,
                callerMemberName, callerLineNumber);
        }
        
        public BuiltScopedEntity<TEntity> Provide<TEntity>(ScopedProvider<T1, TEntity> provider,
            string name, string callerFilePath,
            string callerMemberName,
            int callerLineNumber)
        {
            return BuildProviderScope(WrapProvider<TEntity>(provider), provider, name, callerFilePath,
                callerMemberName, callerLineNumber);
        }

        public BuiltScopedEntity<TEntity> Provide<TEntity>(ScopedAsyncProvider<T1, TEntity> provider,
            string name, string callerFilePath,
            string callerMemberName,
            int callerLineNumber)
        {
            return BuildProviderScope(WrapAsyncProvider<TEntity>(provider), provider, name, callerFilePath,
                callerMemberName, callerLineNumber);
        }

        /// <summary>
        /// ProvideFrom delegates return a Scoped of TEntity instead of the entity. The function is
        /// therefore first wrapped as an ordinary function producing that Scoped value, and
        /// WrapProvideFromLogic then turns it into provider logic.
        /// </summary>
        public BuiltScopedEntity<TEntity> BlockingProvideFrom<TEntity>(ScopedFunction<T1, T2, Scoped<TEntity>> providerFunc,
            string name,
            string callerFilePath,
            string callerMemberName,
            int callerLineNumber)
        {
            return BuildProviderScope(WrapProvideFromLogic<TEntity>(WrapFunction<Scoped<TEntity>>(providerFunc)), providerFunc,
                name, callerFilePath, callerMemberName, callerLineNumber);
        }
        
        /// <summary>
        /// Same two-layer wrapping, with a function over the first entity only.
        /// </summary>
        public  BuiltScopedEntity<TEntity> BlockingProvideFrom<TEntity>(ScopedFunction<T1, Scoped<TEntity>> providerFunc,
            string name,
            string callerFilePath,
            string callerMemberName,
            int callerLineNumber)
        {
            return BuildProviderScope(WrapProvideFromLogic<TEntity>(WrapFunction<Scoped<TEntity>>(providerFunc)), providerFunc,
                name, callerFilePath, callerMemberName, callerLineNumber);
        }
        
        /// <summary>
        /// Async counterpart, in which WrapAsyncFunction forms the inner layer before
        /// WrapProvideFromLogic.
        /// </summary>
        public BuiltScopedEntity<TEntity> AsyncProvideFrom<TEntity>(ScopedAsyncFunction<T1, T2, Scoped<TEntity>> providerFunc,
            string name,
            string callerFilePath,
            string callerMemberName,
            int callerLineNumber)
        {
            return BuildProviderScope(WrapProvideFromLogic<TEntity>(WrapAsyncFunction<Scoped<TEntity>>(providerFunc)), providerFunc,
                name, callerFilePath, callerMemberName, callerLineNumber);
        }

        /// <summary>
        /// Async form over the first entity only; the wrapping order is unchanged.
        /// </summary>
        public BuiltScopedEntity<TEntity> AsyncProvideFrom<TEntity>(ScopedAsyncFunction<T1, Scoped<TEntity>> providerFunc,
            string name,
            string callerFilePath,
            string callerMemberName,
            int callerLineNumber)
        {
            return BuildProviderScope(WrapProvideFromLogic<TEntity>(WrapAsyncFunction<Scoped<TEntity>>(providerFunc)), providerFunc,
                name, callerFilePath, callerMemberName, callerLineNumber);
        }
    }
}
