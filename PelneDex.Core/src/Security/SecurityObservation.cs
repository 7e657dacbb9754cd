/*
 * Turns one frame's result into a single observation. A camera failure gives a record with no
 * faces and unavailable liveness. Otherwise FromFaces picks the face with the highest match
 * similarity. It scans every face for spoof, uncertain and live-authorized signals and sets one
 * outcome by fixed precedence. It then copies the chosen face's match, liveness and quality.
 */
using PelneDex.Core.Vision;

namespace PelneDex.Core.Security;

public sealed record SecurityObservation
{
    public required DateTimeOffset Timestamp { get; init; }
    public required CameraStatus CameraStatus { get; init; }
    public required IReadOnlyList<DetectedFace> Faces { get; init; }
    public required RecognitionOutcome Outcome { get; init; }
    public IdentityMatch? BestMatch { get; init; }
    public required LivenessAssessment Liveness { get; init; }
    public required double FaceQualityScore { get; init; }

    public int FaceCount => Faces.Count;

    public static SecurityObservation CameraFailure(
        DateTimeOffset timestamp,
        CameraStatus status) =>
        new()
        {
            Timestamp = timestamp,
            CameraStatus = status,
            Faces = [],
            Outcome = RecognitionOutcome.CameraUnavailable,
            BestMatch = null,
            Liveness = LivenessAssessment.Unavailable,
            FaceQualityScore = 0
        };

    public static SecurityObservation FromFaces(
        DateTimeOffset timestamp,
        IReadOnlyList<DetectedFace> faces)
    {
        // An empty list yields NoFace with zero quality, while the camera is still reported Ok.
        if (faces.Count == 0)
        {
            return new SecurityObservation
            {
                Timestamp = timestamp,
                CameraStatus = CameraStatus.Ok,
                Faces = faces,
                Outcome = RecognitionOutcome.NoFace,
                BestMatch = null,
                Liveness = LivenessAssessment.Unavailable,
                FaceQualityScore = 0
            };
        }

        var best = faces[0];
        foreach (var f in faces)
        {
            // A face with no match scores double.MinValue, so any matched face replaces it.
            // Because the test is strict, the first of equal scores wins, and faces[0] stays best
            // when none match.
            double fsim = f.Match?.Similarity ?? double.MinValue;
            double bsim = best.Match?.Similarity ?? double.MinValue;
            if (fsim > bsim)
                best = f;
        }

        bool anySpoof = false;
        bool anyRealAuth = false;
        bool anyUncertain = false;

        foreach (var f in faces)
        {
            if (f.Liveness.Outcome is LivenessOutcome.SpoofSuspected)
                anySpoof = true;

            if (f.Match?.Confidence is IdentityConfidence.Uncertain)
                anyUncertain = true;

            // One face must be both matched as Authorized and pass liveness for this to count.
            if (f.Match?.Confidence is IdentityConfidence.Authorized
                && f.Liveness.AllowsAuthorization)
            {
                anyRealAuth = true;
            }
        }

        // Spoof beats all other outcomes, then more than one face, then authorized, uncertain and
        // unknown. Example: two faces, one authorized and live, no spoof, gives MultipleFaces.
        var outcome = anySpoof
            ? RecognitionOutcome.SpoofSuspected
            : faces.Count > 1
                ? RecognitionOutcome.MultipleFaces
                : anyRealAuth
                    ? RecognitionOutcome.Authorized
                    : anyUncertain
                        ? RecognitionOutcome.Uncertain
                        : RecognitionOutcome.Unknown;

        // These fields come from the best-similarity face even when another face, such as a spoof,
        // decided the outcome.
        return new SecurityObservation
        {
            Timestamp = timestamp,
            CameraStatus = CameraStatus.Ok,
            Faces = faces,
            Outcome = outcome,
            BestMatch = best.Match,
            Liveness = best.Liveness,
            FaceQualityScore = best.Quality.Score
        };
    }
}
