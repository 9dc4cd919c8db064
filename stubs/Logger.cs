// Stand-in for the outside Google.Play.Games.Logging package, which no registry serves. It logs
// level, tag and message as events of a .NET EventSource, which stays quiet until an
// EventListener (or a tracing tool) enables it.
using System.Diagnostics.Tracing;

namespace Google.Play.Games.Logging;

/// <summary>
/// A tagged logger.
/// </summary>
public sealed class Logger
{
    private readonly string _tag;

    private Logger(string tag)
    {
        _tag = tag;
    }

    public static Logger ForTag(string tag) => new Logger(tag);

    /// <summary>
    /// Tags the messages with the simple name of <typeparamref name="T"/>.
    /// </summary>
    public static Logger For<T>() => new Logger(typeof(T).Name);

    public void Debug(string message) => LogEventSource.Instance.Debug(_tag, message);

    /// <summary>
    /// Logs the two parts as one message.
    /// </summary>
    public void Debug(string message, string moreMessage) => Debug(message + " " + moreMessage);

    public void Info(string message) => LogEventSource.Instance.Info(_tag, message);

    public void Error(string message) => LogEventSource.Instance.Error(_tag, message);

    public void Fatal(string message) => LogEventSource.Instance.Fatal(_tag, message);
}

/// <summary>
/// The sink: one event a level.
/// </summary>
[EventSource(Name = "Google-Play-Games-Logging")]
public sealed class LogEventSource : EventSource
{
    public static readonly LogEventSource Instance = new LogEventSource();

    private LogEventSource()
    {
    }

    [Event(1, Level = EventLevel.Verbose)]
    public void Debug(string tag, string message) => WriteEvent(1, tag, message);

    [Event(2, Level = EventLevel.Informational)]
    public void Info(string tag, string message) => WriteEvent(2, tag, message);

    [Event(3, Level = EventLevel.Error)]
    public void Error(string tag, string message) => WriteEvent(3, tag, message);

    [Event(4, Level = EventLevel.Critical)]
    public void Fatal(string tag, string message) => WriteEvent(4, tag, message);
}
