/*
 * Records security events by appending each to the repository, writing it to the logger and
 * raising EventPublished with the stored sequence number. ApplyRetention deletes stored events
 * older than a number of days.
 */
using PelneDex.Core.Events;
using PelneDex.Core.Storage;
using Microsoft.Extensions.Logging;

namespace PelneDex.Infrastructure.Events;

public sealed class SecurityEventLogger : ISecurityEventSink
{
    private readonly ISecurityEventRepository _repository;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<SecurityEventLogger> _logger;

    public SecurityEventLogger(
        ISecurityEventRepository repository,
        TimeProvider timeProvider,
        ILogger<SecurityEventLogger> logger)
    {
        _repository = repository;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    public event EventHandler<SecurityEvent>? EventPublished;

    public void Publish(SecurityEventType type, SecurityEventSeverity severity, string? context = null)
    {
        // Reading the clock once gives the stored row and the published event the same timestamp.
        DateTimeOffset timestamp = _timeProvider.GetUtcNow();
        long sequence;
        try
        {
            sequence = _repository.Append(timestamp, type, severity, context);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _logger.LogError(ex, "Security event {EventType} could not be persisted", type);
            sequence = 0;
        }

        LogLevel level = severity switch
        {
            SecurityEventSeverity.Critical => LogLevel.Error,
            SecurityEventSeverity.Warning => LogLevel.Warning,
            _ => LogLevel.Information
        };
        _logger.Log(level, "Security event {EventType} {Context}", type, context);

        // Handlers run synchronously on the caller's thread, so an exception thrown by a handler
        // reaches the caller of Publish.
        EventPublished?.Invoke(this, new SecurityEvent(sequence, timestamp, type, severity, context));
    }

    public int ApplyRetention(int retentionDays)
    {
        // With retentionDays = 30, only events stamped earlier than now minus 30 days are removed,
        // and the method returns the repository's count of deleted rows.
        DateTimeOffset threshold = _timeProvider.GetUtcNow().AddDays(-retentionDays);
        return _repository.DeleteOlderThan(threshold);
    }
}
