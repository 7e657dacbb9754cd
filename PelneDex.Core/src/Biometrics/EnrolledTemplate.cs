namespace PelneDex.Core.Biometrics;

/// <summary>
/// A stored template together with the only identifier that links it back to a
/// person. Used in place of a tuple so the shape is consistent at the boundary
/// between persistence and matching.
/// </summary>
public sealed record EnrolledTemplate(Guid UserId, BiometricTemplate Template);
