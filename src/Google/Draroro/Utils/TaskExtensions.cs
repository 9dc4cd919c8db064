namespace Google.Draroro.Utils
{
    internal static class TaskExtensions
    {
        /// <summary>
        /// Waits for the task, or throws <see cref="OperationCanceledException"/> once the token is
        /// cancelled; the task itself goes on.
        /// </summary>
        internal static Task WaitAsync(Task task, CancellationToken cancellationToken) =>
            task.WaitAsync(cancellationToken);

        /// <summary>
        /// The owner's wait for its own source: cancelling the token ends the source in cancellation,
        /// for every waiter.
        /// </summary>
        internal static async Task<T> WaitAsOwnerAsync<T>(this TaskCompletionSource<T> source,
            CancellationToken cancellationToken)
        {
            using (cancellationToken.Register(() => source.TrySetCanceled(cancellationToken)))
            {
                return await source.Task.ConfigureAwait(false);
            }
        }

        internal static bool IsSucceeded(this Task task) => task.IsCompletedSuccessfully;
    }
}
