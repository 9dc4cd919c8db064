namespace Google.Draroro.Scoping
{
    /// <summary>
    /// Why a scope was invalidated. Reasons are read through <see cref="object.ToString"/>, for
    /// logging and diagnostics.
    /// </summary>
    public interface IScopeInvalidationReason
    {
    }
}
