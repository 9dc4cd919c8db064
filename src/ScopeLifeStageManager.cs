/*
 * Holds a scope's detailed life stage in an atomic integer and advances it only through
 * compare-and-set, so when threads race, exactly one caller wins each transition. It also maps the
 * detailed stage to the three published stages.
 */
using Google.Draroro.Utils;

namespace Google.Draroro.Scoping
{
    /// <summary>
    /// Manages a scope's <see cref="InternalLifeStage"/> (and converting from internal to published
    /// <see cref="ScopeLifeStage"/>), with encapsulated thread safety.
    /// <para/>
    /// WARNING: This field is accessed across multiple threads.
    /// </summary>
    struct ScopeLifeStageManager
    {
        AtomicInteger _lifeStage;

        /// <summary>
        /// Stored as the enum's int value; the numeric order of InternalLifeStage matters, because
        /// the methods below compare stages with &lt; and &gt;=.
        /// </summary>
        internal InternalLifeStage Value
        {
            get => (InternalLifeStage) _lifeStage.Value;
            set => _lifeStage.Value = (int) value;
        }

        internal ScopeLifeStage ToPublishedLifeStage()
        {
            // ActivationInProgress already reports Active, and MarkedForInvalidation already
            // reports Invalidated.
            return Value switch
            {
                InternalLifeStage.Unadopted
                or InternalLifeStage.AdoptionInProgress
                or InternalLifeStage.PreconditioningActivation
                => ScopeLifeStage.Pending,

                InternalLifeStage.ActivationInProgress
                or InternalLifeStage.Activated
                => ScopeLifeStage.Active,

                InternalLifeStage.MarkedForInvalidation
                or InternalLifeStage.InvalidationInProgress
                or InternalLifeStage.Invalidated
                => ScopeLifeStage.Invalidated,

                _ => throw new System.NotImplementedException("Unimplemented life stage value.")
            };
        }

        /// <summary>
        /// Returns false and leaves the stage unchanged when the current stage is not from.
        /// </summary>
        internal bool Move(InternalLifeStage from, InternalLifeStage to)
        {
            return _lifeStage.CompareAndSet((int) from, (int) to);
        }

        internal void MoveOrThrow(
            InternalLifeStage from, InternalLifeStage to, string errorMessage
        )
        {
            Check.True(Move(from, to), errorMessage);
        }

        /// <summary>
        /// Example: Move(ActivationInProgress, Activated) fails because another thread set
        /// MarkedForInvalidation; the check passes, a debug line is logged and false returns. If
        /// the actual stage were Unadopted, Check throws instead.
        /// </summary>
        internal bool MoveOrIfValidThrow(InternalLifeStage from, InternalLifeStage to, string during, string scopeName)
        {
            if (Move(from, to))
            {
                return true;
            }

            var actualLifeStage = Value;
            bool expectInvalidated = actualLifeStage >= InternalLifeStage.MarkedForInvalidation;
            Check.True(expectInvalidated,
                $"Unexpected life stage {actualLifeStage} of ${scopeName} during {during}.");

            // Don't unexpectedly interrupt the invalidation's activity/operation; but do log.
            if (from < InternalLifeStage.MarkedForInvalidation)
            {
                Scope.Log.Debug(
                    $"${scopeName} invalidated during {during}; not advancing life stage."
                );
            }

            return false;
        }

        internal bool MarkForInvalidationIfValid()
        {
            // Depends on enum order: every stage before invalidation is numerically below
            // MarkedForInvalidation, so only those stages qualify.
            return _lifeStage.SetIfLessThan((int) InternalLifeStage.MarkedForInvalidation);
        }
    }
}
