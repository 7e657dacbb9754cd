namespace PelneDex.Core.Configuration;

/// <summary>
/// A structure that can check its own consistency.
/// </summary>
/// <remarks>
/// Implemented by every settings record. Validation is a method on the value
/// rather than an external validator because a value with no opinion about
/// its own legality is easy to put into an illegal state somewhere in the
/// middle of the program, when the validator is no longer nearby.
/// </remarks>
public interface IValidatable
{
    /// <summary>Every problem found. Empty when the value is valid.</summary>
    IReadOnlyList<ValidationIssue> Validate();
}
