// A caller's part: start the program stages, use a module of the Visible stage, end the program.
using Google.Draroro.Scoping;

var stages = new ProgramStagesController();
stages.ActivatePath<BssStages.Visible>();

var module = new GreetingModule();
Console.WriteLine(await module.Greeting);

await TopLevelScope.DestructAsync();

/// <summary>
/// Provides a name as a scope, and runs an operation on it while the Visible stage lasts.
/// </summary>
sealed class GreetingModule : Module<BssStages.Visible>
{
    public BuiltScope<string> Greeting { get; }

    public GreetingModule()
    {
        BuiltScopedEntity<string> name = WhenActive().JustProvide("world");
        Greeting = WhenActive(name).BlockingReturn(value => $"Hello, {value}!");
    }
}
