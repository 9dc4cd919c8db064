/*
 * Each check throws an ArgumentException or a subtype of it when a precondition fails. Its message
 * comes from FailureMessage and names the failed source expression, unless the caller passes its
 * own message. NotNull returns its value, so it can wrap an assignment. False is True with the
 * condition negated.
 */
using System.Runtime.CompilerServices;
using static Google.Draroro.Utils.CheckRequireErrorMessageHandler;

namespace Google.Draroro.Utils
{
    /// <summary>
    /// Preconditions on what a caller passes in. A failure is the caller's fault, and is thrown as
    /// an <see cref="ArgumentException"/>.
    /// </summary>
    internal static class Require
    {
        internal static T NotNull<T>(T value, string? message = null,
            [CallerArgumentExpression(nameof(value))] string? expression = null)
        {
            if (value is null)
            {
                // The parameter name is the argument's source text. With no message given, the
                // message reads, for example, "Require failed: host is null".
                throw new ArgumentNullException(expression, FailureMessage(nameof(Require), message, expression + " is null"));
            }

            return value;
        }

        internal static void True(bool condition, string? message = null,
            [CallerArgumentExpression(nameof(condition))] string? expression = null)
        {
            if (!condition)
            {
                throw new ArgumentException(FailureMessage(nameof(Require), message, expression));
            }
        }

        internal static void False(bool condition, string? message = null,
            [CallerArgumentExpression(nameof(condition))] string? expression = null)
        {
            True(!condition, message, "!" + expression);
        }
    }
}
