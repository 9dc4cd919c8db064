// Stand-in for the outside Google.Play.Games.DIUtils package, which no registry serves: only the
// interface the library calls. The library's caller hands in the implementation.
namespace Google.Play.Games.DIUtils;

/// <summary>
/// Gives access to an object, typically one that a dependency container creates on first use.
/// Covariant, so one resolvable can be passed both as its module interface and as its own type.
/// </summary>
public interface IResolvable<out T>
{
    T Resolve();
}
