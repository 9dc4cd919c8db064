using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Google.Draroro.Utils;

namespace Google.Draroro.Scoping
{
    /// <summary>
    /// Task-based implementation of "disposable operation" semantics.
    /// <para/>
    /// Like <see cref="System.IDisposable.Dispose"/>, invalidation is idempotent.
    /// </summary>
    public interface IScope : IScopeHost
    {
        #region Access from client

        /// <summary>
        /// The published life stage of this scope.
        /// </summary>
        ScopeLifeStage LifeStage { get; }

        /// <summary>
        /// Pending, active and invalidated map to the published ScopeLifeStage values.
        /// </summary>
        bool IsPending { get; }

        bool IsActive { get; }

        bool IsInvalidated { get; }

        /// <summary>
        /// Presumably true for pending or active scopes, not invalidated ones.
        /// </summary>
        bool IsValid { get; }

        /// <summary>
        /// Canceled when this scope is invalidated.
        /// </summary>
        CancellationToken InvalidationToken { get; }

        /// <summary>
        /// Completes when this scope is activated.
        /// </summary>
        Task WaitForActivationAsync();

        /// <summary>
        /// Completes when this scope is invalidated.
        /// </summary>
        Task WaitForInvalidationAsync();

        /// <summary>
        /// Why this scope was invalidated, if it was.
        /// </summary>
        IScopeInvalidationReason? InvalidationReason { get; }

        /// <summary>
        /// The guardian scope whose invalidation invalidated this scope, or
        /// <see langword="null"/> if there is none.
        /// </summary>
        IScope? InvalidationGuardian { get; }

        /// <summary>
        /// At which point of its life this scope was invalidated.
        /// </summary>
        ScopeInvalidatedAt InvalidationTiming { get; }

        /// <summary>
        /// Whether this scope was ever active.
        /// </summary>
        bool WasActive { get; }

        /// <summary>
        /// Looks up the reason for this scope's invalidation.
        /// </summary>
        IScopeInvalidationReason? FindInvalidationReason();

        #endregion

        #region Access from within this framework

        /// <summary>
        /// The host of this scope, which might be set before activation.
        /// </summary>
        internal IScopeHost? Host { get; }

        /// <summary>
        /// Guardians are passed as fixed optional parameters, with an array for more, to avoid
        /// allocating an array in the common cases.
        /// </summary>
        internal void BeginActivation(
            IScopeHost host,
            IScope guardian0,
            IScope? guardian1 = null,
            IScope? guardian2 = null,
            IScope? guardian3 = null,
            IScope[]? moreGuardians = null
        );

        /// <summary>
        /// The result tells the caller whether the dependent was newly added, already present, or
        /// refused because this scope is invalidated.
        /// </summary>
        internal AddDependentResult AddDependent(Scope dependent);

        internal void ProvideEntity<T>(Scoped<T> guardian, T entity);

        internal void RemoveDependent(Scope dependent);

        #endregion

        #region Invalidation

        /// <summary>
        /// Invalidates this scope with the given reason.
        /// </summary>
        void InvalidateInternal(IScopeInvalidationReason? reason);

        /// <summary>
        /// Invalidated means the guardian is already invalidated; the dependent should then be
        /// invalidated too.
        /// </summary>
        internal enum AddDependentResult
        {
            AddedPending,
            AddedActive,
            ExistingUnchanged,
            ExistingNowActive,
            Invalidated
        }

        #endregion
    }

    /// <summary>
    /// This exists to separate the part of scope semantics that are appropriate when a scope causes
    /// a level-2 dependency.
    /// </summary>
    public interface IScopeHost
    {
        /// <summary>
        /// May combine with other scopes to form debugging data about a scenario or root-of-trust
        /// path leading to the instantiation of some scope.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Returns the scope that hosted scopes get as their guardian; StaticScopeSupplier passes
        /// it to BeginActivation.
        /// </summary>
        internal IScope GetGuardianForHostedScopes();
    }

    /// <summary>
    /// Hosts that act as scopes themselves can construct objects that they host; this internal
    /// interface defines how.
    /// </summary>
    public interface IScopeHosted : IScopeHost
    {
        internal void SetHost(IScopeHost host);
    }

    /// <summary>
    /// Describes the availability of an instance of a scope to clients.
    /// </summary>
    public enum ScopeLifeStage
    {
        /// <summary>
        /// The scope has not been activated yet.
        /// </summary>
        Pending,

        /// <summary>
        /// The scope is being activated or has been activated.
        /// </summary>
        Active,

        /// <summary>
        /// The scope has been marked for invalidation, is being invalidated, or is invalidated.
        /// </summary>
        Invalidated
    }

    public enum ScopeInvalidatedAt
    {
        /// <summary>
        /// Default value when the point of invalidation was not recorded.
        /// </summary>
        Unknown,
        /// <summary>
        /// Before even trying to activate, by synchronous invalidation before adopting.
        /// </summary>
        BeforeAdoption,
        /// <summary>
        /// When trying to activate, but hadn't invalidated at time of adoption-attempt yet.
        /// </summary>
        Adoption,
        /// <summary>
        /// While its preconditions were being checked.
        /// </summary>
        Precondition,
        /// <summary>
        /// User invalidated an active (successfully constructed).
        /// </summary>
        Active
    }
}
