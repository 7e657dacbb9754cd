/*
 * Turns a biometric template into a fixed-order little-endian byte layout and back. Serialize
 * writes the header fields, every embedding, the centroid and the quality record in sequence, and
 * Deserialize reads them in exactly that order, so a field added or moved must change both methods
 * and the schema version together. WriteVector and ReadVector write no length prefix, so each
 * vector's size comes only from the dimensions field read earlier.
 */
using System.Buffers.Binary;
using PelneDex.Core.Biometrics;
using PelneDex.Core.Users;

namespace PelneDex.Infrastructure.Biometrics;

/// <summary>Versioned binary serializer for a biometric template.</summary>
public static class BiometricTemplateSerializer
{
    /// <summary>
    /// Deserialize rejects a dimensions field outside 1 to 4,096 and an embedding count outside 1
    /// to 256, which caps what a payload's own length fields can allocate at 257 vectors of 4,096
    /// floats.
    /// </summary>
    private const int MaxDimensions = 4_096;
    private const int MaxEmbeddings = 256;

    /// <summary>Serializes a template to a self-describing, schema-versioned representation.</summary>
    public static byte[] Serialize(BiometricTemplate template)
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write(template.SchemaVersion);
        // Guid.ToByteArray yields 16 bytes and Write(byte[]) adds no length prefix, which is why
        // Deserialize reads exactly 16.
        writer.Write(template.UserId.ToByteArray());
        writer.Write(template.Dimensions);
        writer.Write(template.Embeddings.Count);
        foreach (var embedding in template.Embeddings)
        {
            WriteVector(writer, embedding, template.Dimensions);
        }

        // Layout example: with 512 dimensions and 3 embeddings the output is 28 header bytes, then
        // 4 vectors of 2,048 bytes, then 28 quality bytes, 8,248 bytes in total.
        WriteVector(writer, template.Centroid, template.Dimensions);
        writer.Write(template.Quality.SampleCount);
        writer.Write(template.Quality.AverageQualityScore);
        writer.Write(template.Quality.MinimumPairwiseSimilarity);
        // Only the UTC tick count is stored, and Deserialize rebuilds it with a zero offset, so
        // the instant survives but the original offset does not.
        writer.Write(template.Quality.CapturedAt.UtcTicks);
        writer.Flush();
        return stream.ToArray();
    }

    /// <summary>Parses and validates the bounded template format written by this class.</summary>
    public static BiometricTemplate Deserialize(ReadOnlySpan<byte> payload)
    {
        using var stream = new MemoryStream(payload.ToArray(), false);
        using var reader = new BinaryReader(stream);
        var version = reader.ReadInt32();
        // Only the current schema version is accepted.
        if (version != BiometricTemplate.CurrentSchemaVersion)
        {
            throw new InvalidDataException("schemaVersion");
        }

        // At the end of the stream ReadBytes returns fewer than 16 bytes, and the Guid constructor
        // then throws instead of an InvalidDataException being raised.
        var userBytes = reader.ReadBytes(16);
        var userId = new Guid(userBytes);
        var dimensions = reader.ReadInt32();
        if (dimensions is < 1 or > MaxDimensions)
        {
            throw new InvalidDataException("dimensions");
        }

        var count = reader.ReadInt32();
        if (count is < 1 or > MaxEmbeddings)
        {
            throw new InvalidDataException("count");
        }

        var embeddings = new float[count][];
        for (var index = 0; index < count; index++)
        {
            embeddings[index] = ReadVector(reader, dimensions);
        }

        var centroid = ReadVector(reader, dimensions);
        var samples = reader.ReadInt32();
        var averageQuality = reader.ReadDouble();
        var minimumSimilarity = reader.ReadDouble();
        var capturedTicks = reader.ReadInt64();
        var quality = new EnrollmentQuality(
            samples,
            averageQuality,
            minimumSimilarity,
            new DateTimeOffset(capturedTicks, TimeSpan.Zero));

        return new BiometricTemplate
        {
            SchemaVersion = version,
            UserId = userId,
            Dimensions = dimensions,
            Embeddings = embeddings,
            Centroid = centroid,
            Quality = quality
        };
    }

    private static void WriteVector(BinaryWriter writer, float[] vector, int expectedLength)
    {
        if (vector.Length != expectedLength)
        {
            throw new InvalidDataException("vector");
        }

        // One four-byte buffer is reused for each float, and the explicit little-endian order
        // keeps the layout independent of the host's byte order.
        Span<byte> buffer = stackalloc byte[4];
        foreach (var value in vector)
        {
            BinaryPrimitives.WriteSingleLittleEndian(buffer, value);
            writer.Write(buffer);
        }
    }

    private static float[] ReadVector(BinaryReader reader, int length)
    {
        var vector = new float[length];
        for (var index = 0; index < length; index++)
        {
            // A short read near the end of the payload yields fewer than four bytes, and
            // ReadSingleLittleEndian then throws.
            vector[index] = BinaryPrimitives.ReadSingleLittleEndian(reader.ReadBytes(4));
        }

        return vector;
    }
}
