namespace PelneDex.Core.Storage;

/// <summary>How a configuration load ended.</summary>
/// <remarks>
/// Surfaced rather than flattened into success because the difference
/// between "loaded" and "repaired" is a security signal: it
/// means something has been writing the file.
/// </remarks>
public enum ConfigurationLoadStatus
{
    /// <summary>No file existed; first run.</summary>
    Created = 0,

    /// <summary>Loaded, with no issues found.</summary>
    Loaded = 1,

    /// <summary>Loaded, and the values that failed validation fell back to safe ones.</summary>
    Repaired = 2,

    /// <summary>Unreadable; defaults were substituted and the file preserved.</summary>
    Corrupted = 3
}
