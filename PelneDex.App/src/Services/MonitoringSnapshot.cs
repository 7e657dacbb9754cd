/*
 * Immutable record of one monitoring cycle's outcome: security state and reason, camera, face,
 * liveness and quality results, cycle timing, evidence, face regions and an optional preview
 * frame.
 */
using PelneDex.Core.Platform;
using PelneDex.Core.Security;
using PelneDex.Core.Vision;

namespace PelneDex.App.Services;

/// <summary>Per-cycle result emitted by the monitoring loop.</summary>
public sealed record MonitoringSnapshot(
    DateTimeOffset Timestamp,
    SecurityState State,
    SecurityReason Reason,
    CameraStatus CameraStatus,
    int FaceCount,
    Guid? RecognizedUserId,
    double Similarity,
    LivenessOutcome Liveness,
    double LivenessConfidence,
    double FaceQualityScore,
    FaceQualityIssue QualityIssues,
    double CycleMilliseconds,
    SecurityEvidenceSnapshot Evidence,
    IReadOnlyList<FaceRegion> FaceRegions,
    PreviewFrame? Preview)
{
    /// <summary>
    /// The grace values sit outside the positional constructor, so they are set only through an
    /// object initializer or `with`, and default to false and zero otherwise.
    /// </summary>
    public bool GraceActive { get; init; }
    public double GraceRemainingSeconds { get; init; }
    public int GraceFingerCount { get; init; }
}
