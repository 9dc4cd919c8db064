namespace Google.Draroro.Scoping
{
    /// <summary>
    /// A singleton invalidation reason used when a scope's operation has completed.
    /// </summary>
    public class ScopeOperationCompleted : SingletonReason<ScopeOperationCompleted>
    {
        /// <inheritdoc />
        public ScopeOperationCompleted() { }
    }
}
