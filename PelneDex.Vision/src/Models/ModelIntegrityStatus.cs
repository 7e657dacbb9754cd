namespace PelneDex.Vision.Models;

/// <summary>
/// Describes why a model file could or could not be trusted for execution.
/// </summary>
public enum ModelIntegrityStatus
{
    /// <summary>The model exists and its recorded SHA-256 digest matches the manifest.</summary>
    Verified = 0,

    /// <summary>The model directory exposes no integrity manifest.</summary>
    ManifestMissing,

    /// <summary>The integrity manifest is not valid JSON or lacks a usable digest.</summary>
    ManifestInvalid,

    /// <summary>The manifest names a model file that does not exist.</summary>
    FileMissing,

    /// <summary>The model bytes do not match the digest pinned in the manifest.</summary>
    ChecksumMismatch,
}
