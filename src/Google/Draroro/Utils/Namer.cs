namespace Google.Draroro.Utils
{
    /// <summary>
    /// Readable names for types, and for scopes built from delegates.
    /// </summary>
    internal static class Namer
    {
        internal static string Name<T>() => Name(typeof(T));

        /// <summary>
        /// The type's name without namespace, with its declaring types and generic arguments, e.g.
        /// <c>BssStages.Visible</c> or <c>SES&lt;String&gt;</c>.
        /// </summary>
        internal static string Name(Type type)
        {
            int tick = type.Name.IndexOf('`');
            string name = tick < 0
                ? type.Name
                : type.Name[..tick] + "<" + string.Join(",", type.GetGenericArguments().Select(Name)) + ">";
            return type.IsNested && !type.IsGenericParameter ? Name(type.DeclaringType!) + "." + name : name;
        }

        /// <summary>
        /// Names a scope by the member that built it, or else the delegate's method, and the call site.
        /// </summary>
        internal static string Name(Delegate? del, string? callerFilePath, string? callerMemberName, int callerLineNumber) =>
            $"{callerMemberName ?? del?.Method.Name ?? "Scope"}@{Path.GetFileNameWithoutExtension(callerFilePath)}:{callerLineNumber}";
    }
}
