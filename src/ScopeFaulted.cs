/*
 * Invalidation reason that wraps the exception that faulted a scope. Its text gives the
 * exception's full type name and message.
 */
using System;
using Google.Draroro.Utils;

namespace Google.Draroro.Scoping {
    public sealed class ScopeFaulted : IScopeInvalidationReason {
        public Exception Exception { get; }

        internal ScopeFaulted(Exception exception) {
            Exception = Check.NotNull(exception);
        }

        public override string ToString() => $"fault: {Exception.GetType().FullName}: {Exception.Message}";
    }
}
