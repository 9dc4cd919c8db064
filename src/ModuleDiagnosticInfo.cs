/*
 * Names a module and the program stage scopes it is tied to.
 */
namespace Google.Draroro.Scoping;

public sealed record ModuleDiagnosticInfo(string Name, ProgramStageScope Association, ProgramStageScope Association2);
