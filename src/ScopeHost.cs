/*
 * Lets subclasses create scopes, scope suppliers and hosted objects whose lifetime is bound to
 * this host. Each creation path passes the scope from GetGuardianForHostedScopes along as a
 * guardian, so that one scope is the common tie for everything the host makes. The WhenActive
 * overloads start a fluent chain that carries up to three typed Scoped guardians plus untyped
 * extras. The nested interfaces then allow an optional Hosting or After step before a terminal
 * call, return or provide step. Adopt and CreateScopedEntitySource begin activation of ready-made
 * scopes, and Host attaches an IScopeHosted to this host. Repeatedly and JustSupply create
 * suppliers, and the module helpers resolve modules against the guardian's invalidation token.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Google.Draroro.Utils;
using Google.Play.Games.DIUtils;

namespace Google.Draroro.Scoping
{
// A type that hosts scopes. A hosted scope's lifetime will be bound by the lifetime of the host, even if it is created 
// after the host.
public abstract class ScopeHost : IScopeHost
{
    /// <summary>
    /// Subclasses supply the scope that guards everything this host creates. Every member below
    /// calls this again at each use instead of caching the result, so whatever the subclass returns
    /// at that moment is what gets bound.
    /// </summary>
    private protected abstract IScope GetGuardianForHostedScopes();

    // Begin an IPreconditionableHostingScopeBuilder, specifying when and what host the scope will be active under along with any additional guardians.
    protected IPreconditionableHostingScopeBuilder<IScopeBuilder> WhenActive
        (params IScope[] guardians)
    {
        // With no typed guardians, all three typed slots are null and only the params array adds
        // extra guardians. Called with no arguments, that array is empty rather than null.
        return new ScopeBuilder<NA, NA, NA>(this, GetGuardianForHostedScopes(),
            scopedGuardian1: null, scopedGuardian2: null, scopedGuardian3: null, moreGuardians: guardians);
    }
    
    // Begin a ScopeBuilder<>, specifying when and what host the scope will be active under along with any additional guardians.
    protected IPreconditionableHostingScopeBuilder<T1, IScopeBuilder<T1>> WhenActive<T1>
        (Scoped<T1> guardian1, params IScope[] moreGuardians)
    {
        // The typed guardian passes through Require.NotNull before the builder gets it. The
        // untyped extras are handed over without any check in this method.
        return new ScopeBuilder<T1, NA, NA>(this, GetGuardianForHostedScopes(),
            scopedGuardian1: Require.NotNull(guardian1), scopedGuardian2: null, scopedGuardian3: null, moreGuardians);
    }
    
    // Begin a ScopeBuilder<,>, specifying when and what host the scope will be active under along with any additional guardians.
    protected IPreconditionableHostingScopeBuilder<T1, T2, IScopeBuilder<T1, T2>> WhenActive<T1, T2>
        (Scoped<T1> guardian1, Scoped<T2> guardian2, params IScope[] moreGuardians)
    {
        // Same as the one-guardian overload, but both typed guardians are checked and the third
        // typed slot stays null.
        return new ScopeBuilder<T1, T2, NA>(this, GetGuardianForHostedScopes(),
            scopedGuardian1: Require.NotNull(guardian1), scopedGuardian2: Require.NotNull(guardian2), scopedGuardian3: null, moreGuardians);
    }
    
    // Begin a ScopeBuilder<,,>, specifying when and what host the scope will be active under along with any additional guardians.
    protected IPreconditionableHostingScopeBuilder<T1, T2, T3, IScopeBuilder<T1, T2, T3>> WhenActive<T1, T2, T3>
        (Scoped<T1> guardian1, Scoped<T2> guardian2, Scoped<T3> guardian3, params IScope[] moreGuardians)
    {
        // All three typed slots are filled and checked, and anything beyond three guardians can
        // only be passed untyped through moreGuardians.
        return new ScopeBuilder<T1, T2, T3>(this, GetGuardianForHostedScopes(),
            scopedGuardian1: Require.NotNull(guardian1), scopedGuardian2: Require.NotNull(guardian2),
            scopedGuardian3: Require.NotNull(guardian3), moreGuardians);
    }

    /// <summary>
    /// Set once in the constructor. It prefixes the names of entity sources made here and appears
    /// in the self-hosting error message.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Being private protected, this constructor lets only subclasses in the same assembly derive.
    /// A null name falls back to Namer.Name(GetType()), so the runtime subclass type is named
    /// rather than ScopeHost itself.
    /// </summary>
    private protected ScopeHost(string name = null)
    {
        Name = name ?? Namer.Name(GetType());
    }
    
    // IScopeHost
    IScope IScopeHost.GetGuardianForHostedScopes()
    {
        // Forwards the explicit IScopeHost member to the abstract one. Other code can then reach
        // the guardian through the interface, while subclasses still implement only the private
        // protected method.
        return GetGuardianForHostedScopes();
    }
    
    // Begins activation of the given scope under this host and any additional guardians, and returns it as an
    // Adopted value.
    protected IAdopted<TScope> Adopt<TScope>(TScope child, params IScope[] moreGuardians)
        where TScope : class, IScope
    {
        // The child is told that this object is its host and that the host guardian bounds it. The
        // typed guardian slots are null because Adopt only takes untyped extras. The call only
        // begins activation and does not wait for it.
        child.BeginActivation(this, GetGuardianForHostedScopes(), 
            guardian1 : null, guardian2 : null, guardian3 : null, moreGuardians: moreGuardians);
        // Wraps the same child instance that was just activated, so the caller keeps a typed
        // handle to it.
        return new Adopted<TScope>(child);
    }

    // Adopt for callers outside this host, such as a Module activating itself under the top level
    // scope; the module only names the caller, and becomes neither guardian nor host of the child.
    internal IAdopted<TScope> AdoptInternal<TScope>(TScope child, IScope[] moreGuardians, IIsModule module)
        where TScope : class, IScope => Adopt(child, moreGuardians);

    /// <summary>
    /// The source gets a derived name. For example, a host named "Foo" and a Namer.Name&lt;T&gt;()
    /// of "Bar" give "Foo.SES&lt;Bar&gt;".
    /// </summary>
    protected ScopedEntitySource<T> CreateScopedEntitySource<T>(params IScope[] moreGuardians)
    {
        var scopedEntitySource = new ScopedEntitySource<T>(Name + ".SES<" + Namer.Name<T>() + ">");
        // Adopt's wrapper is discarded here; the source itself is returned, already activated
        // under this host and the extra guardians.
        Adopt(scopedEntitySource, moreGuardians);
        return scopedEntitySource;
    }
    
    // This host will take ownership of the provided IScopeHosted object.
    protected internal TScopeHosted Host<TScopeHosted>(TScopeHosted scopeHosted)
        where TScopeHosted : class, IScopeHosted
    {
        // Both checks run before SetHost, so a null argument or an attempt at self-hosting fails
        // before the object's host is touched.
        Require.NotNull(scopeHosted);
        Require.False(ReferenceEquals(this, scopeHosted), $"{Name} cannot host itself");
        // How the object records its host, and what happens if it was hosted before, is up to its
        // own SetHost implementation.
        scopeHosted.SetHost(this);
        // Returns the same instance it received, so a call can wrap a constructor inline, as in a
        // field initialised to Host(new Something()).
        return scopeHosted;
    }

# region Modules
    /// <summary>
    /// Overload for modules typed on two program-stage scope types. It only asks Modules whether
    /// the resolvable can be resolved and binds nothing to this host.
    /// </summary>
    protected bool CanResolve<TProgramStageScope, TProgramStageScope2>(IResolvable<IModule<TProgramStageScope, TProgramStageScope2>> moduleResolvable)
        where TProgramStageScope : ProgramStageScope<TProgramStageScope>, new()
        where TProgramStageScope2 : ProgramStageScope<TProgramStageScope2>, new()
    {
        return Modules.CanResolve(moduleResolvable);
    }

    /// <summary>
    /// Single program-stage scope counterpart of the overload above, also a plain forward to
    /// Modules.
    /// </summary>
    protected bool CanResolve<TProgramStageScope>(
        IResolvable<IModule<TProgramStageScope>> moduleResolvable)
        where TProgramStageScope : ProgramStageScope<TProgramStageScope>, new()
    {
        return Modules.CanResolve(moduleResolvable);
    }

    /// <summary>
    /// The second resolvable names the same module by its concrete type, which lets the result come
    /// back as TModule instead of the interface.
    /// </summary>
    protected ValueTask<TModule> ResolveAsync<TModule, TProgramStageScope, TProgramStageScope2>(
        IResolvable<IModule<TProgramStageScope, TProgramStageScope2>> moduleResolvable,
        IResolvable<TModule> sameModuleResolvable)
        where TModule : IModule<TProgramStageScope, TProgramStageScope2>
        where TProgramStageScope : ProgramStageScope<TProgramStageScope>, new()
        where TProgramStageScope2 : ProgramStageScope<TProgramStageScope2>, new()
    {
        // Reads the guardian's InvalidationToken at call time and passes it to Modules, tying the
        // resolution to the host guardian as it is at that moment.
        return Modules.ResolveAsync(moduleResolvable, sameModuleResolvable, GetGuardianForHostedScopes().InvalidationToken);
    }

    protected ValueTask<TModule> ResolveAsync<TModule, TProgramStageScope>(
        IResolvable<IModule<TProgramStageScope>> moduleResolvable,
        IResolvable<TModule> sameModuleResolvable)
        where TModule : IModule<TProgramStageScope>
        where TProgramStageScope : ProgramStageScope<TProgramStageScope>, new()
    {
        // Single program-stage scope variant; it takes the token the same way as the two-stage
        // overload.
        return Modules.ResolveAsync(moduleResolvable, sameModuleResolvable, GetGuardianForHostedScopes().InvalidationToken);
    }
# endregion Modules
    
    // Returns a supplier that always provides the given Scope.
    protected StaticScopeSupplier<Scope> JustSupply(Scope scope)
    {
        // Passes this host along with the scope so the supplier is created with a reference to its
        // host.
        return StaticScopeSupplier<Scope>.Create(this, scope);
    }
    
    // Returns a supplier that always provides the given Scoped<T>.
    protected StaticScopeSupplier<Scoped<T>> JustSupply<T>(Scoped<T> scope)
    {
        // Typed counterpart for Scoped<T>; it passes this host the same way as the untyped
        // overload.
        return StaticScopeSupplier<Scoped<T>>.Create(this, scope);
    }
    
    // Begins building rules for a RepeatScopeSupplier of scopes.
    protected IPreconditionableScopeSupplierBuilder<Scope> Repeatedly(
        RepeatScopeBuilder<BuiltScope> builder,
        string name = null,
        [CallerFilePath] string callerFilePath = null,
        [CallerMemberName] string callerMemberName = null,
        [CallerLineNumber] int callerLineNumber = 0)
    {
        // Scope.Invalidated and the caller details go to the supplier builder with this host. The
        // caller-info attributes fill the file, member and line at the call site whenever the
        // caller leaves them out.
        return new RepeatScopeSupplierBuilder<Scope>(this, Scope.Invalidated, builder, name, callerFilePath, callerMemberName, callerLineNumber);
    }
    
    // Begins building rules for a RepeatScopeSupplier of scoped entities.
    protected IPreconditionableScopeSupplierBuilder<Scoped<T>> Repeatedly<T>(
        RepeatScopeBuilder<BuiltScopedEntity<T>> builder,
        string name = null,
        [CallerFilePath] string callerFilePath = null,
        [CallerMemberName] string callerMemberName = null,
        [CallerLineNumber] int callerLineNumber = 0)
    {
        // Same as the untyped overload, but the value passed is Scoped<T>.Invalidated so it
        // matches the supplier's element type.
        return new RepeatScopeSupplierBuilder<Scoped<T>>(this, Scoped<T>.Invalidated, builder, name, callerFilePath, callerMemberName, callerLineNumber);
    }

    // A precondition which indicates that the target scope should wait for the previous scope to
    // complete invalidation.
    protected static ScopeAvailabilityPrecondition PreviousScopeCompletesInvalidation { get; } =
        new ScopeAvailabilityPrecondition(
            (IScope previousScope, CancellationToken _) => previousScope.WaitForInvalidationAsync());

    /// <summary>
    /// Adds a Hosting step in front of the terminal steps. The creator builds an IScopeHosted, and
    /// the returned builder is typed on that object, so later steps take delegates that receive it.
    /// That builder also offers After, so a precondition can still follow.
    /// </summary>
    protected internal interface IPreconditionableHostingScopeBuilder<out TScopeBuilder>
        : IPreconditionableScopeBuilder<TScopeBuilder>
        where TScopeBuilder : IScopeBuilder
    {
        IPreconditionableScopeBuilder<TScopeHosted, IScopeBuilder<TScopeHosted>> Hosting<TScopeHosted>(
            Func<TScopeHosted> scopeHostedCreator)
            where TScopeHosted : class, IScopeHosted;
    }

    /// <summary>
    /// In this variant the hosted-object creator receives the value of the first typed guardian.
    /// Because the interface also inherits the untyped Hosting overload, a creator that ignores the
    /// guardian can be passed as well.
    /// </summary>
    protected internal interface IPreconditionableHostingScopeBuilder<T1, out TScopeBuilder>
        : IPreconditionableHostingScopeBuilder<TScopeBuilder>, IPreconditionableScopeBuilder<T1, TScopeBuilder>
        where TScopeBuilder : IScopeBuilder<T1>
    {
        IPreconditionableScopeBuilder<TScopeHosted, IScopeBuilder<TScopeHosted>> Hosting<TScopeHosted>(
            Func<T1, TScopeHosted> scopeHostedCreator)
            where TScopeHosted : class, IScopeHosted;
    }

    /// <summary>
    /// Each wider interface extends the narrower one. A two-guardian chain therefore also accepts
    /// creators and terminal steps that use only the first guardian.
    /// </summary>
    protected internal interface IPreconditionableHostingScopeBuilder<T1, T2, out TScopeBuilder>
        : IPreconditionableHostingScopeBuilder<T1, TScopeBuilder>, IPreconditionableScopeBuilder<T1, T2, TScopeBuilder>
        where TScopeBuilder : IScopeBuilder<T1, T2>
    {
        IPreconditionableScopeBuilder<TScopeHosted, IScopeBuilder<TScopeHosted>> Hosting<TScopeHosted>(
            Func<T1, T2, TScopeHosted> scopeHostedCreator)
            where TScopeHosted : class, IScopeHosted;
    }

    /// <summary>
    /// The widest variant: its creator receives all three typed guardian values, and it still
    /// accepts every narrower overload through inheritance.
    /// </summary>
    protected internal interface IPreconditionableHostingScopeBuilder<T1, T2, T3, out TScopeBuilder>
        : IPreconditionableHostingScopeBuilder<T1, T2, TScopeBuilder>, IPreconditionableScopeBuilder<T1, T2, T3, TScopeBuilder>
        where TScopeBuilder : IScopeBuilder<T1, T2, T3>
    {
        IPreconditionableScopeBuilder<TScopeHosted, IScopeBuilder<TScopeHosted>> Hosting<TScopeHosted>(
            Func<T1, T2, T3, TScopeHosted> scopeHostedCreator)
            where TScopeHosted : class, IScopeHosted;
    }

    /// <summary>
    /// After adds a precondition and then hands back the terminal builder type. Since that type has
    /// no After, a chain can carry at most one precondition through this interface.
    /// </summary>
    protected internal interface IPreconditionableScopeBuilder<out TScopeBuilder> : IScopeBuilder
        where TScopeBuilder : IScopeBuilder
    {
        TScopeBuilder After(ScopePrecondition precondition);
    }

    /// <summary>
    /// The precondition's type matches the guardian count, so its logic can use the typed guardian
    /// values.
    /// </summary>
    protected internal interface IPreconditionableScopeBuilder<T1, out TScopeBuilder>
        : IPreconditionableScopeBuilder<TScopeBuilder>, IScopeBuilder<T1>
        where TScopeBuilder : IScopeBuilder<T1>
    {
        TScopeBuilder After(ScopePrecondition<T1> precondition);
    }

    /// <summary>
    /// Two-guardian form; it still inherits the single-guardian and untyped After overloads.
    /// </summary>
    protected internal interface IPreconditionableScopeBuilder<T1, T2, out TScopeBuilder>
        : IPreconditionableScopeBuilder<T1, TScopeBuilder>, IScopeBuilder<T1, T2>
        where TScopeBuilder : IScopeBuilder<T1, T2>
    {
        TScopeBuilder After(ScopePrecondition<T1, T2> precondition);
    }

    /// <summary>
    /// Three-guardian form, completing the ladder of After overloads that mirrors the Hosting
    /// ladder above.
    /// </summary>
    protected internal interface IPreconditionableScopeBuilder<T1, T2, T3, out TScopeBuilder>
        : IPreconditionableScopeBuilder<T1, T2, TScopeBuilder>, IScopeBuilder<T1, T2, T3>
        where TScopeBuilder : IScopeBuilder<T1, T2, T3>
    {
        TScopeBuilder After(ScopePrecondition<T1, T2, T3> precondition);
    }

    /// <summary>
    /// Optional first step for suppliers made by Repeatedly. It returns the plain supplier builder,
    /// which offers no further EachAvailableAfter, so at most one availability precondition is set
    /// this way.
    /// </summary>
    protected internal interface IPreconditionableScopeSupplierBuilder<TScope> : IScopeSupplierBuilder<TScope>
        where TScope : class, IScope
    {
        IScopeSupplierBuilder<TScope> EachAvailableAfter(ScopeAvailabilityPrecondition precondition);
    }

    /// <summary>
    /// Terminal steps, grouped by result. The Call forms give a BuiltScope, the Return forms give
    /// BuiltScope&lt;T&gt;, and the Provide forms give BuiltScopedEntity&lt;TEntity&gt;. The
    /// ProvideFrom forms take a delegate that returns a Scoped&lt;TEntity&gt; rather than a bare
    /// entity.
    /// </summary>
    protected internal interface IScopeBuilder
    {
        BuiltScope BlockingCall(ScopedAction action, string name = null,
            [CallerFilePath] string callerFilePath = null, [CallerMemberName] string callerMemberName = null,
            [CallerLineNumber] int callerLineNumber = 0);

        BuiltScope AsyncCall(ScopedAsyncAction action, string name = null,
            [CallerFilePath] string callerFilePath = null, [CallerMemberName] string callerMemberName = null,
            [CallerLineNumber] int callerLineNumber = 0);

        BuiltScope<T> BlockingReturn<T>(ScopedFunction<T> function, string name = null,
            [CallerFilePath] string callerFilePath = null, [CallerMemberName] string callerMemberName = null,
            [CallerLineNumber] int callerLineNumber = 0);

        BuiltScope<T> AsyncReturn<T>(ScopedAsyncFunction<T> function, string name = null,
            [CallerFilePath] string callerFilePath = null, [CallerMemberName] string callerMemberName = null,
            [CallerLineNumber] int callerLineNumber = 0);

        /// <summary>
        /// The only terminal step with no delegate and no caller-info parameters: the given entity
        /// is provided as is.
        /// </summary>
        BuiltScopedEntity<TEntity> JustProvide<TEntity>(TEntity entity, string name = null);

        BuiltScopedEntity<TEntity> BlockingProvide<TEntity>(ScopedProvider<TEntity> provider, string name = null,
            [CallerFilePath] string callerFilePath = null, [CallerMemberName] string callerMemberName = null,
            [CallerLineNumber] int callerLineNumber = 0);

        BuiltScopedEntity<TEntity> AsyncProvide<TEntity>(ScopedAsyncProvider<TEntity> provider, string name = null,
            [CallerFilePath] string callerFilePath = null, [CallerMemberName] string callerMemberName = null,
            [CallerLineNumber] int callerLineNumber = 0);

        BuiltScopedEntity<TEntity> BlockingProvideFrom<TEntity>(ScopedFunction<Scoped<TEntity>> providerFunc,
            string name = null,
            [CallerFilePath] string callerFilePath = null, [CallerMemberName] string callerMemberName = null,
            [CallerLineNumber] int callerLineNumber = 0);

        BuiltScopedEntity<TEntity> AsyncProvideFrom<TEntity>(ScopedAsyncFunction<Scoped<TEntity>> providerFunc,
            string name = null,
            [CallerFilePath] string callerFilePath = null, [CallerMemberName] string callerMemberName = null,
            [CallerLineNumber] int callerLineNumber = 0);
    }

    /// <summary>
    /// Adds delegate shapes that receive the first guardian's value. The untyped forms stay
    /// reachable through inheritance. There is no JustProvide here because a fixed value has no use
    /// for guardian arguments.
    /// </summary>
    protected internal interface IScopeBuilder<T1> : IScopeBuilder
    {
        BuiltScope BlockingCall(ScopedAction<T1> action, string name = null,
            [CallerFilePath] string callerFilePath = null, [CallerMemberName] string callerMemberName = null,
            [CallerLineNumber] int callerLineNumber = 0);

        BuiltScope AsyncCall(ScopedAsyncAction<T1> action, string name = null,
            [CallerFilePath] string callerFilePath = null, [CallerMemberName] string callerMemberName = null,
            [CallerLineNumber] int callerLineNumber = 0);

        BuiltScope<T> BlockingReturn<T>(ScopedFunction<T1, T> function, string name = null,
            [CallerFilePath] string callerFilePath = null, [CallerMemberName] string callerMemberName = null,
            [CallerLineNumber] int callerLineNumber = 0);

        BuiltScope<T> AsyncReturn<T>(ScopedAsyncFunction<T1, T> function, string name = null,
            [CallerFilePath] string callerFilePath = null, [CallerMemberName] string callerMemberName = null,
            [CallerLineNumber] int callerLineNumber = 0);

        BuiltScopedEntity<TEntity> BlockingProvide<TEntity>(ScopedProvider<T1, TEntity> provider, string name = null,
            [CallerFilePath] string callerFilePath = null, [CallerMemberName] string callerMemberName = null,
            [CallerLineNumber] int callerLineNumber = 0);

        BuiltScopedEntity<TEntity> AsyncProvide<TEntity>(ScopedAsyncProvider<T1, TEntity> provider, string name = null,
            [CallerFilePath] string callerFilePath = null, [CallerMemberName] string callerMemberName = null,
            [CallerLineNumber] int callerLineNumber = 0);

        BuiltScopedEntity<TEntity> BlockingProvideFrom<TEntity>(ScopedFunction<T1, Scoped<TEntity>> providerFunc,
            string name = null,
            [CallerFilePath] string callerFilePath = null, [CallerMemberName] string callerMemberName = null,
            [CallerLineNumber] int callerLineNumber = 0);

        BuiltScopedEntity<TEntity> AsyncProvideFrom<TEntity>(ScopedAsyncFunction<T1, Scoped<TEntity>> providerFunc,
            string name = null,
            [CallerFilePath] string callerFilePath = null, [CallerMemberName] string callerMemberName = null,
            [CallerLineNumber] int callerLineNumber = 0);
    }

    /// <summary>
    /// Two-guardian delegate shapes; the one-guardian and untyped forms are inherited.
    /// </summary>
    protected internal interface IScopeBuilder<T1, T2> : IScopeBuilder<T1>
    {
        BuiltScope BlockingCall(ScopedAction<T1, T2> action, string name = null,
            [CallerFilePath] string callerFilePath = null, [CallerMemberName] string callerMemberName = null,
            [CallerLineNumber] int callerLineNumber = 0);

        BuiltScope AsyncCall(ScopedAsyncAction<T1, T2> action, string name = null,
            [CallerFilePath] string callerFilePath = null, [CallerMemberName] string callerMemberName = null,
            [CallerLineNumber] int callerLineNumber = 0);

        BuiltScope<T> BlockingReturn<T>(ScopedFunction<T1, T2, T> function, string name = null,
            [CallerFilePath] string callerFilePath = null, [CallerMemberName] string callerMemberName = null,
            [CallerLineNumber] int callerLineNumber = 0);

        BuiltScope<T> AsyncReturn<T>(ScopedAsyncFunction<T1, T2, T> function, string name = null,
            [CallerFilePath] string callerFilePath = null, [CallerMemberName] string callerMemberName = null,
            [CallerLineNumber] int callerLineNumber = 0);

        BuiltScopedEntity<TEntity> BlockingProvide<TEntity>(ScopedProvider<T1, T2, TEntity> provider,
            string name = null,
            [CallerFilePath] string callerFilePath = null, [CallerMemberName] string callerMemberName = null,
            [CallerLineNumber] int callerLineNumber = 0);

        BuiltScopedEntity<TEntity> AsyncProvide<TEntity>(ScopedAsyncProvider<T1, T2, TEntity> provider,
            string name = null,
            [CallerFilePath] string callerFilePath = null, [CallerMemberName] string callerMemberName = null,
            [CallerLineNumber] int callerLineNumber = 0);

        BuiltScopedEntity<TEntity> BlockingProvideFrom<TEntity>(
            ScopedFunction<T1, T2, Scoped<TEntity>> providerFunc, string name = null,
            [CallerFilePath] string callerFilePath = null, [CallerMemberName] string callerMemberName = null,
            [CallerLineNumber] int callerLineNumber = 0);

        BuiltScopedEntity<TEntity> AsyncProvideFrom<TEntity>(
            ScopedAsyncFunction<T1, T2, Scoped<TEntity>> providerFunc, string name = null,
            [CallerFilePath] string callerFilePath = null, [CallerMemberName] string callerMemberName = null,
            [CallerLineNumber] int callerLineNumber = 0);
    }

    /// <summary>
    /// Three-guardian delegate shapes, the last level of the builder ladder.
    /// </summary>
    protected internal interface IScopeBuilder<T1, T2, T3> : IScopeBuilder<T1, T2>
    {
        BuiltScope BlockingCall(ScopedAction<T1, T2, T3> action, string name = null,
            [CallerFilePath] string callerFilePath = null, [CallerMemberName] string callerMemberName = null,
            [CallerLineNumber] int callerLineNumber = 0);

        BuiltScope AsyncCall(ScopedAsyncAction<T1, T2, T3> action, string name = null,
            [CallerFilePath] string callerFilePath = null, [CallerMemberName] string callerMemberName = null,
            [CallerLineNumber] int callerLineNumber = 0);

        BuiltScope<T> BlockingReturn<T>(ScopedFunction<T1, T2, T3, T> function, string name = null,
            [CallerFilePath] string callerFilePath = null, [CallerMemberName] string callerMemberName = null,
            [CallerLineNumber] int callerLineNumber = 0);

        BuiltScope<T> AsyncReturn<T>(ScopedAsyncFunction<T1, T2, T3, T> function, string name = null,
            [CallerFilePath] string callerFilePath = null, [CallerMemberName] string callerMemberName = null,
            [CallerLineNumber] int callerLineNumber = 0);

        BuiltScopedEntity<TEntity> BlockingProvide<TEntity>(ScopedProvider<T1, T2, T3, TEntity> provider,
            string name = null,
            [CallerFilePath] string callerFilePath = null, [CallerMemberName] string callerMemberName = null,
            [CallerLineNumber] int callerLineNumber = 0);

        BuiltScopedEntity<TEntity> AsyncProvide<TEntity>(ScopedAsyncProvider<T1, T2, T3, TEntity> provider,
            string name = null,
            [CallerFilePath] string callerFilePath = null, [CallerMemberName] string callerMemberName = null,
            [CallerLineNumber] int callerLineNumber = 0);

        BuiltScopedEntity<TEntity> BlockingProvideFrom<TEntity>(
            ScopedFunction<T1, T2, T3, Scoped<TEntity>> providerFunc, string name = null,
            [CallerFilePath] string callerFilePath = null, [CallerMemberName] string callerMemberName = null,
            [CallerLineNumber] int callerLineNumber = 0);

        BuiltScopedEntity<TEntity> AsyncProvideFrom<TEntity>(
            ScopedAsyncFunction<T1, T2, T3, Scoped<TEntity>> providerFunc, string name = null,
            [CallerFilePath] string callerFilePath = null, [CallerMemberName] string callerMemberName = null,
            [CallerLineNumber] int callerLineNumber = 0);
    }

    /// <summary>
    /// Ends a supplier chain. Both methods build the same RepeatScopeSupplier type and differ only
    /// in which method the caller picks.
    /// </summary>
    protected internal interface IScopeSupplierBuilder<TScope>
        where TScope : class, IScope
    {
        RepeatScopeSupplier<TScope> Greedily();

        RepeatScopeSupplier<TScope> Lazily();
    }
}
}
