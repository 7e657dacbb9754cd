/*
 * Holds the owner-guard configuration as an immutable record with two ready-made presets, and
 * checks or repairs its two numeric limits. Validate only reports out-of-range limits, while
 * Sanitized returns a copy where just those limits take the Default preset's values; both use the
 * same bounds, so a sanitized copy passes Validate.
 */
using System.Collections.Generic;
using PelneDex.Core.Configuration;

namespace PelneDex.Core.Security.OwnerGuard;

/// <summary>
/// Kullanıcı (sahip) koruması ayarları.
/// </summary>
public sealed record OwnerGuardSettings
{
    /// <summary>Owner guard etkin mi.</summary>
    public required bool Enabled { get; init; }

    /// <summary>Sahip doğrulama kipi.</summary>
    public required OwnerVerificationMode Mode { get; init; }

    /// <summary>Kamera yokken tek seferlik parola ile devam edilebilsin mi.</summary>
    public required bool AllowPassphraseFallbackWhenCameraUnavailable { get; init; }

    /// <summary>Kaç başarısız denemeden sonra çifte doğrulama kilitlensin.</summary>
    public required int MaxFailedAttempts { get; init; }

    /// <summary>
    /// Validate and Sanitized accept anything from zero up to exactly one hour, so a zero duration
    /// is valid.
    /// </summary>
    public required TimeSpan LockoutDuration { get; init; }

    /// <summary>
    /// Each access builds a fresh record, and Sanitized takes its replacement values from here, so
    /// changing these numbers changes what bad settings are repaired to.
    /// </summary>
    public static OwnerGuardSettings Default => new()
    {
        Enabled = true,
        Mode = OwnerVerificationMode.FaceAndPassphrase,
        AllowPassphraseFallbackWhenCameraUnavailable = true,
        MaxFailedAttempts = 5,
        LockoutDuration = TimeSpan.FromMinutes(2),
    };

    public static OwnerGuardSettings FailClosed => new()
    {
        Enabled = true,
        Mode = OwnerVerificationMode.FaceAndPassphrase,
        AllowPassphraseFallbackWhenCameraUnavailable = true,
        MaxFailedAttempts = 3,
        LockoutDuration = TimeSpan.FromMinutes(5),
    };

        public IReadOnlyList<ValidationIssue> Validate()
        {
            var issues = new List<ValidationIssue>();
            // Inclusive on both ends: 1 and 20 pass, while 0 or 21 add an Inconsistent issue whose
            // detail is the allowed range.
            if (MaxFailedAttempts is < 1 or > 20)
            {
                issues.Add(new ValidationIssue(
                    nameof(MaxFailedAttempts),
                    ValidationIssueKind.Inconsistent,
                    "1..20"));
            }

            if (LockoutDuration < TimeSpan.Zero || LockoutDuration > TimeSpan.FromHours(1))
            {
                issues.Add(new ValidationIssue(
                    nameof(LockoutDuration),
                    ValidationIssueKind.Inconsistent,
                    "0..3600s"));
            }

            return issues;
        }

        public OwnerGuardSettings Sanitized()
        {
            // Starts from this instance, so when both values are in range the same reference comes
            // back; for example, 0 attempts with a 30 s lockout yields a copy with 5 attempts and
            // 30 s.
            var sanitized = this;
            if (MaxFailedAttempts is < 1 or > 20)
            {
                sanitized = sanitized with { MaxFailedAttempts = Default.MaxFailedAttempts };
            }

            if (LockoutDuration < TimeSpan.Zero || LockoutDuration > TimeSpan.FromHours(1))
            {
                sanitized = sanitized with { LockoutDuration = Default.LockoutDuration };
            }

            return sanitized;
        }
}
