using System;
using Google.Draroro.Utils;

namespace Google.Draroro.Scoping
{
    /// <summary>
    /// Picks the given name, or else derives one from the delegate and its call site.
    /// </summary>
    static class ScopeNamer
    {
        internal static string Name(
            Delegate del, string name, string callerFilePath, string callerMemberName,
            int callerLineNumber
        )
        {
            // A null or empty name falls back to a name derived from the delegate and caller info,
            // so the result is never empty unless Namer returns empty.
            return string.IsNullOrEmpty(name)
                ? Namer.Name(del, callerFilePath, callerMemberName, callerLineNumber)
                : name!;
        }
    }
}
