namespace PelneDex.Core.Vision;

/// <summary>How sure the engine is that the face in frame is an authorized user.</summary>
/// <remarks>
/// Three states rather than a boolean because the gap between "not sure" and
/// "not present" is the entire point of this design. An unsure match keeps a
/// secured workstation secured; an absent user does not.
/// </remarks>
public enum IdentityConfidence
{
    /// <summary>No authorized face in frame.</summary>
    Unknown = 0,

    /// <summary>A face that quite closely resembles an authorized one, but not confidently.</summary>
    Uncertain = 1,

    /// <summary>A face that confidently matches an authorized user.</summary>
    Authorized = 2
}
