/*
 * Declares the service layer's enums: app sections, combinable health issues, enrollment steps,
 * and result codes for face checks, enrollment rejections and user operations.
 */
using System;

namespace PelneDex.App.Services;

public enum AppSection
{
    Dashboard,
    Users,
    Security,
    Camera,
    Events,
    Settings,
    About
}

/// <summary>
/// Values are powers of two so issues combine; for example ConfigurationCorrupted | NoOwnerEnrolled
/// is 10, and None (0) means no issue.
/// </summary>
[Flags]
public enum HealthIssue
{
    None = 0,
    ModelIntegrityFailed = 1,
    ConfigurationCorrupted = 2,
    TemplatesDegraded = 4,
    NoOwnerEnrolled = 8,
    NoCameraSelected = 16
}

public enum EnrollmentStep
{
    LookStraightAhead,
    TurnSlightlyLeft,
    TurnSlightlyRight,
    RaiseChinSlightly,
    LowerChinSlightly,
    LookStraightAheadAgain
}

public enum OwnerFaceOutcome
{
    Verified,
    NotOwner,
    NoFace,
    MultipleFaces,
    Spoof,
    LowQuality,
    CameraUnavailable,
    NoOwnerTemplate,
    Cancelled
}

public enum EnrollmentRejection
{
    None,
    CameraUnavailable,
    NoFace,
    MultipleFaces,
    LowQuality,
    LivenessFailed,
    LivenessUncertain,
    EmbeddingUnavailable,
    PoseTooSimilar
}

public enum UserOperationResult
{
    Succeeded,
    UserNotFound,
    LastOwnerProtected,
    InvalidValidityRange,
    InvalidDisplayName
}
