namespace PelneDex.Core.Biometrics;

/// <summary>
/// Numeric operations over face embeddings.
/// </summary>
/// <remarks>
/// Deliberately free of any tensor or numeric library: embeddings are small
/// (128 to 512 floats) and these operations are a few microseconds, so a
/// dedicated dependency would cost more than it returns and would lock the
/// core to one numeric vocabulary. They keep the original narrowing to
/// single precision because stored enrollments were computed that way, and
/// reproducing it exactly keeps results bit-stable across the port.
/// </remarks>
public static class EmbeddingMath
{
    /// <summary>Scales <paramref name="embedding"/> to unit length.</summary>
    /// <exception cref="ArgumentException">
    /// The embedding has zero magnitude and cannot be normalized.
    /// </exception>
    public static void NormalizeInPlace(Span<float> embedding)
    {
        // Accumulated in double so a few hundred squared floats lose no precision before the
        // square root.
        double sum = 0;

        foreach (var value in embedding)
        {
            sum += value * value;
        }

        // An all-zero vector has no direction; dividing by its length would fill the span with NaN
        // or infinity.
        if (sum <= double.Epsilon)
        {
            throw new ArgumentException("The embedding has zero magnitude.", nameof(embedding));
        }

        // Narrowed to float once, so every element is scaled by the identical factor. Example:
        // components 3 and 4 give sum 25 and factor 0.2, yielding 0.6 and 0.8.
        var factor = (float)(1d / Math.Sqrt(sum));
        for (var i = 0; i < embedding.Length; i++)
        {
            embedding[i] *= factor;
        }
    }

    /// <summary>Returns a unit-length copy of <paramref name="embedding"/>.</summary>
    public static float[] Normalized(ReadOnlySpan<float> embedding)
    {
        // Copies first so the caller's span is left unchanged; the zero-magnitude exception passes
        // through.
        var result = embedding.ToArray();
        NormalizeInPlace(result);
        return result;
    }

    /// <summary>Inner product of two equal-length embeddings.</summary>
    public static double Dot(ReadOnlySpan<float> left, ReadOnlySpan<float> right)
    {
        // Equal length is a precondition; a mismatch throws rather than silently ignoring the tail
        // of the longer vector.
        if (left.Length != right.Length)
        {
            throw new ArgumentException("Embeddings must have equal lengths.", nameof(right));
        }

        double total = 0;
        for (var i = 0; i < left.Length; i++)
        {
            // Only equals cosine similarity when both inputs are already unit length.
            total += left[i] * right[i];
        }

        return total;
    }

    /// <summary>Cosine similarity of two equal-length embeddings.</summary>
    /// <remarks>Returns zero when either vector has no magnitude.</remarks>
    public static double CosineSimilarity(ReadOnlySpan<float> left, ReadOnlySpan<float> right)
    {
        if (left.Length != right.Length)
        {
            throw new ArgumentException("Embeddings must have equal lengths.", nameof(right));
        }

        double dot = 0;
        double leftNorm = 0;
        double rightNorm = 0;
        for (var i = 0; i < left.Length; i++)
        {
            dot += left[i] * right[i];
            leftNorm += left[i] * left[i];
            rightNorm += right[i] * right[i];
        }

        var denominator = Math.Sqrt(leftNorm) * Math.Sqrt(rightNorm);
        // Returns zero rather than NaN for a zero vector, so a blank embedding reads as no
        // resemblance instead of poisoning comparisons.
        return denominator <= double.Epsilon ? 0 : dot / denominator;
    }

    /// <summary>
    /// The normalized mean of a set of embeddings. Used to build an enrollment
    /// template that is the best match to its own captures.
    /// </summary>
    public static float[] Centroid(IReadOnlyList<float[]> embeddings)
    {
        if (embeddings.Count == 0)
        {
            throw new ArgumentException("At least one embedding is required.", nameof(embeddings));
        }

        // The first embedding fixes the dimension that every later one must match.
        var dimensions = embeddings[0].Length;
        var accumulator = new double[dimensions];

        foreach (var embedding in embeddings)
        {
            if (embedding.Length != dimensions)
            {
                throw new ArgumentException("All embeddings must have the same length.", nameof(embeddings));
            }

            for (var i = 0; i < dimensions; i++)
            {
                accumulator[i] += embedding[i];
            }
        }

        var centroid = new float[dimensions];
        for (var i = 0; i < dimensions; i++)
        {
            // Divides by the count before normalizing; the division does not change direction but
            // keeps the values in float range.
            centroid[i] = (float)(accumulator[i] / embeddings.Count);
        }

        NormalizeInPlace(centroid);
        return centroid;
    }

    /// <summary>
    /// The lowest cosine similarity between any two embeddings in the set. An
    /// enrollment whose captures do not agree with one another is rejected,
    /// because it probably contains more than one person.
    /// </summary>
    public static double MinimumPairwiseSimilarity(IReadOnlyList<float[]> embeddings)
    {
        // Zero or one capture has no pair to disagree, so it reports perfect agreement.
        if (embeddings.Count < 2)
        {
            return 1;
        }

        var minimum = 1d;
        // Visits each unordered pair once: n captures cost n(n-1)/2 comparisons, so 5 captures
        // cost 10.
        for (var i = 0; i < embeddings.Count - 1; i++)
        {
            for (var j = i + 1; j < embeddings.Count; j++)
            {
                minimum = Math.Min(minimum, CosineSimilarity(embeddings[i], embeddings[j]));
            }
        }

        return minimum;
    }
}
