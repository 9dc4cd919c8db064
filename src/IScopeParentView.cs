namespace Google.Draroro.Scoping;

/// <summary>
/// A view on a parent scope given shared access of its view.
/// </summary>
/// <typeparam name="TScope">Type of the corresponding scope.</typeparam>
public interface IScopeParentView<out TScope> where TScope : Scope
{
    /// <summary>
    /// The scope to be viewed.
    /// </summary>
    TScope Scope { get; }

    /// <summary>
    /// Invalidates the scope for reason.
    /// It is responsable that caching is not performed after acquiring write access,
    /// else the caches are silently made invalid.
    /// </summary>
    /// <param name="reason">message or token for reason of invalidation.</param>
    void Invalidate(IScopeInvalidationReason reason = null);

    /// <summary>
    /// Invalidates the scope for replacing an element of reason type.
    /// </summary>
    /// <typeparam name="TReason">Type of the reason.</typeparam>
    void Invalidate<TReason>() where TReason : SingletonReason<TReason>, new();
}
