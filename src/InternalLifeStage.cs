namespace Google.Draroro.Scoping
{
    /// <summary>
    /// The detailed life stages of a scope, in the order in which they are passed through.
    /// </summary>
    enum InternalLifeStage
    {
        /// <summary>
        /// Declaration order matters: ScopeLifeStageManager compares stages with &lt; and &gt;=, so
        /// every stage from MarkedForInvalidation on must stay last.
        /// </summary>
        Unadopted,
        AdoptionInProgress,
        PreconditioningActivation,
        ActivationInProgress,
        Activated,
        MarkedForInvalidation,
        InvalidationInProgress,
        Invalidated
    }
}
