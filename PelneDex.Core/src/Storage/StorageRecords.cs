/*
 * Immutable records exchanged with storage: a paged, filtered security-event query, and a loaded
 * configuration paired with its load status and validation issues.
 */
using PelneDex.Core.Configuration;
using PelneDex.Core.Events;

namespace PelneDex.Core.Storage;

public sealed record SecurityEventQuery(
    DateTimeOffset? From = null,
    DateTimeOffset? To = null,
    SecurityEventSeverity? MinimumSeverity = null,
    int Limit = 200,
    int Offset = 0,
    bool NewestFirst = true
);

public sealed record ConfigurationLoadResult(
    AppConfiguration Configuration,
    ConfigurationLoadStatus Status,
    IReadOnlyList<ValidationIssue> Issues
);
