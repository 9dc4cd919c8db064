using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace Google.Draroro.Utils
{
    /// <summary>
    /// Ends the program on a fault it cannot go on from.
    /// </summary>
    internal static class Fatality
    {
        /// <summary>
        /// Ends the process at once with the message. It never returns: the exception it is declared
        /// to return only lets callers write <c>throw Fatality.Finish(...)</c>.
        /// </summary>
        [DoesNotReturn]
        internal static Exception Finish(string message)
        {
            Environment.FailFast(message);
            throw new UnreachableException();
        }
    }
}
