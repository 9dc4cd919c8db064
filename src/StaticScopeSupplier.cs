/*
 * Wraps a single fixed scope. On creation it attaches the scope to the host if the scope has no
 * host and is still pending. After that, the same scope is always returned, and availability
 * depends only on whether it is valid.
 */
using System.Threading;
using System.Threading.Tasks;
using Google.Draroro.Utils;

namespace Google.Draroro.Scoping
{
    /// <summary>
    /// A scope supplier that delivers the same active scope, independent of context.
    /// </summary>
    public sealed class StaticScopeSupplier<TScope> : ScopeSupplier<TScope>
        where TScope : class, IScope
    {
        readonly TScope _scope;

        internal static StaticScopeSupplier<TScope> Create(IScopeHost host, TScope scope)
        {
            Check.NotNull(host);
            Require.NotNull(scope);

            // A pending, unhosted scope starts activation here, with the host's guardian scope as
            // its only guardian.
            if (scope.Host == null && scope.IsPending)
            {
                scope.BeginActivation(host, host.GetGuardianForHostedScopes());
            }

            // An invalidated scope passes whatever its host; otherwise it must belong to this very
            // host.
            Require.True(host == scope.Host || scope.IsInvalidated,
                $"${scope.Name}'s host ${scope.Host?.Name} is not supplier's host ${host.Name}."
            );

            return new StaticScopeSupplier<TScope>(scope);
        }

        StaticScopeSupplier(TScope scope) { _scope = scope; }

        /// <inheritdoc />
        public override TScope GetCurrentScope() => _scope;

        /// <inheritdoc />
        public override Task WaitUntilAvailableAsync(CancellationToken cancellationToken)
        {
            // Does not wait: an invalid scope yields an already-faulted task immediately.
            return _scope.IsValid
                ? Task.CompletedTask
                : Task.FromException(new ScopeOperationAbortedException());
        }
    }
}
