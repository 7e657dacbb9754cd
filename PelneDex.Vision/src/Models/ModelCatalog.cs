/*
 * Loads a JSON manifest from the model directory, checks that each listed model file exists and
 * matches its SHA-256 digest, and keeps the verified descriptors for lookup by id. LoadAndVerify
 * has to run first. Until it does, and for any id that was not verified, ResolvePath and Describe
 * throw KeyNotFoundException from the dictionary. The returned report names the first kind of
 * failure found, and entries verified before a failure stay available.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelneDex.Vision.Models;

public sealed class ModelCatalog
{
    private const string ManifestFileName = "models.json";

    private readonly string _directory;
    private readonly Dictionary<string, ModelDescriptor> _descriptors = [];

    public ModelCatalog(string modelDirectory) => _directory = modelDirectory;

    public IReadOnlyCollection<ModelDescriptor> Descriptors => _descriptors.Values;

    /// <summary>
    /// Joins the catalog directory with the file name taken from the manifest entry.
    /// </summary>
    public string ResolvePath(string modelId) => Path.Combine(_directory, _descriptors[modelId].FileName);

    public ModelDescriptor Describe(string modelId) => _descriptors[modelId];

    public bool Contains(string modelId) => _descriptors.ContainsKey(modelId);

    public ModelIntegrityReport LoadAndVerify()
    {
        // Clearing first drops descriptors from an earlier call, so a reload never mixes two
        // manifests.
        _descriptors.Clear();

        var manifestPath = Path.Combine(_directory, ManifestFileName);
        if (!File.Exists(manifestPath))
            return new(ModelIntegrityStatus.ManifestMissing, [manifestPath]);

        JsonNode? root;
        try { root = JsonNode.Parse(File.ReadAllText(manifestPath)); }
        catch (JsonException)
        {
            return new(ModelIntegrityStatus.ManifestInvalid, [ManifestFileName]);
        }

        // An empty models array counts as invalid, so Verified implies that at least one
        // descriptor was stored.
        if (root?["models"] is not JsonArray models || models.Count == 0)
            return new(ModelIntegrityStatus.ManifestInvalid, [ManifestFileName]);

        var missing = new List<string>();
        var corrupted = new List<string>();
        foreach (var node in models)
        {
            // Returning here leaves any entries already verified in the dictionary, even though
            // the report says ManifestInvalid.
            if (node is not JsonObject model)
                return new(ModelIntegrityStatus.ManifestInvalid, [ManifestFileName]);

            // A missing or non-string text field, such as the digest, rejects the whole manifest.
            ModelDescriptor descriptor;
            try { descriptor = ReadDescriptor(model); }
            catch (JsonException) { return new(ModelIntegrityStatus.ManifestInvalid, [ManifestFileName]); }
            var path = Path.Combine(_directory, descriptor.FileName);
            if (!File.Exists(path))
            {
                missing.Add(descriptor.FileName);
                continue;
            }

            // Convert.ToHexString yields uppercase hex, so the case-insensitive compare also
            // accepts lowercase digests in the manifest.
            if (!string.Equals(ComputeSha256(path), descriptor.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                corrupted.Add(descriptor.FileName);
                continue;
            }

            // If two entries share an id, the later one replaces the earlier one.
            _descriptors[descriptor.Id] = descriptor;
        }

        // Missing files outrank checksum mismatches: with one file missing and another corrupted,
        // only the missing one is reported.
        if (missing.Count > 0) return new(ModelIntegrityStatus.FileMissing, missing);
        return corrupted.Count > 0
            ? new(ModelIntegrityStatus.ChecksumMismatch, corrupted)
            : new(ModelIntegrityStatus.Verified, []);
    }

    /// <summary>
    /// Only the text fields are required. Integer fields fall back to 0, and inputScale and
    /// cropScale fall back to 1, when they are absent or of the wrong JSON type.
    /// </summary>
    private static ModelDescriptor ReadDescriptor(JsonObject model) => new(
        Text(model, "id"),
        Text(model, "file"),
        Text(model, "purpose"),
        Text(model, "architecture"),
        Text(model, "version"),
        Text(model, "license"),
        Text(model, "sha256"),
        Integer(model, "sizeBytes"),
        (int)Integer(model, "inputWidth"),
        (int)Integer(model, "inputHeight"),
        Number(model, "inputScale", 1),
        Number(model, "cropScale", 1));

    /// <summary>
    /// The thrown JsonException carries the field name and is caught in LoadAndVerify.
    /// </summary>
    private static string Text(JsonObject model, string name)
        => model[name] is JsonValue v && v.TryGetValue<string>(out var value) ? value : throw new JsonException(name);

    private static long Integer(JsonObject model, string name)
        => model[name] is JsonValue v && v.TryGetValue<long>(out var value) ? value : 0;

    private static double Number(JsonObject model, string name, double fallback)
        => model[name] is JsonValue v && v.TryGetValue<double>(out var value) ? value : fallback;

    private static string ComputeSha256(string path)
    {
        using var stream = File.OpenRead(path);
        // The file is hashed from a stream rather than read into memory whole.
        return Convert.ToHexString(SHA256.HashData(stream));
    }
}
