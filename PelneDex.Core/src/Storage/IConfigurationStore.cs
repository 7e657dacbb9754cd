using PelneDex.Core.Configuration;

namespace PelneDex.Core.Storage;

/// <summary>
/// Durable storage for the application configuration.
/// </summary>
public interface IConfigurationStore
{
    /// <summary>
    /// Reads the configuration. Never throws on a malformed or missing file;
    /// that is reported through the result so the caller decides how loudly
    /// to surface it.
    /// </summary>
    ConfigurationLoadResult Load();

    /// <summary>
    /// Writes the configuration durably: to a sibling file, then an atomic
    /// rename over the live one.
    /// </summary>
    void Save(AppConfiguration configuration);
}
