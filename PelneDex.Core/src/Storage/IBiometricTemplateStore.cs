using PelneDex.Core.Biometrics;

namespace PelneDex.Core.Storage;

/// <summary>
/// Persists and retrieves biometric templates.
/// </summary>
public interface IBiometricTemplateStore
{
    /// <summary>
    /// Returns null for a reference that holds no stored template.
    /// </summary>
    BiometricTemplate? Load(string reference);
    /// <summary>
    /// The result can be shorter than the references passed in when some cannot be loaded.
    /// </summary>
    IReadOnlyList<BiometricTemplate> LoadAll(IEnumerable<string> references);

    /// <summary>Returns the reference a later <see cref="Load"/> accepts.</summary>
    string Save(BiometricTemplate template);

    /// <remarks>Removing a reference that does not exist is not an error.</remarks>
    void Delete(string reference);
}
