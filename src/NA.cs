using Google.Draroro.Utils;

namespace Google.Draroro.Scoping
{
    /// <summary>
    /// A not applicable marker type, which can neither be derived from nor constructed.
    /// </summary>
    internal abstract class NA : ScopeHosted
    {
        /// <summary>
        /// With the only constructor private, no other type can derive from NA or construct it, so
        /// it can serve purely as a type argument.
        /// </summary>
        NA() : base(null!) { }
    }
}
