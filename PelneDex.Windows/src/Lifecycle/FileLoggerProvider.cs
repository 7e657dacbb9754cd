using System.Threading;
using Microsoft.Extensions.Logging;

namespace PelneDex.Windows.Lifecycle;

/// <summary>
/// Writes log lines to one file per day (<c>pelnedex-yyyyMMdd.log</c>) in
/// <paramref name="directory"/>. Each line is appended and flushed at once under one lock, and a
/// line that cannot be written is dropped, never thrown into the code that logged it.
/// </summary>
public sealed class FileLoggerProvider(string directory) : ILoggerProvider
{
    private readonly Lock _gate = new();

    /// <summary>The lowest level written; the App lowers it to Information while diagnostics are on.</summary>
    public LogLevel MinimumLevel { get; set; } = LogLevel.Warning;

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    public void Dispose()
    {
        // No handle stays open between writes, so there is nothing to release.
    }

    private void Write(string category, LogLevel level, string message, Exception? exception)
    {
        var now = DateTimeOffset.Now;
        var line = $"{now:yyyy-MM-dd HH:mm:ss.fff zzz} [{level}] {category}: {message}{Environment.NewLine}";
        if (exception is not null) line += exception + Environment.NewLine;
        using var _ = _gate.EnterScope();
        File.AppendAllText(Path.Combine(directory, $"pelnedex-{now:yyyyMMdd}.log"), line);
    }

    private sealed class FileLogger(FileLoggerProvider provider, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel >= provider.MinimumLevel && logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            try
            {
                provider.Write(category, logLevel, formatter(state, exception), exception);
            }
            catch (Exception)
            {
                // A full disk, a locked file or a faulty message format must not fail the caller.
            }
        }
    }
}
