namespace PelneDex.Core.Users;

/// <summary>Where an enrollment's reference embedding came from and how good it was.</summary>
public sealed record EnrollmentQuality(
    int SampleCount,
    double AverageQualityScore,
    double MinimumPairwiseSimilarity,
    DateTimeOffset CapturedAt);

/// <summary>A person this system is permitted to authorize. The embedding itself is
/// in encrypted storage and only referenced here.</summary>
public sealed record AuthorizedUser
{
    public required Guid Id { get; init; }

    public required string DisplayName { get; init; }

    public required UserRole Role { get; init; }

    public required DateTimeOffset CreatedAt { get; init; }

    public required DateTimeOffset UpdatedAt { get; init; }

    public required bool Enabled { get; init; }

    public DateTimeOffset? ValidFrom { get; init; }

    public DateTimeOffset? ValidUntil { get; init; }

    /// <summary>The id returned by the encrypted embedding store, never the vector.</summary>
    public required string BiometricTemplateReference { get; init; }

    public EnrollmentQuality? Quality { get; init; }

    /// <summary>Validity is a property the roster can say, not a stage the capture runs.</summary>
    public bool IsActiveAt(DateTimeOffset moment) =>
        Enabled
        && (ValidFrom is not { } from || moment >= from)
        && (ValidUntil is not { } until || moment < until);

    /// <summary>
    /// Ignores Enabled, so a disabled user with no ValidUntil is inactive but not expired.
    /// </summary>
    public bool IsExpiredAt(DateTimeOffset moment) => ValidUntil is { } until && moment >= until;
}
