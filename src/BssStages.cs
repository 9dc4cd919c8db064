namespace Google.Draroro.Scoping
{
    /// <summary>
    /// Program stages, each a scope type nested below the stage given as its parent.
    /// </summary>
    public static class BssStages
    {
        /// <summary>
        /// Each stage names its parent as the second type argument; Runnable, Visible and
        /// EmulatorCompatible form one chain below TopLevelScope.
        /// </summary>
        public sealed class GooglePlayGames :
            ProgramStageScope<BssStages.GooglePlayGames, TopLevelScope>;

        public sealed class DevEmulator :
            ProgramStageScope<BssStages.DevEmulator, TopLevelScope>;

        public sealed class Runnable : ProgramStageScope<BssStages.Runnable, TopLevelScope>;

        public sealed class Visible : ProgramStageScope<BssStages.Visible, BssStages.Runnable>;

        public sealed class EmulatorCompatible :
            ProgramStageScope<BssStages.EmulatorCompatible, BssStages.Visible>;
    }
}
