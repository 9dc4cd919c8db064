using System;
using System.Threading;

namespace Google.Draroro.Scoping
{
    /// <summary>
    /// The specific exception type to throw when aborting an operation because a scope was
    /// invalidated.
    /// </summary>
    /// <remarks>
    /// When throwing, please set <see cref="InvalidationReason"/>.
    /// </remarks>
    public sealed class ScopeOperationAbortedException : OperationCanceledException
    {
        /// <summary>
        /// Creates an instance without a cancellation token.
        /// </summary>
        public ScopeOperationAbortedException() { }

        /// <summary>
        /// Creates an instance of this exception type and sets its <see cref="CancellationToken"/>
        /// to the invalidation token of the scope.
        /// </summary>
        /// <param name="scope">
        /// The scope whose invalidation aborted the operation.
        /// </param>
        public ScopeOperationAbortedException(Scope scope) : base(scope.InvalidationToken) { }

        /// <summary>
        /// E.g. <see cref="ScopeOperationCanceled"/>, <see cref="ScopeOperationCompleted"/>.
        /// <para/>
        /// Please set this when throwing.
        /// </summary>
        public IScopeInvalidationReason InvalidationReason { get; init; } = null!;
    }
}
