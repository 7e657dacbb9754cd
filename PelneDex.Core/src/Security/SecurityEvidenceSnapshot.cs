/*
 * Holds security evidence as one immutable value: nullable onset and last-authorized times, the
 * last authorized user, consecutive counters and a camera-recovery halt flag.
 */
namespace PelneDex.Core.Security;

public readonly record struct SecurityEvidenceSnapshot(
    DateTimeOffset? LastAuthorizedAt,
    Guid? LastAuthorizedUserId,
    DateTimeOffset? NoFaceSince,
    DateTimeOffset? UnknownSince,
    DateTimeOffset? SpoofSince,
    DateTimeOffset? UncertainSince,
    DateTimeOffset? CameraOutageSince,
    DateTimeOffset? RecoveryStartedAt,
    int ConsecutiveAuthorized,
    int ConsecutiveUnknown,
    int ConsecutiveSpoof,
    int ConsecutiveCameraLocks,
    bool CameraRecoveryHalted);
