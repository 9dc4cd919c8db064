/*
 * Base for single-use scope builders. A builder holds a host, its guardian scopes, up to two typed
 * guardians and a creator for the hosted object, and it may also hold a precondition. Each
 * terminal method adapts a user delegate to one four-argument logic shape that returns a Task,
 * packs it with the builder's state into a BuiltScopeLogic, names the scope and starts its
 * activation on the host. The _used flag makes the first terminal call or hosting conversion the
 * last operation allowed. After() must come before a terminal call, and a hosting conversion must
 * come before After().
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Google.Draroro.Utils;

namespace Google.Draroro.Scoping
{
    /// <summary>
    /// <para>
    /// Base for the types that allow specifying the rest of the parameters for a dependent scope.
    /// You can think of such types as "incomplete scopes" - a scope that lacks its invalidation preconditions,
    /// has opinions on what its guardians should be, and does not specify what action to do when invalidated.
    /// The final operations of calling <see cref="BlockingCall(ScopedAction, string, string, string, int)"/> or
    /// <see cref="AsyncCall(ScopedAsyncAction, string, string, string, int)"/> closes these incomplete scopes, returning
    /// "complete scopes" that are activated after the creation of the incomplete scopes.
    /// </para>
    /// </summary>
    internal abstract class ScopeBuilderBase<T1, T2, TScopeHosted, TSelf>
        where TScopeHosted : ScopeHosted
        where TSelf : ScopeBuilderBase<T1, T2, TScopeHosted, TSelf>
    {
        /// <summary>
        /// Derived once per closed generic type from which type arguments are the NA marker. For
        /// example, T1=int and T2=NA gives 1, T1=int and T2=string gives 2, and T1=NA gives 0
        /// whatever T2 is.
        /// </summary>
        private static readonly int _expectedScopedGuardianCount = typeof(T1) == typeof(NA) ? 0 : typeof(T2) == typeof(NA) ? 1 : 2;

        private readonly ScopeHost _host;
        /// <summary>
        /// The full guardian list goes to BeginActivation. The two typed guardians below go
        /// separately into each BuiltScopeLogic.
        /// </summary>
        private readonly Scope[] _allGuardians;
        private readonly Scoped<T1> _scopedGuardian1;
        private readonly Scoped<T2> _scopedGuardian2;

        /// <summary>
        /// Not null-checked here. It is passed as is into every BuiltScopeLogic that this builder
        /// creates.
        /// </summary>
        private readonly ScopeHostedCreatorLogic<T1, T2, TScopeHosted> _scopeHostedCreatorLogic;

        /// <summary>
        /// Stays null until After() or a derived-class call to SetScopePrecondition, and it can be
        /// set at most once.
        /// </summary>
        private ScopePreconditionLogic<T1, T2, TScopeHosted>? _scopePreconditionLogic;
        /// <summary>
        /// Becomes true on the first terminal build or hosting conversion. After that, CheckUnused
        /// fails every further builder operation.
        /// </summary>
        private bool _used;

        protected ScopeBuilderBase(
            ScopeHost host, Scope[] allGuardians,
            Scoped<T1> scopedGuardian1, Scoped<T2> scopedGuardian2,
            ScopeHostedCreatorLogic<T1, T2, TScopeHosted> scopeHostedCreatorLogic)
        {
            _host = Require.NotNull(host);
            _allGuardians = Require.NotNull(allGuardians);
            // A typed guardian must be non-null only when the type arguments say its slot is used.
            // An unused slot keeps whatever value was passed, including null.
            _scopedGuardian1 = _expectedScopedGuardianCount >= 1
                ? Require.NotNull(scopedGuardian1)
                : scopedGuardian1;
            _scopedGuardian2 = _expectedScopedGuardianCount >= 2
                ? Require.NotNull(scopedGuardian2)
                : scopedGuardian2;
            _scopeHostedCreatorLogic = scopeHostedCreatorLogic;
        }

        /// <summary>
        /// Guards every state-changing entry point, so a builder can never yield two scopes.
        /// </summary>
        protected void CheckUnused() => Check.True(!_used, "This ScopeBuilder is already used.");

        /// <summary>
        /// Consumes this builder, and the hosting builder takes over the same host and guardians. A
        /// precondition is set on the hosting builder, so one already set here fails the call.
        /// </summary>
        protected HostingScopeBuilder<T1, T2, TRealScopeHosted> ToHostingScopeBuilder<TRealScopeHosted>(
            ScopeHostedCreatorLogic<T1, T2, TRealScopeHosted> scopeHostedCreatorLogic)
            where TRealScopeHosted : ScopeHosted
        {
            // Both checks run before _used is set. If one of them fails, the builder stays usable.
            CheckUnused();
            Check.True(_scopePreconditionLogic == null, "Hosting() cannot follow After()");
            _used = true;
            // The new builder gets the same host and guardians but a creator for a different
            // hosted type. This builder's own creator is dropped.
            return new HostingScopeBuilder<T1, T2, TRealScopeHosted>(_host, _allGuardians, _scopedGuardian1, _scopedGuardian2, scopeHostedCreatorLogic);
        }

        /// <summary>
        /// Handles only the overload that takes no guardian and no hosted value. The typed
        /// precondition wrappers are reached through SetScopePrecondition from derived builders.
        /// </summary>
        public TSelf After(ScopePrecondition precondition) =>
            SetScopePrecondition(WrapPrecondition(precondition));

        /// <summary>
        /// Setting a precondition does not consume the builder, so a terminal call can still
        /// follow. It returns this cast to TSelf, so chained calls keep the derived builder type.
        /// </summary>
        protected TSelf SetScopePrecondition(ScopePreconditionLogic<T1, T2, TScopeHosted> logic)
        {
            CheckUnused();
            Check.True(_scopePreconditionLogic == null, "After() cannot be called twice");
            _scopePreconditionLogic = logic;
            return (TSelf)this;
        }

        public BuiltScope BlockingCall(ScopedAction action, string name, string callerFilePath, string callerMemberName, int callerLineNumber) =>
            BuildOperationScope(WrapAction(action), action, name, callerFilePath, callerMemberName, callerLineNumber);

        public BuiltScope AsyncCall(ScopedAsyncAction action, string name, string callerFilePath, string callerMemberName, int callerLineNumber) =>
            BuildOperationScope(WrapAsyncAction(action), action, name, callerFilePath, callerMemberName, callerLineNumber);

        public BuiltScope<TResult> BlockingReturn<TResult>(ScopedFunction<TResult> function, string name, string callerFilePath, string callerMemberName, int callerLineNumber) =>
            BuildOperationScope(WrapFunction(function), function, name, callerFilePath, callerMemberName, callerLineNumber);

        public BuiltScope<TResult> AsyncReturn<TResult>(ScopedAsyncFunction<TResult> function, string name, string callerFilePath, string callerMemberName, int callerLineNumber) =>
            BuildOperationScope(WrapAsyncFunction(function), function, name, callerFilePath, callerMemberName, callerLineNumber);

        /// <summary>
        /// Shared by the call and return methods. _used is set before the scope is built, so an
        /// exception during construction still leaves the builder consumed. The original delegate
        /// is passed only for naming; the wrapped logic is what runs. The scope is returned right
        /// after BeginActivation is invoked with the guardians and host.
        /// </summary>
        protected BuiltScope<TResult> BuildOperationScope<TResult>(ScopeOperationLogic<T1, T2, TScopeHosted, TResult> operationLogic,
            Delegate operationDel, string name, string callerFilePath, string callerMemberName, int callerLineNumber)
        {
            CheckUnused();
            _used = true;
            var scope = new BuiltScope<TResult>(
                new BuiltScopeLogic<TResult, T1, T2, TScopeHosted>(_scopedGuardian1, _scopedGuardian2, _scopeHostedCreatorLogic, _scopePreconditionLogic, operationLogic),
                ScopeNamer.Name(operationDel, name, callerFilePath, callerMemberName, callerLineNumber));
            scope.BeginActivation(_allGuardians, _host);
            return scope;
        }

        /// <summary>
        /// Skips delegate wrapping. The lambda captures the entity, so every run of the logic
        /// yields that same instance. With no delegate or caller info (null, null, 0), the name
        /// defaults to Namer.Name&lt;TEntity&gt;() unless one is given.
        /// </summary>
        public BuiltScopedEntity<TEntity> JustProvide<TEntity>(TEntity entity, string name = null) =>
            BuildProviderScope(new ScopeOperationLogic<T1, T2, TScopeHosted, TEntity>((_, _, _, _) => Task.FromResult(entity)), null, name ?? Namer.Name<TEntity>(), null, null, 0);

        public BuiltScopedEntity<TEntity> Provide<TEntity>(ScopedProvider<TEntity> provider, string name, string callerFilePath, string callerMemberName, int callerLineNumber) =>
            BuildProviderScope(WrapProvider(provider), provider, name, callerFilePath, callerMemberName, callerLineNumber);

        public BuiltScopedEntity<TEntity> Provide<TEntity>(ScopedAsyncProvider<TEntity> provider, string name, string callerFilePath, string callerMemberName, int callerLineNumber) =>
            BuildProviderScope(WrapAsyncProvider(provider), provider, name, callerFilePath, callerMemberName, callerLineNumber);

        /// <summary>
        /// Follows the same consume, build, name and activate order as BuildOperationScope, but
        /// yields a BuiltScopedEntity whose value is the provider's result.
        /// </summary>
        protected BuiltScopedEntity<TEntity> BuildProviderScope<TEntity>(ScopeOperationLogic<T1, T2, TScopeHosted, TEntity> providerLogic,
            Delegate providerDel, string name, string callerFilePath, string callerMemberName, int callerLineNumber)
        {
            CheckUnused();
            _used = true;
            var scope = new BuiltScopedEntity<TEntity>(
                new BuiltScopeLogic<TEntity, T1, T2, TScopeHosted>(_scopedGuardian1, _scopedGuardian2, _scopeHostedCreatorLogic, _scopePreconditionLogic, providerLogic),
                ScopeNamer.Name(providerDel, name, callerFilePath, callerMemberName, callerLineNumber));
            scope.BeginActivation(_allGuardians, _host);
            return scope;
        }

        /// <summary>
        /// The function returns a Scoped&lt;TEntity&gt; rather than an entity. WrapProvideFromLogic
        /// turns that into the provided entity by adding the returned scope as a guardian.
        /// </summary>
        public BuiltScopedEntity<TEntity> BlockingProvideFrom<TEntity>(ScopedFunction<Scoped<TEntity>> providerFunc, string name, string callerFilePath, string callerMemberName, int callerLineNumber) =>
            BuildProviderScope(WrapProvideFromLogic(WrapFunction(providerFunc)), providerFunc, name, callerFilePath, callerMemberName, callerLineNumber);

        public BuiltScopedEntity<TEntity> AsyncProvideFrom<TEntity>(ScopedAsyncFunction<Scoped<TEntity>> providerFunc, string name, string callerFilePath, string callerMemberName, int callerLineNumber) =>
            BuildProviderScope(WrapProvideFromLogic(WrapAsyncFunction(providerFunc)), providerFunc, name, callerFilePath, callerMemberName, callerLineNumber);

        /// <summary>
        /// Compares against the type-derived count. For example, with T2=NA the count is 1, so
        /// wrapping a two-guardian delegate asks for 2 &gt; 1 and fails. Zero-guardian wrappers
        /// skip this check.
        /// </summary>
        protected static void RequireSufficientScopedGuardians(int requiredCount) =>
            Require.True(requiredCount <= _expectedScopedGuardianCount, $"Call requires providing {requiredCount} Scoped<T> guardian(s) to WhenActive()");

        /// <summary>
        /// Each of the three creator overloads adapts a narrower factory to the (T1, T2) shape and
        /// ignores arguments it does not take. This one uses both guardian values, so it needs two.
        /// </summary>
        protected static ScopeHostedCreatorLogic<T1, T2, TRealScopeHosted> WrapScopeHostedCreator<TRealScopeHosted>(Func<T1, T2, TRealScopeHosted> scopeHostedCreator)
        {
            RequireSufficientScopedGuardians(2);
            Require.NotNull(scopeHostedCreator);
            // The method-group conversion reuses the Func's Invoke as the creator logic without an
            // extra lambda.
            return scopeHostedCreator.Invoke;
        }

        /// <summary>
        /// Only the first guardian value reaches the factory, and the second is discarded.
        /// </summary>
        protected static ScopeHostedCreatorLogic<T1, T2, TRealScopeHosted> WrapScopeHostedCreator<TRealScopeHosted>(Func<T1, TRealScopeHosted> scopeHostedCreator)
        {
            RequireSufficientScopedGuardians(1);
            Require.NotNull(scopeHostedCreator);
            return (entity1, _) => scopeHostedCreator(entity1);
        }

        /// <summary>
        /// Needs no guardians, so there is no count check. Both guardian values are ignored.
        /// </summary>
        protected static ScopeHostedCreatorLogic<T1, T2, TRealScopeHosted> WrapScopeHostedCreator<TRealScopeHosted>(Func<TRealScopeHosted> scopeHostedCreator)
        {
            Require.NotNull(scopeHostedCreator);
            return (_, _) => scopeHostedCreator();
        }

        /// <summary>
        /// The guardian-based precondition wrappers produce logic whose hosted slot is NA.
        /// SetScopePrecondition takes logic typed on TScopeHosted, so these compile there only for
        /// builders whose TScopeHosted is NA. Every precondition receives the scope's
        /// InvalidationToken.
        /// </summary>
        protected static ScopePreconditionLogic<T1, T2, NA> WrapPrecondition(ScopePrecondition<T1, T2> precondition)
        {
            RequireSufficientScopedGuardians(2);
            Require.NotNull(precondition);
            return (entity1, entity2, _, scope) => precondition(entity1, entity2, scope.InvalidationToken);
        }

        /// <summary>
        /// Passes the first guardian value and the token. The second value and the hosted value are
        /// ignored.
        /// </summary>
        protected static ScopePreconditionLogic<T1, T2, NA> WrapPrecondition(ScopePrecondition<T1> precondition)
        {
            RequireSufficientScopedGuardians(1);
            Require.NotNull(precondition);
            return (entity1, _, _, scope) => precondition(entity1, scope.InvalidationToken);
        }

        /// <summary>
        /// Passes the hosted object and the token. The guardian values are not checked for or used.
        /// </summary>
        protected static ScopePreconditionLogic<T1, T2, TScopeHosted> WrapPrecondition(ScopePrecondition<TScopeHosted> precondition)
        {
            Require.NotNull(precondition);
            return (_, _, scopeHosted, scope) => precondition(scopeHosted, scope.InvalidationToken);
        }

        /// <summary>
        /// The token is the only input, and no guardian count is required.
        /// </summary>
        protected static ScopePreconditionLogic<T1, T2, TScopeHosted> WrapPrecondition(ScopePrecondition precondition)
        {
            Require.NotNull(precondition);
            return (_, _, _, scope) => precondition(scope.InvalidationToken);
        }

        /// <summary>
        /// The sync action wrappers are plain lambdas. They run the action inline, and an exception
        /// it throws escapes synchronously instead of becoming a faulted task. On success they
        /// return a completed task holding a null NA.
        /// </summary>
        protected static ScopeOperationLogic<T1, T2, NA, NA> WrapAction(ScopedAction<T1, T2> action)
        {
            RequireSufficientScopedGuardians(2);
            Require.NotNull(action);
            return (entity1, entity2, _, __) =>
            {
                action(entity1, entity2);
                return Task.FromResult<NA>(null);
            };
        }

        /// <summary>
        /// Same pattern with one guardian value. The other three arguments are discarded.
        /// </summary>
        protected static ScopeOperationLogic<T1, T2, NA, NA> WrapAction(ScopedAction<T1> action)
        {
            RequireSufficientScopedGuardians(1);
            Require.NotNull(action);
            return (entity1, _, __, ___) =>
            {
                action(entity1);
                return Task.FromResult<NA>(null);
            };
        }

        /// <summary>
        /// Passes only the hosted object. The guardian count is not checked because no guardian
        /// value is read.
        /// </summary>
        protected static ScopeOperationLogic<T1, T2, TScopeHosted, NA> WrapAction(ScopedAction<TScopeHosted> action)
        {
            Require.NotNull(action);
            return (_, __, scopeHosted, ___) =>
            {
                action(scopeHosted);
                return Task.FromResult<NA>(null);
            };
        }

        /// <summary>
        /// Runs the action with no arguments, then completes with null.
        /// </summary>
        protected static ScopeOperationLogic<T1, T2, TScopeHosted, NA> WrapAction(ScopedAction action)
        {
            Require.NotNull(action);
            return (_, __, ___, ____) =>
            {
                action();
                return Task.FromResult<NA>(null);
            };
        }

        /// <summary>
        /// The async action wrappers are async lambdas, so failures surface as faulted tasks.
        /// ConfigureAwait(false) lets the continuation run without the captured context. The null
        /// return fills the NA result.
        /// </summary>
        protected static ScopeOperationLogic<T1, T2, NA, NA> WrapAsyncAction(ScopedAsyncAction<T1, T2> action)
        {
            RequireSufficientScopedGuardians(2);
            Require.NotNull(action);
            return async (entity1, entity2, _, scope) =>
            {
                await action(entity1, entity2, scope.InvalidationToken).ConfigureAwait(false);
                return null;
            };
        }

        /// <summary>
        /// Forwards the first guardian value and the invalidation token, then yields null once the
        /// action's task completes.
        /// </summary>
        protected static ScopeOperationLogic<T1, T2, NA, NA> WrapAsyncAction(ScopedAsyncAction<T1> action)
        {
            RequireSufficientScopedGuardians(1);
            Require.NotNull(action);
            return async (entity1, _, __, scope) =>
            {
                await action(entity1, scope.InvalidationToken).ConfigureAwait(false);
                return null;
            };
        }

        /// <summary>
        /// Forwards the hosted object and the token. No guardian value is read.
        /// </summary>
        protected static ScopeOperationLogic<T1, T2, TScopeHosted, NA> WrapAsyncAction(ScopedAsyncAction<TScopeHosted> action)
        {
            Require.NotNull(action);
            return async (_, __, scopeHosted, scope) =>
            {
                await action(scopeHosted, scope.InvalidationToken).ConfigureAwait(false);
                return null;
            };
        }

        /// <summary>
        /// Only the token is passed to the action.
        /// </summary>
        protected static ScopeOperationLogic<T1, T2, TScopeHosted, NA> WrapAsyncAction(ScopedAsyncAction action)
        {
            Require.NotNull(action);
            return async (_, __, ___, scope) =>
            {
                await action(scope.InvalidationToken).ConfigureAwait(false);
                return null;
            };
        }

        /// <summary>
        /// The sync function wrappers call the function when the logic is invoked and wrap its
        /// result in an already-completed task. Exceptions are thrown synchronously, as in the sync
        /// action wrappers.
        /// </summary>
        protected static ScopeOperationLogic<T1, T2, NA, TResult> WrapFunction<TResult>(ScopedFunction<T1, T2, TResult> function)
        {
            RequireSufficientScopedGuardians(2);
            Require.NotNull(function);
            return (entity1, entity2, _, __) => Task.FromResult(function(entity1, entity2));
        }

        /// <summary>
        /// Only the first guardian value is passed to the function.
        /// </summary>
        protected static ScopeOperationLogic<T1, T2, NA, TResult> WrapFunction<TResult>(ScopedFunction<T1, TResult> function)
        {
            RequireSufficientScopedGuardians(1);
            Require.NotNull(function);
            return (entity1, _, __, ___) => Task.FromResult(function(entity1));
        }

        /// <summary>
        /// The function sees only the hosted object.
        /// </summary>
        protected static ScopeOperationLogic<T1, T2, TScopeHosted, TResult> WrapFunction<TResult>(ScopedFunction<TScopeHosted, TResult> function)
        {
            Require.NotNull(function);
            return (_, __, scopeHosted, ___) => Task.FromResult(function(scopeHosted));
        }

        /// <summary>
        /// The function takes no inputs. Its result alone becomes the task value.
        /// </summary>
        protected static ScopeOperationLogic<T1, T2, TScopeHosted, TResult> WrapFunction<TResult>(ScopedFunction<TResult> function)
        {
            Require.NotNull(function);
            return (_, __, ___, ____) => Task.FromResult(function());
        }

        /// <summary>
        /// The async function wrappers return the function's own task directly, without an extra
        /// async state machine. Only the token is added as an argument.
        /// </summary>
        protected static ScopeOperationLogic<T1, T2, NA, TResult> WrapAsyncFunction<TResult>(ScopedAsyncFunction<T1, T2, TResult> function)
        {
            RequireSufficientScopedGuardians(2);
            Require.NotNull(function);
            return (entity1, entity2, _, scope) => function(entity1, entity2, scope.InvalidationToken);
        }

        /// <summary>
        /// Passes the first guardian value and the token straight through.
        /// </summary>
        protected static ScopeOperationLogic<T1, T2, NA, TResult> WrapAsyncFunction<TResult>(ScopedAsyncFunction<T1, TResult> function)
        {
            RequireSufficientScopedGuardians(1);
            Require.NotNull(function);
            return (entity1, _, __, scope) => function(entity1, scope.InvalidationToken);
        }

        /// <summary>
        /// Passes the hosted object and the token straight through.
        /// </summary>
        protected static ScopeOperationLogic<T1, T2, TScopeHosted, TResult> WrapAsyncFunction<TResult>(ScopedAsyncFunction<TScopeHosted, TResult> function)
        {
            Require.NotNull(function);
            return (_, __, scopeHosted, scope) => function(scopeHosted, scope.InvalidationToken);
        }

        /// <summary>
        /// Only the token reaches the function.
        /// </summary>
        protected static ScopeOperationLogic<T1, T2, TScopeHosted, TResult> WrapAsyncFunction<TResult>(ScopedAsyncFunction<TResult> function)
        {
            Require.NotNull(function);
            return (_, __, ___, scope) => function(scope.InvalidationToken);
        }

        /// <summary>
        /// The provider wrappers mirror the function wrappers. A sync provider's value is wrapped
        /// with Task.FromResult, so the provided entity is exactly what the provider returned.
        /// </summary>
        protected static ScopeOperationLogic<T1, T2, NA, TEntity> WrapProvider<TEntity>(ScopedProvider<T1, T2, TEntity> provider)
        {
            RequireSufficientScopedGuardians(2);
            Require.NotNull(provider);
            return (entity1, entity2, _, __) => Task.FromResult(provider(entity1, entity2));
        }

        /// <summary>
        /// Same as above, using only the first guardian value.
        /// </summary>
        protected static ScopeOperationLogic<T1, T2, NA, TEntity> WrapProvider<TEntity>(ScopedProvider<T1, TEntity> provider)
        {
            RequireSufficientScopedGuardians(1);
            Require.NotNull(provider);
            return (entity1, _, __, ___) => Task.FromResult(provider(entity1));
        }

        /// <summary>
        /// Builds the entity from the hosted object alone.
        /// </summary>
        protected static ScopeOperationLogic<T1, T2, TScopeHosted, TEntity> WrapProvider<TEntity>(ScopedProvider<TScopeHosted, TEntity> provider)
        {
            Require.NotNull(provider);
            return (_, __, scopeHosted, ___) => Task.FromResult(provider(scopeHosted));
        }

        /// <summary>
        /// Takes no inputs, so nothing about guardians is required.
        /// </summary>
        protected static ScopeOperationLogic<T1, T2, TScopeHosted, TEntity> WrapProvider<TEntity>(ScopedProvider<TEntity> provider)
        {
            Require.NotNull(provider);
            return (_, __, ___, ____) => Task.FromResult(provider());
        }

        /// <summary>
        /// The async provider wrappers hand back the provider's task unchanged, with the
        /// invalidation token passed in.
        /// </summary>
        protected static ScopeOperationLogic<T1, T2, NA, TEntity> WrapAsyncProvider<TEntity>(ScopedAsyncProvider<T1, T2, TEntity> provider)
        {
            RequireSufficientScopedGuardians(2);
            Require.NotNull(provider);
            return (entity1, entity2, _, scope) => provider(entity1, entity2, scope.InvalidationToken);
        }

        /// <summary>
        /// One-guardian variant. The second guardian and the hosted value are dropped.
        /// </summary>
        protected static ScopeOperationLogic<T1, T2, NA, TEntity> WrapAsyncProvider<TEntity>(ScopedAsyncProvider<T1, TEntity> provider)
        {
            RequireSufficientScopedGuardians(1);
            Require.NotNull(provider);
            return (entity1, _, __, scope) => provider(entity1, scope.InvalidationToken);
        }

        /// <summary>
        /// Hosted-object variant. No guardian count is required.
        /// </summary>
        protected static ScopeOperationLogic<T1, T2, TScopeHosted, TEntity> WrapAsyncProvider<TEntity>(ScopedAsyncProvider<TScopeHosted, TEntity> provider)
        {
            Require.NotNull(provider);
            return (_, __, scopeHosted, scope) => provider(scopeHosted, scope.InvalidationToken);
        }

        /// <summary>
        /// Token-only variant.
        /// </summary>
        protected static ScopeOperationLogic<T1, T2, TScopeHosted, TEntity> WrapAsyncProvider<TEntity>(ScopedAsyncProvider<TEntity> provider)
        {
            Require.NotNull(provider);
            return (_, __, ___, scope) => provider(scope.InvalidationToken);
        }

        /// <summary>
        /// Used only by the ProvideFrom methods. It awaits the inner logic, then rejects a null
        /// Scoped&lt;TEntity&gt; with a message naming this scope. That check must come before
        /// AddGuardiansAsync, which would otherwise receive null. The provided entity is whatever
        /// AddGuardiansAsync yields once the returned scope is added as a guardian.
        /// </summary>
        protected static ScopeOperationLogic<T1, T2, TScopeHosted, TEntity> WrapProvideFromLogic<TEntity>(ScopeOperationLogic<T1, T2, TScopeHosted, Scoped<TEntity>> wrappedProviderFunc)
        {
            Require.NotNull(wrappedProviderFunc);
            return async (entity1, entity2, scopeHosted, scope) =>
            {
                var returnedScopedEntity = await wrappedProviderFunc(entity1, entity2, scopeHosted, scope).ConfigureAwait(false);
                Check.NotNull(returnedScopedEntity, $"Provider function for {scope.Name} cannot return null");
                return await scope.AddGuardiansAsync(returnedScopedEntity).ConfigureAwait(false);
            };
        }

    }
}
