namespace Google.Draroro.Scoping;

/// <summary>
/// Marks a type that always has a module for package purposes.
/// </summary>
public interface IIsModule
{
    /// <summary>
    /// Converts this to a module.
    /// </summary>
    Module AsModule();
}
