using System;
using System.Diagnostics.CodeAnalysis;

namespace Google.Draroro.Scoping
{
    /// <summary>
    /// Provides extension methods for a scope.
    /// </summary>
    public static class ScopingExtensions
    {
        /// <summary>
        /// Whether the exception was raised through the invalidation token of the given scope,
        /// and that scope's invalidation has been requested.
        /// </summary>
        /// <example>
        /// To catch <see cref="OperationCanceledException"/>s, but only when the host scope is
        /// invalidated:
        /// <code>
        /// try {
        ///     await AwaitOperationViaAsyncActionAsync(scope.InvalidationToken);
        /// }
        /// catch (OperationCanceledException ex) when (ex.IsCausedByInvalidation(scope)) { }
        /// </code>
        /// </example>
        /// <param name="exception">The exception to examine.</param>
        /// <param name="scope">The scope that was passed to a method that may have been canceled.</param>
        // ReSharper disable once RedundantNameQualifier
        public static bool IsCausedByInvalidation(this OperationCanceledException exception, Scope scope)
        {
            // ReSharper disable once RedundantNameQualifier
            return exception.CancellationToken == scope.InvalidationToken && scope.InvalidationToken.IsCancellationRequested;
        }
    }
}
