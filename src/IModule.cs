namespace Google.Draroro.Scoping
{
    /// <summary>
    /// A scope host associated with one program stage.
    /// </summary>
    public interface IModule<TProgramStageScope> : IScopeHost
        where TProgramStageScope : ProgramStageScope<TProgramStageScope>, new()
    {
        /// <summary>
        /// Internal interface members keep the associated stage scope hidden from implementers and
        /// callers outside this library.
        /// </summary>
        internal TProgramStageScope Association { get; }
    }

    /// <summary>
    /// A scope host associated with two program stages.
    /// </summary>
    public interface IModule<TProgramStageScope, TProgramStageScope2> : IScopeHost
        where TProgramStageScope : ProgramStageScope<TProgramStageScope>, new()
        where TProgramStageScope2 : ProgramStageScope<TProgramStageScope2>, new()
    {
        /// <summary>
        /// Same as the single-stage module, with one association per program stage type.
        /// </summary>
        internal TProgramStageScope Association { get; }

        internal TProgramStageScope2 Association2 { get; }
    }
}
