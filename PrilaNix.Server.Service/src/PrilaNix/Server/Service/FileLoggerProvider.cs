/*
 * Writes all log entries from this provider, whatever their category, to service.log in the folder
 * it was given. Each line has a local timestamp in round-trip "O" format, the level, the category
 * and the message, and the exception's ToString when there is one. Scopes are ignored, and every
 * level except None is written.
 */
namespace PrilaNix.Server.Service;

/// <summary>
/// Appends each log entry as one line to service.log in the given folder, created as needed.
/// </summary>
public sealed class FileLoggerProvider(string directory) : ILoggerProvider
{
    private readonly object _gate = new();

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    public void Dispose()
    {
    }

    private void Append(string line)
    {
        // One lock per provider keeps lines from different loggers from interleaving. The folder
        // is created again on each append, so it comes back if it is deleted while the service
        // runs.
        lock (_gate)
        {
            Directory.CreateDirectory(directory);
            File.AppendAllText(Path.Combine(directory, "service.log"), line + Environment.NewLine);
        }
    }

    private sealed class FileLogger(FileLoggerProvider provider, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (IsEnabled(logLevel))
                provider.Append($"{DateTimeOffset.Now:O} [{logLevel}] {category}: {formatter(state, exception)}{(exception is null ? "" : " " + exception)}");
        }
    }
}
