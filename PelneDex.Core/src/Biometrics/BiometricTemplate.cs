using PelneDex.Core.Users;

namespace PelneDex.Core.Biometrics;

/// <summary>
/// How a user's face is represented for matching: every enrolled pose, not an
/// average of them.
///
/// Keeping the individual examples matters because pose makes embeddings that
/// are far apart yet belong to the same person; a single blended vector would
/// let that within-person spread through the acceptance margin and reopen the
/// exact confusion multi-pose enrollment exists to prevent.
/// </summary>
public sealed record BiometricTemplate
{
    /// <summary>
    /// Increased when the model, normalization, or representation changes, so a
    /// stored template made unsafe to compare against is rejected instead of
    /// producing silent mismatches.
    /// </summary>
    public const int CurrentSchemaVersion = 1;

    public required int SchemaVersion { get; init; }

    public required Guid UserId { get; init; }

    /// <summary>Embedding width, recorded so a size mismatch is detected before any dot product runs.</summary>
    public required int Dimensions { get; init; }

    /// <summary>
    /// The captured poses, each L2-normalized. Domain collections stay immutable;
    /// <see cref="IReadOnlyList{T}"/> exposes only read access even though the
    /// backing array is mutable.
    /// </summary>
    public required IReadOnlyList<float[]> Embeddings { get; init; }

    /// <summary>
    /// Mean of the poses, normalized. Scored alongside the individual poses when
    /// looking for the best similarity.
    /// </summary>
    public required float[] Centroid { get; init; }

    public required EnrollmentQuality Quality { get; init; }

    public static BiometricTemplate Create(
        Guid userId,
        IReadOnlyList<float[]> embeddings,
        double averageQualityScore,
        DateTimeOffset capturedAt)
    {
        // An empty list throws here, so normalized[0] below always exists.
        if (embeddings.Count == 0)
        {
            throw new ArgumentException("A template needs at least one embedding.", nameof(embeddings));
        }

        var normalized = new float[embeddings.Count][];
        for (var i = 0; i < embeddings.Count; i++)
        {
            // The stored embeddings are these normalized copies, never the caller's own arrays.
            normalized[i] = EmbeddingMath.Normalized(embeddings[i]);
        }

        var dimensions = normalized[0].Length;
        var centroid = EmbeddingMath.Centroid(normalized);
        // The least similar pair of poses sets this value, so one outlying pose lowers the
        // recorded consistency.
        var consistency = EmbeddingMath.MinimumPairwiseSimilarity(normalized);

        return new BiometricTemplate
        {
            SchemaVersion = CurrentSchemaVersion,
            UserId = userId,
            Dimensions = dimensions,
            Embeddings = normalized,
            Centroid = centroid,
            Quality = new EnrollmentQuality(
                normalized.Length,
                averageQualityScore,
                consistency,
                capturedAt)
        };
    }

    /// <summary>
    /// Best cosine similarity between a probe and the centroid or any enrolled
    /// pose — the max, not the mean, so a single clean pose can verify a
    /// multi-pose enrollment, while the acceptance threshold and the ambiguity
    /// margin still guard against borderline matches.
    /// </summary>
    public double BestSimilarity(ReadOnlySpan<float> probe)
    {
        // A probe of the wrong width scores 0 instead of throwing. In Match it then competes as a
        // very weak candidate rather than stopping the whole search.
        if (probe.Length != Dimensions)
        {
            return 0.0;
        }

        // Scoring starts from the centroid, so a probe lying between several poses can score
        // higher than it would against any single pose.
        var best = EmbeddingMath.Dot(Centroid, probe);

        foreach (var embedding in Embeddings)
        {
            // The result is the maximum over the centroid and every pose. For example, pose scores
            // of 0.4 and 0.9 with a centroid score of 0.7 give 0.9.
            best = Math.Max(best, EmbeddingMath.Dot(embedding, probe));
        }

        return best;
    }
}
