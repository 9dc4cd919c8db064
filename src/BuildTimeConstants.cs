/*
 * Compile-time build flags, all false, plus an application suffix string and a static read-only
 * directory field.
 */
namespace Google.Draroro.Scoping
{
    static class BuildTimeConstants
    {
        internal const bool IsEngLocal = false;
        internal const bool IsInternalBuild = false;
        internal const bool IsNexus = false;
        internal const string ApplicationSuffix = "";
        internal static readonly string FlatHomeDir;
    }
}
