using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;

namespace Google.Draroro.Scoping
{
    /// <summary>
    /// Delegate that accepts and checks the prior scope as necessary to parametrize the construction.
    /// </summary>
    public delegate Task ScopeAvailabilityPrecondition(
        IScope? previousScope, CancellationToken cancellationToken
    );

    /// <summary>
    /// An encapsulating object that describes how to get a suitable scope of a given type (i.e. the
    /// "specification"), and optionally returns a valid scope of that type (i.e. the "delivery").
    /// Stateless.
    /// </summary>
    [SuppressMessage("ReSharper", "TypeParameterCanBeVariant")] // Except TScope (could be co/invariant)
    public abstract class ScopeSupplier<TScope> where TScope : class, IScope
    {
        /// <summary>
        /// private protected keeps subclasses inside this assembly, so the supplier kinds stay a
        /// closed set.
        /// </summary>
        private protected ScopeSupplier() { }

        /// <summary>
        /// Gets an appropriate instance of <see cref="TScope" />, done using this supplier's context (which may
        /// be global or per-host, static or dynamic depending on the subtype).
        /// </summary>
        public abstract TScope GetCurrentScope();

        /// <summary>
        /// Idempotent asynchronous method that completes when <see cref="GetCurrentScope"/> would
        /// return a scope.
        /// </summary>
        /// <param name="cancellationToken">
        /// To cancel the wait for availability.
        /// </param>
        public abstract Task WaitUntilAvailableAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Overload of <see cref="WaitUntilAvailableAsync(CancellationToken)"/> that also takes the
        /// scope the caller had before; it waits the same way.
        /// </summary>
        /// <param name="previousScope">
        /// The scope the caller previously obtained, if any.
        /// </param>
        /// <param name="cancellationToken">
        /// To cancel the wait for availability.
        /// </param>
        public Task WaitUntilAvailableAsync(IScope? previousScope, CancellationToken cancellationToken)
            => WaitUntilAvailableAsync(cancellationToken);
    }
}
