/*
 * Defines the timing and count limits for the security state machine as an immutable record, plus
 * the record that carries one decision. Strict is Balanced with tighter timings, lower unknown and
 * spoof confirmation counts, and the privacy and multi-user flags flipped; ForProfile picks one of
 * the two. Validate range-checks every numeric field through two helpers, adds one cross-field
 * rule, and only reports issues without altering the policy.
 */
namespace PelneDex.Core.Security;

using PelneDex.Core.Configuration;

/// <summary>
/// Timing and behavior policy for the PelneDex security state machine.
/// Values intentionally avoid pathological tolerances that would weaken the product security model.
/// </summary>
public sealed record SecurityPolicy : IValidatable
{
    public required TimeSpan AbsenceGracePeriod { get; init; }
    public required int AuthorizedConfirmationCount { get; init; }
    public required int UnknownConfirmationCount { get; init; }
    public required TimeSpan UnknownConfirmationWindow { get; init; }
    public required int SpoofConfirmationCount { get; init; }
    public required TimeSpan UncertaintyTolerance { get; init; }
    public required TimeSpan AuthorizationLifetime { get; init; }
    public required TimeSpan CameraOutageTolerance { get; init; }
    public required TimeSpan RecoveryWindow { get; init; }
    public required TimeSpan LockRetryInterval { get; init; }
    public required int MaxLockAttempts { get; init; }
    public required int MaxConsecutiveCameraLocks { get; init; }
    public required bool StrictPrivacyMode { get; init; }
    public required bool AllowMultipleAuthorizedUsers { get; init; }

    /// <summary>
    /// Each access builds a new record, and Strict is derived from it, so changing a value Strict
    /// does not override, such as AuthorizedConfirmationCount, RecoveryWindow, LockRetryInterval,
    /// MaxLockAttempts or MaxConsecutiveCameraLocks, changes Strict as well.
    /// </summary>
    public static SecurityPolicy Balanced =>
        new()
        {
            AbsenceGracePeriod = TimeSpan.FromSeconds(5),
            AuthorizedConfirmationCount = 2,
            UnknownConfirmationCount = 3,
            UnknownConfirmationWindow = TimeSpan.FromSeconds(2),
            SpoofConfirmationCount = 3,
            UncertaintyTolerance = TimeSpan.FromSeconds(6),
            AuthorizationLifetime = TimeSpan.FromSeconds(8),
            CameraOutageTolerance = TimeSpan.FromSeconds(30),
            RecoveryWindow = TimeSpan.FromSeconds(20),
            LockRetryInterval = TimeSpan.FromSeconds(10),
            MaxLockAttempts = 3,
            MaxConsecutiveCameraLocks = 1,
            StrictPrivacyMode = false,
            AllowMultipleAuthorizedUsers = true,
        };

    public static SecurityPolicy Strict =>
        Balanced with
        {
            AbsenceGracePeriod = TimeSpan.FromSeconds(3),
            UnknownConfirmationCount = 2,
            UnknownConfirmationWindow = TimeSpan.FromMilliseconds(1500),
            SpoofConfirmationCount = 2,
            UncertaintyTolerance = TimeSpan.FromSeconds(4),
            AuthorizationLifetime = TimeSpan.FromSeconds(6),
            CameraOutageTolerance = TimeSpan.FromSeconds(15),
            StrictPrivacyMode = true,
            AllowMultipleAuthorizedUsers = false,
        };

    /// <summary>
    /// The discard arm sends every profile other than Strict, including undefined enum values, to
    /// Balanced.
    /// </summary>
    public static SecurityPolicy ForProfile(SecurityProfile profile) => profile switch
    {
        SecurityProfile.Strict => Strict,
        _ => Balanced,
    };

        public IReadOnlyList<ValidationIssue> Validate()
        {
            var issues = new List<ValidationIssue>();
            // Each helper adds at most one issue per field, so a field gets one range issue at
            // most; AuthorizationLifetime can additionally get the cross-field issue below.
            AddSpan(issues, nameof(AbsenceGracePeriod), AbsenceGracePeriod, TimeSpan.FromSeconds(1), TimeSpan.FromMinutes(10));
            AddSpan(issues, nameof(UnknownConfirmationWindow), UnknownConfirmationWindow, TimeSpan.FromMilliseconds(200), TimeSpan.FromSeconds(15));
            AddSpan(issues, nameof(UncertaintyTolerance), UncertaintyTolerance, TimeSpan.FromMilliseconds(500), TimeSpan.FromMinutes(2));
            AddSpan(issues, nameof(AuthorizationLifetime), AuthorizationLifetime, TimeSpan.FromSeconds(1), TimeSpan.FromMinutes(10));
            AddSpan(issues, nameof(CameraOutageTolerance), CameraOutageTolerance, TimeSpan.FromSeconds(5), TimeSpan.FromMinutes(10));
            AddSpan(issues, nameof(RecoveryWindow), RecoveryWindow, TimeSpan.FromSeconds(5), TimeSpan.FromMinutes(3));
            AddSpan(issues, nameof(LockRetryInterval), LockRetryInterval, TimeSpan.FromSeconds(3), TimeSpan.FromMinutes(2));
            AddCount(issues, nameof(AuthorizedConfirmationCount), AuthorizedConfirmationCount, 1, 30);
            AddCount(issues, nameof(UnknownConfirmationCount), UnknownConfirmationCount, 1, 30);
            AddCount(issues, nameof(SpoofConfirmationCount), SpoofConfirmationCount, 1, 30);
            AddCount(issues, nameof(MaxLockAttempts), MaxLockAttempts, 1, 10);
            // Unlike the other counts this one may be zero; a value of 6 yields AboveMaximum with
            // detail "5".
            AddCount(issues, nameof(MaxConsecutiveCameraLocks), MaxConsecutiveCameraLocks, 0, 5);
            // Requires AuthorizationLifetime to be at least AbsenceGracePeriod, checked even if
            // either already failed its range; for example, 5 s grace with a 4 s lifetime adds an
            // Inconsistent issue naming AuthorizationLifetime, with AbsenceGracePeriod as detail,
            // whereas both presets pass (8 s against 5 s, 6 s against 3 s).
            if (AuthorizationLifetime < AbsenceGracePeriod)
            {
                issues.Add(new ValidationIssue(
                    nameof(AuthorizationLifetime),
                    ValidationIssueKind.Inconsistent,
                    nameof(AbsenceGracePeriod)));
            }

            return issues;
        }

        /// <summary>
        /// Bounds are inclusive, and returning after BelowMinimum means one value never produces
        /// two issues. The detail is the bound's TimeSpan.ToString text, such as 00:00:01 for one
        /// second or 00:00:00.2000000 for 200 ms.
        /// </summary>
        private static void AddSpan(
            List<ValidationIssue> issues,
            string field,
            TimeSpan value,
            TimeSpan minimum,
            TimeSpan maximum)
        {
            if (value < minimum)
            {
                issues.Add(new ValidationIssue(
                    field,
                    ValidationIssueKind.BelowMinimum,
                    minimum.ToString()));
                return;
            }

            if (value > maximum)
            {
                issues.Add(new ValidationIssue(
                    field,
                    ValidationIssueKind.AboveMaximum,
                    maximum.ToString()));
            }
        }

        /// <summary>
        /// Same inclusive, one-issue-at-most check for integers, with the violated bound's decimal
        /// text as the detail.
        /// </summary>
        private static void AddCount(
            List<ValidationIssue> issues,
            string field,
            int value,
            int minimum,
            int maximum)
        {
            if (value < minimum)
            {
                issues.Add(new ValidationIssue(
                    field,
                    ValidationIssueKind.BelowMinimum,
                    minimum.ToString()));
                return;
            }

            if (value > maximum)
            {
                issues.Add(new ValidationIssue(
                    field,
                    ValidationIssueKind.AboveMaximum,
                    maximum.ToString()));
            }
        }
}

/// <summary>Decision emitted by the SecurityDecisionEngine.</summary>
public sealed record SecurityDecision(
    SecurityState State,
    SecurityAction Action,
    SecurityReason Reason,
    DateTimeOffset Timestamp,
    bool StateChanged);
