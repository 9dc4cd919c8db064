namespace Google.Draroro.Utils
{
    internal static class LinkedCancellationToken
    {
        /// <summary>
        /// A disposable source whose <see cref="CancellationTokenSource.Token"/> is cancelled when
        /// either token is.
        /// </summary>
        internal static CancellationTokenSource Create(CancellationToken token1, CancellationToken token2) =>
            CancellationTokenSource.CreateLinkedTokenSource(token1, token2);
    }
}
