/*
 * Each check returns its argument or throws, so a call can wrap an assignment such as _logic =
 * Check.NotNull(logic). NotNull and NotEmpty both go through True, which builds its message with
 * FailureMessage. The compiler fills each expression parameter with the argument's source text.
 */
using System.Runtime.CompilerServices;
using static Google.Draroro.Utils.CheckRequireErrorMessageHandler;

namespace Google.Draroro.Utils
{
    /// <summary>
    /// Internal invariants. A failure is this library's own fault, not its caller's, and is thrown
    /// as an <see cref="InvalidOperationException"/>.
    /// </summary>
    internal static class Check
    {
        internal static T NotNull<T>(T value, string? message = null,
            [CallerArgumentExpression(nameof(value))] string? expression = null)
        {
            // A given message replaces the generated one. With none, Check.NotNull(logic) fails as
            // "Check failed: logic is null".
            True(value is not null, message, expression + " is null");
            return value;
        }

        internal static string NotEmpty(string value,
            [CallerArgumentExpression(nameof(value))] string? expression = null)
        {
            True(!string.IsNullOrEmpty(value), expression + " is empty");
            return value;
        }

        internal static void True(bool condition, string? message = null,
            [CallerArgumentExpression(nameof(condition))] string? expression = null)
        {
            if (!condition)
            {
                throw new InvalidOperationException(FailureMessage(nameof(Check), message, expression));
            }
        }
    }
}
