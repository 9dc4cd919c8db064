/*
 * Builds one scope from up to three typed guardians, optional extra guardians, an optional
 * hosted-object creator, an optional precondition and a single operation or provider. Callers pass
 * delegates of many shapes. The static Wrap helpers turn each one into a uniform five-argument
 * logic that takes the three guardian entities, the hosted object and the scope, after checking
 * that the builder has enough typed guardians for the delegate's arity. A terminal call such as
 * BlockingCall or AsyncProvide puts the guardians, creator, precondition and wrapped logic into a
 * BuiltScopeLogic, wraps that in a named BuiltScope, and starts its activation under the host and
 * parent. The builder is single-use: After may come before one terminal call or one handover to a
 * hosting builder, and any later call fails the _used check.
 */
namespace Google.Draroro.Scoping
{
    using Google.Draroro.Utils;
    using System;
    using System.Threading.Tasks;

    /// <summary>
    /// TSelf must be the concrete derived builder, so After can return it typed for chaining. T1,
    /// T2 and T3 are guardian entity types, and NA marks a slot that is not in use.
    /// </summary>
    internal abstract class ScopeBuilderBase<T1, T2, T3, TScopeHosted, TSelf>
        where TScopeHosted : class, IScopeHosted
        where TSelf : ScopeBuilderBase<T1, T2, T3, TScopeHosted, TSelf>
    {
        /// <summary>
        /// Kept only to hand to the built scope when its activation begins; the builder itself
        /// never calls it.
        /// </summary>
        private readonly IScopeHost _host;
        private readonly IScope _parent;
        /// <summary>
        /// Only the first _expectedScopedGuardianCount guardians are guaranteed non-null; the rest
        /// may be null and are passed on as given.
        /// </summary>
        private readonly Scoped<T1> _scopedGuardian1;
        private readonly Scoped<T2> _scopedGuardian2;
        private readonly Scoped<T3> _scopedGuardian3;
        /// <summary>
        /// Not checked at all here; whatever was passed, including null, goes straight to
        /// BeginActivation.
        /// </summary>
        private readonly IScope[] _moreGuardians;
        /// <summary>
        /// Not null-checked by the constructor, so a builder can carry no creator; it is passed
        /// unchanged to BuiltScopeLogic.
        /// </summary>
        private readonly ScopeHostedCreatorLogic<T1, T2, T3, TScopeHosted> _scopeHostedCreatorLogic;
        /// <summary>
        /// Set by every terminal call and by ToHostingScopeBuilder, so each builder produces at
        /// most one scope or one successor builder.
        /// </summary>
        private bool _used;
        /// <summary>
        /// Stays null unless After is called; a null value reaches BuiltScopeLogic unchanged when
        /// no precondition was given.
        /// </summary>
        private ScopePreconditionLogic<T1, T2, T3, TScopeHosted> _scopePreconditionLogic;

        protected ScopeBuilderBase(
            IScopeHost host,
            IScope parent,
            Scoped<T1> scopedGuardian1,
            Scoped<T2> scopedGuardian2,
            Scoped<T3> scopedGuardian3,
            IScope[] moreGuardians,
            ScopeHostedCreatorLogic<T1, T2, T3, TScopeHosted> scopeHostedCreatorLogic)
        {
            // Host and parent are always required, whatever the guardian arity.
            _host = Require.NotNull(host);
            _parent = Require.NotNull(parent);
            // Each guardian is required only if its slot is in use. For example, with T1=Foo and
            // T2=T3=NA the count is 1, so only scopedGuardian1 must be non-null and the other two
            // may be null.
            _scopedGuardian1 = _expectedScopedGuardianCount >= 1 ? Require.NotNull(scopedGuardian1) : scopedGuardian1;
            _scopedGuardian2 = _expectedScopedGuardianCount >= 2 ? Require.NotNull(scopedGuardian2) : scopedGuardian2;
            _scopedGuardian3 = _expectedScopedGuardianCount >= 3 ? Require.NotNull(scopedGuardian3) : scopedGuardian3;
            _moreGuardians = moreGuardians;
            _scopeHostedCreatorLogic = scopeHostedCreatorLogic;
        }

        /// <summary>
        /// Guards every mutating call, so reusing a builder after it has produced a scope or a
        /// hosting builder throws instead of building a second scope.
        /// </summary>
        protected void CheckUnused()
        {
            Check.True(!_used, "This ScopeBuilder is already used.");
        }

        /// <summary>
        /// Hands all guardian state to a new HostingScopeBuilder typed for the real hosted object
        /// and retires this builder. A precondition already set through After is not carried over,
        /// because the constructor call does not pass it.
        /// </summary>
        protected HostingScopeBuilder<T1, T2, T3, TRealScopeHosted> ToHostingScopeBuilder<TRealScopeHosted>(ScopeHostedCreatorLogic<T1, T2, T3, TRealScopeHosted> scopeHostedCreatorLogic)
            where TRealScopeHosted : class, IScopeHosted
        {
            CheckUnused();
            // Marked before the new builder is created, so this builder can no longer be used once
            // the handover has happened.
            _used = true;
            return new HostingScopeBuilder<T1, T2, T3, TRealScopeHosted>(_host, _parent, _scopedGuardian1, _scopedGuardian2, _scopedGuardian3, _moreGuardians, scopeHostedCreatorLogic);
        }

        public TSelf After(
            ScopePrecondition precondition)
        {
            // Resolves to the parameterless-precondition overload, which only receives the scope's
            // invalidation token and ignores the entities and hosted object.
            return SetScopePrecondition(WrapPrecondition(precondition));
        }

        protected TSelf SetScopePrecondition(
            ScopePreconditionLogic<T1, T2, T3, TScopeHosted> logic)
        {
            CheckUnused();
            // A second precondition would silently replace the first, so a repeated After fails
            // here instead.
            Check.True(_scopePreconditionLogic is null, "After() cannot be called twice");
            _scopePreconditionLogic = logic;
            // The TSelf constraint guarantees this cast matches the derived builder that called
            // it.
            return (TSelf)this;
        }

        /// <summary>
        /// The action is wrapped while the arguments are evaluated, so a null action or too few
        /// guardians throws before CheckUnused runs, and the builder stays unused.
        /// </summary>
        public BuiltScope BlockingCall(ScopedAction action, string name, string callerFilePath, string callerMemberName, int callerLineNumber)
        {
            // The raw delegate is passed alongside its wrapper only so ScopeNamer can derive a
            // name from it, together with the explicit name and caller information.
            return BuildOperationScope(WrapAction(action), action, name, callerFilePath, callerMemberName, callerLineNumber);
        }

        public BuiltScope AsyncCall(ScopedAsyncAction action, string name, string callerFilePath, string callerMemberName, int callerLineNumber)
        {
            return BuildOperationScope(WrapAsyncAction(action), action, name, callerFilePath, callerMemberName, callerLineNumber);
        }

        public BuiltScope<TResult> BlockingReturn<TResult>(ScopedFunction<TResult> function, string name, string callerFilePath, string callerMemberName, int callerLineNumber)
        {
            return BuildOperationScope(WrapFunction(function), function, name, callerFilePath, callerMemberName, callerLineNumber);
        }

        public BuiltScope<TResult> AsyncReturn<TResult>(ScopedAsyncFunction<TResult> function, string name, string callerFilePath, string callerMemberName, int callerLineNumber)
        {
            return BuildOperationScope(WrapAsyncFunction(function), function, name, callerFilePath, callerMemberName, callerLineNumber);
        }

        /// <summary>
        /// Shared by all four operation entry points: it checks and marks the builder, builds the
        /// scope, then activates it.
        /// </summary>
        protected BuiltScope<TResult> BuildOperationScope<TResult>(ScopeOperationLogic<T1, T2, T3, TScopeHosted, TResult> operationLogic, Delegate operationDel, string name, string callerFilePath, string callerMemberName, int callerLineNumber)
        {
            CheckUnused();
            _used = true;
            // Captures the current precondition, which may be null. After this point After can no
            // longer change it, because _used is already set.
            BuiltScope<TResult> result = new BuiltScope<TResult>(new BuiltScopeLogic<TResult, T1, T2, T3, TScopeHosted>(_scopedGuardian1, _scopedGuardian2, _scopedGuardian3, _scopeHostedCreatorLogic, _scopePreconditionLogic, operationLogic), ScopeNamer.Name(operationDel, name, callerFilePath, callerMemberName, callerLineNumber));
            // Activation starts only once the BuiltScope is fully constructed, and the same object
            // is returned to the caller.
            Activate(result);
            return result;
        }

        public BuiltScopedEntity<TEntity> JustProvide<TEntity>(TEntity entity, string name = null)
        {
            // No delegate and no caller location exist here, so null, null and 0 are passed; when
            // no name is given, the entity's type name from Namer is used instead.
            return BuildProviderScope(WrapDirectProvider<TEntity>(entity), null, name ?? Namer.Name<TEntity>(), null, null, 0);
        }

        public BuiltScopedEntity<TEntity> BlockingProvide<TEntity>(ScopedProvider<TEntity> provider, string name, string callerFilePath, string callerMemberName, int callerLineNumber)
        {
            return BuildProviderScope(WrapProvider<TEntity>(provider), provider, name, callerFilePath, callerMemberName, callerLineNumber);
        }

        public BuiltScopedEntity<TEntity> AsyncProvide<TEntity>(ScopedAsyncProvider<TEntity> provider, string name, string callerFilePath, string callerMemberName, int callerLineNumber)
        {
            return BuildProviderScope(WrapAsyncProvider<TEntity>(provider), provider, name, callerFilePath, callerMemberName, callerLineNumber);
        }

        public BuiltScopedEntity<TEntity> BlockingProvideFrom<TEntity>(ScopedFunction<Scoped<TEntity>> providerFunc, string name, string callerFilePath, string callerMemberName, int callerLineNumber)
        {
            // WrapFunction first adapts the function into logic that yields a Scoped<TEntity>, and
            // WrapProvideFromLogic then turns that guardian into the entity itself.
            return BuildProviderScope(WrapProvideFromLogic(WrapFunction(providerFunc)), providerFunc, name, callerFilePath, callerMemberName, callerLineNumber);
        }

        public BuiltScopedEntity<TEntity> AsyncProvideFrom<TEntity>(ScopedAsyncFunction<Scoped<TEntity>> providerFunc, string name, string callerFilePath, string callerMemberName, int callerLineNumber)
        {
            return BuildProviderScope(WrapProvideFromLogic(WrapAsyncFunction(providerFunc)), providerFunc, name, callerFilePath, callerMemberName, callerLineNumber);
        }

        /// <summary>
        /// Mirrors BuildOperationScope but returns a BuiltScopedEntity, whose logic result is the
        /// provided entity.
        /// </summary>
        protected BuiltScopedEntity<TEntity> BuildProviderScope<TEntity>(ScopeOperationLogic<T1, T2, T3, TScopeHosted, TEntity> providerLogic, Delegate providerDel, string name, string callerFilePath, string callerMemberName, int callerLineNumber)
        {
            CheckUnused();
            _used = true;
            BuiltScopedEntity<TEntity> result = new BuiltScopedEntity<TEntity>(new BuiltScopeLogic<TEntity, T1, T2, T3, TScopeHosted>(_scopedGuardian1, _scopedGuardian2, _scopedGuardian3, _scopeHostedCreatorLogic, _scopePreconditionLogic, providerLogic), ScopeNamer.Name(providerDel, name, callerFilePath, callerMemberName, callerLineNumber));
            Activate(result);
            return result;
        }

        /// <summary>
        /// Static because it depends only on the type arguments. It is called inside each Wrap
        /// helper, before any instance state is touched.
        /// </summary>
        protected static void RequireSufficientScopedGuardians(int requiredCount)
        {
            // For example, a builder with T1=Foo and T2=NA has a count of 1; wrapping a two-entity
            // delegate requires 2, and 2 <= 1 fails.
            Require.True(requiredCount <= _expectedScopedGuardianCount, $"Call requires providing {requiredCount} Scoped<T> guardian(s) to WhenActive()");
        }

        /// <summary>
        /// Adapts a three-entity creator to the uniform creator shape. The overloads below take
        /// fewer entities and discard the unused slots.
        /// </summary>
        protected static ScopeHostedCreatorLogic<T1, T2, T3, TRealScopeHosted> WrapScopeHostedCreator<TRealScopeHosted>(Func<T1, T2, T3, TRealScopeHosted> scopeHostedCreator)
        {
            RequireSufficientScopedGuardians(3);
            Require.NotNull(scopeHostedCreator);
            return (entity1, entity2, entity3) => scopeHostedCreator.Invoke(entity1, entity2, entity3);
        }

        protected static ScopeHostedCreatorLogic<T1, T2, T3, TRealScopeHosted> WrapScopeHostedCreator<TRealScopeHosted>(Func<T1, T2, TRealScopeHosted> scopeHostedCreator)
        {
            RequireSufficientScopedGuardians(2);
            Require.NotNull(scopeHostedCreator);
            return (entity1, entity2, _) => scopeHostedCreator.Invoke(entity1, entity2);
        }

        protected static ScopeHostedCreatorLogic<T1, T2, T3, TRealScopeHosted> WrapScopeHostedCreator<TRealScopeHosted>(Func<T1, TRealScopeHosted> scopeHostedCreator)
        {
            RequireSufficientScopedGuardians(1);
            Require.NotNull(scopeHostedCreator);
            return (entity1, _, _) => scopeHostedCreator.Invoke(entity1);
        }

        /// <summary>
        /// A parameterless creator needs no guardians, so there is no count check here.
        /// </summary>
        protected static ScopeHostedCreatorLogic<T1, T2, T3, TRealScopeHosted> WrapScopeHostedCreator<TRealScopeHosted>(Func<TRealScopeHosted> scopeHostedCreator)
        {
            Require.NotNull(scopeHostedCreator);
            return (_, _, _) => scopeHostedCreator.Invoke();
        }

        /// <summary>
        /// Entity-taking precondition wrappers return logic with NA in the hosted slot, because
        /// they never read the hosted object. Each one passes the scope's invalidation token as the
        /// last argument.
        /// </summary>
        protected static ScopePreconditionLogic<T1, T2, T3, NA> WrapPrecondition(ScopePrecondition<T1, T2, T3> precondition)
        {
            RequireSufficientScopedGuardians(3);
            Require.NotNull(precondition);
            return (entity1, entity2, entity3, _, scope) => precondition.Invoke(entity1, entity2, entity3, scope.InvalidationToken);
        }

        protected static ScopePreconditionLogic<T1, T2, T3, NA> WrapPrecondition(ScopePrecondition<T1, T2> precondition)
        {
            RequireSufficientScopedGuardians(2);
            Require.NotNull(precondition);
            return (entity1, entity2, _, _, scope) => precondition.Invoke(entity1, entity2, scope.InvalidationToken);
        }

        protected static ScopePreconditionLogic<T1, T2, T3, NA> WrapPrecondition(ScopePrecondition<T1> precondition)
        {
            RequireSufficientScopedGuardians(1);
            Require.NotNull(precondition);
            return (entity1, _, _, _, scope) => precondition.Invoke(entity1, scope.InvalidationToken);
        }

        /// <summary>
        /// The only precondition that receives the hosted object, so its logic keeps TScopeHosted
        /// in that slot.
        /// </summary>
        protected static ScopePreconditionLogic<T1, T2, T3, TScopeHosted> WrapPrecondition(ScopePrecondition<TScopeHosted> precondition)
        {
            Require.NotNull(precondition);
            return (_, _, _, scopeHosted, scope) => precondition.Invoke(scopeHosted, scope.InvalidationToken);
        }

        protected static ScopePreconditionLogic<T1, T2, T3, TScopeHosted> WrapPrecondition(ScopePrecondition precondition)
        {
            Require.NotNull(precondition);
            return (_, _, _, _, scope) => precondition.Invoke(scope.InvalidationToken);
        }

        /// <summary>
        /// Sync action wrappers run the action inline and return an already-completed task. An
        /// exception from the action is therefore thrown directly by the wrapper call, not stored
        /// in a faulted task.
        /// </summary>
        protected static ScopeOperationLogic<T1, T2, T3, NA, NA> WrapAction(ScopedAction<T1, T2, T3> action)
        {
            RequireSufficientScopedGuardians(3);
            Require.NotNull(action);
            return (entity1, entity2, entity3, _, _) =>
            {
                action.Invoke(entity1, entity2, entity3);
                // The null result stands for "no value", so callers that expect a result type can
                // treat actions like functions.
                return Task.FromResult<NA>(null);
            };
        }

        protected static ScopeOperationLogic<T1, T2, T3, NA, NA> WrapAction(ScopedAction<T1, T2> action)
        {
            RequireSufficientScopedGuardians(2);
            Require.NotNull(action);
            return (entity1, entity2, _, _, _) =>
            {
                action.Invoke(entity1, entity2);
                return Task.FromResult<NA>(null);
            };
        }

        protected static ScopeOperationLogic<T1, T2, T3, NA, NA> WrapAction(ScopedAction<T1> action)
        {
            RequireSufficientScopedGuardians(1);
            Require.NotNull(action);
            return (entity1, _, _, _, _) =>
            {
                action.Invoke(entity1);
                return Task.FromResult<NA>(null);
            };
        }

        protected static ScopeOperationLogic<T1, T2, T3, TScopeHosted, NA> WrapAction(ScopedAction<TScopeHosted> action)
        {
            Require.NotNull(action);
            return (_, _, _, scopeHosted, _) =>
            {
                action.Invoke(scopeHosted);
                return Task.FromResult<NA>(null);
            };
        }

        protected static ScopeOperationLogic<T1, T2, T3, TScopeHosted, NA> WrapAction(ScopedAction action)
        {
            Require.NotNull(action);
            return (_, _, _, _, _) =>
            {
                action.Invoke();
                return Task.FromResult<NA>(null);
            };
        }

        /// <summary>
        /// Async action wrappers are async lambdas, so an exception from the action ends up in the
        /// returned task. Only these async forms receive the scope's invalidation token.
        /// </summary>
        protected static ScopeOperationLogic<T1, T2, T3, NA, NA> WrapAsyncAction(ScopedAsyncAction<T1, T2, T3> action)
        {
            RequireSufficientScopedGuardians(3);
            Require.NotNull(action);
            return async (entity1, entity2, entity3, _, scope) =>
            {
                // ConfigureAwait(false) lets the continuation resume on any thread instead of the
                // caller's context.
                await action.Invoke(entity1, entity2, entity3, scope.InvalidationToken).ConfigureAwait(false);
                return null;
            };
        }

        protected static ScopeOperationLogic<T1, T2, T3, NA, NA> WrapAsyncAction(ScopedAsyncAction<T1, T2> action)
        {
            RequireSufficientScopedGuardians(2);
            Require.NotNull(action);
            return async (entity1, entity2, _, _, scope) =>
            {
                await action.Invoke(entity1, entity2, scope.InvalidationToken).ConfigureAwait(false);
                return null;
            };
        }

        protected static ScopeOperationLogic<T1, T2, T3, NA, NA> WrapAsyncAction(ScopedAsyncAction<T1> action)
        {
            RequireSufficientScopedGuardians(1);
            Require.NotNull(action);
            return async (entity1, _, _, _, scope) =>
            {
                await action.Invoke(entity1, scope.InvalidationToken).ConfigureAwait(false);
                return null;
            };
        }

        protected static ScopeOperationLogic<T1, T2, T3, TScopeHosted, NA> WrapAsyncAction(ScopedAsyncAction<TScopeHosted> action)
        {
            Require.NotNull(action);
            return async (_, _, _, scopeHosted, scope) =>
            {
                await action.Invoke(scopeHosted, scope.InvalidationToken).ConfigureAwait(false);
                return null;
            };
        }

        protected static ScopeOperationLogic<T1, T2, T3, TScopeHosted, NA> WrapAsyncAction(ScopedAsyncAction action)
        {
            Require.NotNull(action);
            return async (_, _, _, _, scope) =>
            {
                await action.Invoke(scope.InvalidationToken).ConfigureAwait(false);
                return null;
            };
        }

        /// <summary>
        /// Sync function wrappers call the function immediately and wrap its value in a completed
        /// task; exceptions escape synchronously, as with sync actions.
        /// </summary>
        protected static ScopeOperationLogic<T1, T2, T3, NA, TResult> WrapFunction<TResult>(ScopedFunction<T1, T2, T3, TResult> function)
        {
            RequireSufficientScopedGuardians(3);
            Require.NotNull(function);
            return (entity1, entity2, entity3, _, _) => Task.FromResult(function.Invoke(entity1, entity2, entity3));
        }

        protected static ScopeOperationLogic<T1, T2, T3, NA, TResult> WrapFunction<TResult>(ScopedFunction<T1, T2, TResult> function)
        {
            RequireSufficientScopedGuardians(2);
            Require.NotNull(function);
            return (entity1, entity2, _, _, _) => Task.FromResult(function.Invoke(entity1, entity2));
        }

        protected static ScopeOperationLogic<T1, T2, T3, NA, TResult> WrapFunction<TResult>(ScopedFunction<T1, TResult> function)
        {
            RequireSufficientScopedGuardians(1);
            Require.NotNull(function);
            return (entity1, _, _, _, _) => Task.FromResult(function.Invoke(entity1));
        }

        protected static ScopeOperationLogic<T1, T2, T3, TScopeHosted, TResult> WrapFunction<TResult>(ScopedFunction<TScopeHosted, TResult> function)
        {
            Require.NotNull(function);
            return (_, _, _, scopeHosted, _) => Task.FromResult(function.Invoke(scopeHosted));
        }

        protected static ScopeOperationLogic<T1, T2, T3, TScopeHosted, TResult> WrapFunction<TResult>(ScopedFunction<TResult> function)
        {
            Require.NotNull(function);
            return (_, _, _, _, _) => Task.FromResult(function.Invoke());
        }

        /// <summary>
        /// Async function wrappers return the function's own task as is, with no async state
        /// machine. A synchronous throw inside the function therefore reaches the wrapper's caller
        /// directly.
        /// </summary>
        protected static ScopeOperationLogic<T1, T2, T3, NA, TResult> WrapAsyncFunction<TResult>(ScopedAsyncFunction<T1, T2, T3, TResult> function)
        {
            RequireSufficientScopedGuardians(3);
            Require.NotNull(function);
            return (entity1, entity2, entity3, _, scope) => function.Invoke(entity1, entity2, entity3, scope.InvalidationToken);
        }

        protected static ScopeOperationLogic<T1, T2, T3, NA, TResult> WrapAsyncFunction<TResult>(ScopedAsyncFunction<T1, T2, TResult> function)
        {
            RequireSufficientScopedGuardians(2);
            Require.NotNull(function);
            return (entity1, entity2, _, _, scope) => function.Invoke(entity1, entity2, scope.InvalidationToken);
        }

        protected static ScopeOperationLogic<T1, T2, T3, NA, TResult> WrapAsyncFunction<TResult>(ScopedAsyncFunction<T1, TResult> function)
        {
            RequireSufficientScopedGuardians(1);
            Require.NotNull(function);
            return (entity1, _, _, _, scope) => function.Invoke(entity1, scope.InvalidationToken);
        }

        protected static ScopeOperationLogic<T1, T2, T3, TScopeHosted, TResult> WrapAsyncFunction<TResult>(ScopedAsyncFunction<TScopeHosted, TResult> function)
        {
            Require.NotNull(function);
            return (_, _, _, scopeHosted, scope) => function.Invoke(scopeHosted, scope.InvalidationToken);
        }

        protected static ScopeOperationLogic<T1, T2, T3, TScopeHosted, TResult> WrapAsyncFunction<TResult>(ScopedAsyncFunction<TResult> function)
        {
            Require.NotNull(function);
            return (_, _, _, _, scope) => function.Invoke(scope.InvalidationToken);
        }

        /// <summary>
        /// Provider wrappers follow the same pattern as the function wrappers, but their result
        /// type is the provided entity.
        /// </summary>
        protected static ScopeOperationLogic<T1, T2, T3, NA, TEntity> WrapProvider<TEntity>(ScopedProvider<T1, T2, T3, TEntity> provider)
        {
            RequireSufficientScopedGuardians(3);
            Require.NotNull(provider);
            return (entity1, entity2, entity3, _, _) => Task.FromResult(provider.Invoke(entity1, entity2, entity3));
        }

        protected static ScopeOperationLogic<T1, T2, T3, NA, TEntity> WrapProvider<TEntity>(ScopedProvider<T1, T2, TEntity> provider)
        {
            RequireSufficientScopedGuardians(2);
            Require.NotNull(provider);
            return (entity1, entity2, _, _, _) => Task.FromResult(provider.Invoke(entity1, entity2));
        }

        protected static ScopeOperationLogic<T1, T2, T3, NA, TEntity> WrapProvider<TEntity>(ScopedProvider<T1, TEntity> provider)
        {
            RequireSufficientScopedGuardians(1);
            Require.NotNull(provider);
            return (entity1, _, _, _, _) => Task.FromResult(provider.Invoke(entity1));
        }

        /// <summary>
        /// The captured entity is returned unchanged every time the logic runs. It is not
        /// null-checked, unlike the delegates passed to the other wrappers.
        /// </summary>
        private static ScopeOperationLogic<T1, T2, T3, TScopeHosted, TEntity> WrapDirectProvider<TEntity>(TEntity entity)
        {
            return (_, _, _, _, _) => Task.FromResult(entity);
        }

        protected static ScopeOperationLogic<T1, T2, T3, TScopeHosted, TEntity> WrapProvider<TEntity>(ScopedProvider<TScopeHosted, TEntity> provider)
        {
            Require.NotNull(provider);
            return (_, _, _, scopeHosted, _) => Task.FromResult(provider.Invoke(scopeHosted));
        }

        protected static ScopeOperationLogic<T1, T2, T3, TScopeHosted, TEntity> WrapProvider<TEntity>(ScopedProvider<TEntity> provider)
        {
            Require.NotNull(provider);
            return (_, _, _, _, _) => Task.FromResult(provider.Invoke());
        }

        /// <summary>
        /// Async provider wrappers pass the provider's task straight through and forward the
        /// scope's invalidation token.
        /// </summary>
        protected static ScopeOperationLogic<T1, T2, T3, NA, TEntity> WrapAsyncProvider<TEntity>(ScopedAsyncProvider<T1, T2, T3, TEntity> provider)
        {
            RequireSufficientScopedGuardians(3);
            Require.NotNull(provider);
            return (entity1, entity2, entity3, _, scope) => provider.Invoke(entity1, entity2, entity3, scope.InvalidationToken);
        }

        protected static ScopeOperationLogic<T1, T2, T3, NA, TEntity> WrapAsyncProvider<TEntity>(ScopedAsyncProvider<T1, T2, TEntity> provider)
        {
            RequireSufficientScopedGuardians(2);
            Require.NotNull(provider);
            return (entity1, entity2, _, _, scope) => provider.Invoke(entity1, entity2, scope.InvalidationToken);
        }

        protected static ScopeOperationLogic<T1, T2, T3, NA, TEntity> WrapAsyncProvider<TEntity>(ScopedAsyncProvider<T1, TEntity> provider)
        {
            RequireSufficientScopedGuardians(1);
            Require.NotNull(provider);
            return (entity1, _, _, _, scope) => provider.Invoke(entity1, scope.InvalidationToken);
        }

        protected static ScopeOperationLogic<T1, T2, T3, TScopeHosted, TEntity> WrapAsyncProvider<TEntity>(ScopedAsyncProvider<TScopeHosted, TEntity> provider)
        {
            Require.NotNull(provider);
            return (_, _, _, scopeHosted, scope) => provider.Invoke(scopeHosted, scope.InvalidationToken);
        }

        protected static ScopeOperationLogic<T1, T2, T3, TScopeHosted, TEntity> WrapAsyncProvider<TEntity>(ScopedAsyncProvider<TEntity> provider)
        {
            Require.NotNull(provider);
            return (_, _, _, _, scope) => provider.Invoke(scope.InvalidationToken);
        }

        /// <summary>
        /// Turns logic that yields a guardian into logic that yields that guardian's entity, by
        /// attaching the guardian to the scope being built.
        /// </summary>
        protected static ScopeOperationLogic<T1, T2, T3, TScopeHosted, TEntity> WrapProvideFromLogic<TEntity>(ScopeOperationLogic<T1, T2, T3, TScopeHosted, Scoped<TEntity>> wrappedProviderFunc)
        {
            Require.NotNull(wrappedProviderFunc);
            return async (entity1, entity2, entity3, scopeHosted, scope) =>
            {
                // The inner logic runs first with every argument unchanged, so any entity or
                // hosted object the provider function needs is already resolved.
                Scoped<TEntity> guardian = await wrappedProviderFunc.Invoke(entity1, entity2, entity3, scopeHosted, scope).ConfigureAwait(false);
                Check.NotNull(guardian, $"Provider function for ${scope.Name} cannot return null");
                // The returned value is whatever AddGuardiansAsync yields after the guardian is
                // added to this scope; that becomes the provided entity.
                return await scope.AddGuardiansAsync(guardian).ConfigureAwait(false);
            };
        }

        /// <summary>
        /// Starts activation of the built scope with the same host, parent and guardians the
        /// builder was constructed with.
        /// </summary>
        private void Activate(IScope builtScope)
        {
            builtScope.BeginActivation(_host, _parent, _scopedGuardian1, _scopedGuardian2, _scopedGuardian3, _moreGuardians);
        }

        /// <summary>
        /// Counts how many leading type arguments are real, stopping at the first NA. For example,
        /// &lt;Foo, Bar, NA&gt; gives 2, and &lt;NA, Bar, Baz&gt; gives 0 because T1 is checked
        /// first.
        /// </summary>
        private static readonly int _expectedScopedGuardianCount = typeof(T1) == typeof(NA) ? 0 : typeof(T2) == typeof(NA) ? 1 : typeof(T3) == typeof(NA) ? 2 : 3;
    }
}
