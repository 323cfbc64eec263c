// Stand-in for the mod loader's logger, not the real one: only the members UriStorage calls.
namespace MonkeyLoader.Logging;

/// <summary>
/// Writes a plugin's messages, each line with its level, to an output.
/// </summary>
public sealed class Logger
{
    private readonly TextWriter _output;

    /// <summary>
    /// Creates a logger writing to the given output.
    /// </summary>
    public Logger(TextWriter output) => _output = output;

    /// <summary>
    /// Writes a message for finding faults.
    /// </summary>
    public void Debug(Func<string> messageProducer) => Write("DEBUG", messageProducer);

    /// <summary>
    /// Writes a message about what is going on.
    /// </summary>
    public void Info(Func<string> messageProducer) => Write("INFO", messageProducer);

    /// <summary>
    /// Writes a message about something that went wrong.
    /// </summary>
    public void Warn(Func<string> messageProducer) => Write("WARN", messageProducer);

    private void Write(string level, Func<string> messageProducer)
    {
        // Messages come from several threads at once, so their lines are written one at a time.
        lock (_output)
        {
            _output.WriteLine($"[{level}] {messageProducer()}");
        }
    }
}
