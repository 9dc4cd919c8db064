using System.Threading;

namespace Google.Draroro.Scoping
{
    /// <summary>
    /// Invalidation reason for an operation canceled through a cancellation token.
    /// </summary>
    public sealed class ScopeOperationCanceled : IScopeInvalidationReason
    {
        /// <summary>
        /// The token through which the operation was canceled.
        /// </summary>
        public CancellationToken CancellationToken { get; }

        /// <summary>
        /// Internal so that only this library creates this reason; callers read the token to see
        /// which cancellation caused invalidation.
        /// </summary>
        internal ScopeOperationCanceled(CancellationToken cancellationToken)
        {
            CancellationToken = cancellationToken;
        }

        /// <inheritdoc />
        public override string ToString()
        {
            return nameof(ScopeOperationCanceled);
        }
    }
}
