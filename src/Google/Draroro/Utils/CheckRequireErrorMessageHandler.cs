namespace Google.Draroro.Utils
{
    /// <summary>
    /// Makes the failure messages of <see cref="Check"/> and <see cref="Require"/>.
    /// </summary>
    internal static class CheckRequireErrorMessageHandler
    {
        /// <summary>
        /// The given message, or else one naming the condition that failed.
        /// </summary>
        internal static string FailureMessage(string kind, string? message, string? condition) =>
            $"{kind} failed: {message ?? condition}";
    }
}
