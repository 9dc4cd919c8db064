using System.Threading.Tasks;
using Google.Draroro.Utils;

#pragma warning disable CS8618 // Non-nullable field must contain a non-null value when exiting constructor. Consider declaring as nullable.

namespace Google.Draroro.Scoping
{
    /// <summary>
    /// A native-to-the-framework type of scope that always constructs successfully, and can be
    /// by invalidated for the entire program upon request.
    /// </summary>
    public sealed class TopLevelScope : ProgramStageScope<TopLevelScope>
    {
        /// <summary>
        /// Compare-and-set lets only the first caller claim the association; later calls get false.
        /// </summary>
        AtomicBoolean _isAssociatedWithProgramStagesController;

        internal bool SetAssociatedWithProgramStagesController()
        {
            return _isAssociatedWithProgramStagesController.CompareAndSet(
                false, true);
        }

        /// <summary>
        /// Triggers the singleton scope's invalidation action with a reason.
        /// </summary>
        /// <param name="reason">Description of why the top level scope was invalidated.</param>
        public static Task DestructAsync(
            IScopeInvalidationReason? reason = null, bool allowReviveForTests = false
        )
        {
            // Invalidation is idempotent, so calling this again waits on the same invalidation.
            var singleton = Instance;
            singleton.Invalidate(reason);
            if (allowReviveForTests)
            {
                // Marks the singleton as no longer current so tests can revive it; not thread-safe
                // with concurrent readers.
                singleton.IsCurrent = false;
            }
            return singleton.WaitForInvalidationAsync();
        }

        /// <summary>
        /// Do not consider this thread-safe; see <see cref="DestructAsync"/>
        /// </summary>
        internal bool IsCurrent { get; private set; } = true;
    }
}
