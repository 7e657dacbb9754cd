/*
 * Persists the application configuration as a JSON document whose keys are named one by one in
 * code. Load reads the file into an AppConfiguration through Parse, where a typed helper reads
 * each field and falls back to a default when the key is missing or has the wrong JSON type. Load
 * then runs the configuration's own Validate and, if that reports issues, its WithSafeFallback.
 * Save builds a fresh JsonObject through Serialize and passes the UTF-8 bytes to AtomicFile, so
 * Parse and Serialize must use the same key names for a setting to survive a round trip. Keys
 * outside that list are ignored on load and dropped on the next save.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using PelneDex.Core.Configuration;
using PelneDex.Core.Security;
using PelneDex.Core.Storage;
using PelneDex.Core.Vision;
using PelneDex.Infrastructure.Storage;

namespace PelneDex.Infrastructure.Configuration;

/// <summary>Reads and writes explicitly named fields of a JSON configuration record.</summary>
public sealed class JsonConfigurationStore : IConfigurationStore
{
    /// <summary>
    /// This only affects how saved files are laid out; Parse reads indented and compact JSON alike.
    /// </summary>
    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };
    private readonly ApplicationPaths _paths;

    /// <summary>Initializes the store for a device-protected application root.</summary>
    public JsonConfigurationStore(ApplicationPaths paths)
    {
        _paths = paths;
    }

    /// <summary>Loads, validates, and if needed repairs persisted configuration.</summary>
    public ConfigurationLoadResult Load()
    {
        if (!File.Exists(_paths.ConfigurationPath))
        {
            // A missing file is replaced on disk by defaults, so the next load reports Loaded
            // rather than Created.
            var defaults = AppConfiguration.Default;
            // Save also calls EnsureCreated, and any exception it throws propagates out of Load,
            // because only the parse and read below are guarded.
            Save(defaults);
            return new ConfigurationLoadResult(defaults, ConfigurationLoadStatus.Created, Array.Empty<ValidationIssue>());
        }

        JsonObject? root;
        try
        {
            // A document whose top level is not an object yields null here and is reported as
            // Corrupted below, not thrown.
            root = JsonNode.Parse(File.ReadAllText(_paths.ConfigurationPath, Encoding.UTF8)) as JsonObject;
        }
        catch (JsonException)
        {
            // Unparseable JSON, a read failure and a non-object root all give Default with
            // Corrupted status and an empty issue list. Unlike the missing-file case, the file on
            // disk is left as it is.
            return new ConfigurationLoadResult(AppConfiguration.Default, ConfigurationLoadStatus.Corrupted, Array.Empty<ValidationIssue>());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new ConfigurationLoadResult(AppConfiguration.Default, ConfigurationLoadStatus.Corrupted, Array.Empty<ValidationIssue>());
        }

        if (root is null)
        {
            return new ConfigurationLoadResult(AppConfiguration.Default, ConfigurationLoadStatus.Corrupted, Array.Empty<ValidationIssue>());
        }

        // Parse never rejects missing or mistyped fields; it substitutes defaults field by field,
        // so the configuration that Validate sees can be partly from the file and partly default.
        var parsed = Parse(root);
        var issues = parsed.Validate();
        if (issues.Count == 0)
        {
            return new ConfigurationLoadResult(parsed, ConfigurationLoadStatus.Loaded, issues);
        }

        // Repaired reports the issues found in the parsed values, not the fallback's. If the
        // fallback still fails validation, the whole file is replaced by Default and the
        // fallback's issues are reported instead. Neither result is saved here, so the file keeps
        // its invalid content until Save is called.
        var fallback = parsed.WithSafeFallback();
        var fallbackIssues = fallback.Validate();
        return fallbackIssues.Count == 0
            ? new ConfigurationLoadResult(fallback, ConfigurationLoadStatus.Repaired, issues)
            : new ConfigurationLoadResult(AppConfiguration.Default, ConfigurationLoadStatus.Corrupted, fallbackIssues);
    }

    /// <summary>Writes configuration atomically without persisting credential material.</summary>
    public void Save(AppConfiguration configuration)
    {
        _paths.EnsureCreated();
        // Only the keys listed in Serialize reach the file, so an AppConfiguration property
        // without an entry there is lost on the next Load.
        var json = Serialize(configuration);
        var bytes = Encoding.UTF8.GetBytes(json.ToJsonString(WriteOptions));
        AtomicFile.Write(_paths.ConfigurationPath, bytes);
    }

    private static AppConfiguration Parse(JsonObject root)
    {
        // A section that is missing, null or not a JSON object becomes an empty object, so every
        // field in it takes its default instead of failing.
        var policy = Section(root, "policy");
        var thresholds = Section(root, "recognitionThresholds");
        var quality = Section(root, "faceQualityThresholds");
        var processing = Section(root, "processing");
        var logging = Section(root, "logging");
        var profile = Enum(root, "profile", SecurityProfile.Balanced);
        // An unknown or misspelled profile falls back to Balanced, and so do its policy defaults.
        var security = SecurityPolicy.ForProfile(profile);
        // Unlike policy, the threshold, face-quality, processing and logging defaults do not
        // depend on the profile: a file with any profile and an empty recognitionThresholds
        // section gets RecognitionThresholds.Default.
        var recognition = RecognitionThresholds.Default;
        var faceQuality = FaceQualityThresholds.Default;
        var processingDefaults = ProcessingSettings.Default;
        var loggingDefaults = LoggingSettings.Default;

        // Each field reads its key with a typed helper, using the default given as the last
        // argument. For example, gestureMaxGraceMinutes of 20 gives 20, while 20.5, the string
        // "20" or a missing key gives 15. Policy durations are stored as seconds, so
        // absenceGracePeriodSeconds of 90 becomes a 90-second TimeSpan, and a policy key left out
        // takes the value from the profile's own SecurityPolicy.
        return new AppConfiguration
        {
            SchemaVersion = Int(root, "schemaVersion", AppConfiguration.CurrentSchemaVersion),
            CameraDeviceId = Text(root, "cameraDeviceId"),
            CameraDisplayName = Text(root, "cameraDisplayName"),
            MonitoringEnabled = Bool(root, "monitoringEnabled", false),
            StartWithWindows = Bool(root, "startWithWindows", false),
            GestureGraceEnabled = Bool(root, "gestureGraceEnabled", true),
            GestureMaxGraceMinutes = Int(root, "gestureMaxGraceMinutes", 15),
            StatusNotchEnabled = Bool(root, "statusNotchEnabled", true),
            Profile = profile,
            Policy = new SecurityPolicy
            {
                AbsenceGracePeriod = Seconds(policy, "absenceGracePeriodSeconds", security.AbsenceGracePeriod),
                AuthorizedConfirmationCount = Int(policy, "authorizedConfirmationCount", security.AuthorizedConfirmationCount),
                UnknownConfirmationCount = Int(policy, "unknownConfirmationCount", security.UnknownConfirmationCount),
                UnknownConfirmationWindow = Seconds(policy, "unknownConfirmationWindowSeconds", security.UnknownConfirmationWindow),
                SpoofConfirmationCount = Int(policy, "spoofConfirmationCount", security.SpoofConfirmationCount),
                UncertaintyTolerance = Seconds(policy, "uncertaintyToleranceSeconds", security.UncertaintyTolerance),
                AuthorizationLifetime = Seconds(policy, "authorizationLifetimeSeconds", security.AuthorizationLifetime),
                CameraOutageTolerance = Seconds(policy, "cameraOutageToleranceSeconds", security.CameraOutageTolerance),
                RecoveryWindow = Seconds(policy, "recoveryWindowSeconds", security.RecoveryWindow),
                LockRetryInterval = Seconds(policy, "lockRetryIntervalSeconds", security.LockRetryInterval),
                MaxLockAttempts = Int(policy, "maxLockAttempts", security.MaxLockAttempts),
                MaxConsecutiveCameraLocks = Int(policy, "maxConsecutiveCameraLocks", security.MaxConsecutiveCameraLocks),
                StrictPrivacyMode = Bool(policy, "strictPrivacyMode", security.StrictPrivacyMode),
                AllowMultipleAuthorizedUsers = Bool(policy, "allowMultipleAuthorizedUsers", security.AllowMultipleAuthorizedUsers)
            },
            Thresholds = new RecognitionThresholds
            {
                AuthorizedSimilarity = Number(thresholds, "authorizedSimilarity", recognition.AuthorizedSimilarity),
                UncertaintyFloor = Number(thresholds, "uncertaintyFloor", recognition.UncertaintyFloor),
                MinimumCandidateMargin = Number(thresholds, "minimumCandidateMargin", recognition.MinimumCandidateMargin),
                LiveConfidence = Number(thresholds, "liveConfidence", recognition.LiveConfidence),
                SpoofConfidence = Number(thresholds, "spoofConfidence", recognition.SpoofConfidence),
                DetectionScore = (float)Number(thresholds, "detectionScore", recognition.DetectionScore),
                NonMaximumSuppressionIoU = (float)Number(thresholds, "nonMaximumSuppressionIoU", recognition.NonMaximumSuppressionIoU)
            },
            QualityThresholds = new FaceQualityThresholds
            {
                MinimumFaceWidthPixels = Int(quality, "minimumFaceWidthPixels", faceQuality.MinimumFaceWidthPixels),
                MinimumSharpness = Number(quality, "minimumSharpness", faceQuality.MinimumSharpness),
                MinimumMeanLuminance = Number(quality, "minimumMeanLuminance", faceQuality.MinimumMeanLuminance),
                MaximumMeanLuminance = Number(quality, "maximumMeanLuminance", faceQuality.MaximumMeanLuminance),
                MaximumEyeRollRatio = Number(quality, "maximumEyeRollRatio", faceQuality.MaximumEyeRollRatio),
                MaximumNoseOffsetRatio = Number(quality, "maximumNoseOffsetRatio", faceQuality.MaximumNoseOffsetRatio),
                FrameMarginRatio = Number(quality, "frameMarginRatio", faceQuality.FrameMarginRatio)
            },
            Processing = new ProcessingSettings
            {
                RequestedCaptureWidth = Int(processing, "requestedCaptureWidth", processingDefaults.RequestedCaptureWidth),
                RequestedCaptureHeight = Int(processing, "requestedCaptureHeight", processingDefaults.RequestedCaptureHeight),
                ProcessingMaxWidth = Int(processing, "processingMaxWidth", processingDefaults.ProcessingMaxWidth),
                IdleInferenceRate = Number(processing, "idleInferenceRate", processingDefaults.IdleInferenceRate),
                NormalInferenceRate = Number(processing, "normalInferenceRate", processingDefaults.NormalInferenceRate),
                ElevatedInferenceRate = Number(processing, "elevatedInferenceRate", processingDefaults.ElevatedInferenceRate),
                AdaptiveRateEnabled = Bool(processing, "adaptiveRateEnabled", processingDefaults.AdaptiveRateEnabled),
                MaxTrackedFaces = Int(processing, "maxTrackedFaces", processingDefaults.MaxTrackedFaces)
            },
            Logging = new LoggingSettings
            {
                EventRetentionDays = Int(logging, "eventRetentionDays", loggingDefaults.EventRetentionDays),
                DiagnosticsEnabled = Bool(logging, "diagnosticsEnabled", loggingDefaults.DiagnosticsEnabled),
                EventSnapshotsEnabled = Bool(logging, "eventSnapshotsEnabled", loggingDefaults.EventSnapshotsEnabled)
            }
        };
    }

    /// <summary>
    /// Builds the document with the same key names and nesting that Parse reads. TimeSpans are
    /// written as TotalSeconds, and the profile is written as its enum name, which Parse matches
    /// case-insensitively. A null camera id or name is written as JSON null, which Text reads back
    /// as null. The float detection and suppression thresholds are read back as double and cast to
    /// float.
    /// </summary>
    private static JsonObject Serialize(AppConfiguration configuration) => new()
    {
        ["schemaVersion"] = configuration.SchemaVersion,
        ["cameraDeviceId"] = configuration.CameraDeviceId,
        ["cameraDisplayName"] = configuration.CameraDisplayName,
        ["monitoringEnabled"] = configuration.MonitoringEnabled,
        ["startWithWindows"] = configuration.StartWithWindows,
        ["gestureGraceEnabled"] = configuration.GestureGraceEnabled,
        ["gestureMaxGraceMinutes"] = configuration.GestureMaxGraceMinutes,
        ["statusNotchEnabled"] = configuration.StatusNotchEnabled,
        ["profile"] = configuration.Profile.ToString(),
        ["policy"] = new JsonObject
        {
            ["absenceGracePeriodSeconds"] = configuration.Policy.AbsenceGracePeriod.TotalSeconds,
            ["authorizedConfirmationCount"] = configuration.Policy.AuthorizedConfirmationCount,
            ["unknownConfirmationCount"] = configuration.Policy.UnknownConfirmationCount,
            ["unknownConfirmationWindowSeconds"] = configuration.Policy.UnknownConfirmationWindow.TotalSeconds,
            ["spoofConfirmationCount"] = configuration.Policy.SpoofConfirmationCount,
            ["uncertaintyToleranceSeconds"] = configuration.Policy.UncertaintyTolerance.TotalSeconds,
            ["authorizationLifetimeSeconds"] = configuration.Policy.AuthorizationLifetime.TotalSeconds,
            ["cameraOutageToleranceSeconds"] = configuration.Policy.CameraOutageTolerance.TotalSeconds,
            ["recoveryWindowSeconds"] = configuration.Policy.RecoveryWindow.TotalSeconds,
            ["lockRetryIntervalSeconds"] = configuration.Policy.LockRetryInterval.TotalSeconds,
            ["maxLockAttempts"] = configuration.Policy.MaxLockAttempts,
            ["maxConsecutiveCameraLocks"] = configuration.Policy.MaxConsecutiveCameraLocks,
            ["strictPrivacyMode"] = configuration.Policy.StrictPrivacyMode,
            ["allowMultipleAuthorizedUsers"] = configuration.Policy.AllowMultipleAuthorizedUsers
        },
        ["recognitionThresholds"] = new JsonObject
        {
            ["authorizedSimilarity"] = configuration.Thresholds.AuthorizedSimilarity,
            ["uncertaintyFloor"] = configuration.Thresholds.UncertaintyFloor,
            ["minimumCandidateMargin"] = configuration.Thresholds.MinimumCandidateMargin,
            ["liveConfidence"] = configuration.Thresholds.LiveConfidence,
            ["spoofConfidence"] = configuration.Thresholds.SpoofConfidence,
            ["detectionScore"] = configuration.Thresholds.DetectionScore,
            ["nonMaximumSuppressionIoU"] = configuration.Thresholds.NonMaximumSuppressionIoU
        },
        ["faceQualityThresholds"] = new JsonObject
        {
            ["minimumFaceWidthPixels"] = configuration.QualityThresholds.MinimumFaceWidthPixels,
            ["minimumSharpness"] = configuration.QualityThresholds.MinimumSharpness,
            ["minimumMeanLuminance"] = configuration.QualityThresholds.MinimumMeanLuminance,
            ["maximumMeanLuminance"] = configuration.QualityThresholds.MaximumMeanLuminance,
            ["maximumEyeRollRatio"] = configuration.QualityThresholds.MaximumEyeRollRatio,
            ["maximumNoseOffsetRatio"] = configuration.QualityThresholds.MaximumNoseOffsetRatio,
            ["frameMarginRatio"] = configuration.QualityThresholds.FrameMarginRatio
        },
        ["processing"] = new JsonObject
        {
            ["requestedCaptureWidth"] = configuration.Processing.RequestedCaptureWidth,
            ["requestedCaptureHeight"] = configuration.Processing.RequestedCaptureHeight,
            ["processingMaxWidth"] = configuration.Processing.ProcessingMaxWidth,
            ["idleInferenceRate"] = configuration.Processing.IdleInferenceRate,
            ["normalInferenceRate"] = configuration.Processing.NormalInferenceRate,
            ["elevatedInferenceRate"] = configuration.Processing.ElevatedInferenceRate,
            ["adaptiveRateEnabled"] = configuration.Processing.AdaptiveRateEnabled,
            ["maxTrackedFaces"] = configuration.Processing.MaxTrackedFaces
        },
        ["logging"] = new JsonObject
        {
            ["eventRetentionDays"] = configuration.Logging.EventRetentionDays,
            ["diagnosticsEnabled"] = configuration.Logging.DiagnosticsEnabled,
            ["eventSnapshotsEnabled"] = configuration.Logging.EventSnapshotsEnabled
        }
    };

    private static JsonObject Section(JsonObject root, string name) =>
        root[name] as JsonObject ?? new JsonObject();

    /// <summary>
    /// Only a JSON string yields text; a number such as 5 under a text key gives null.
    /// </summary>
    private static string? Text(JsonObject node, string name) =>
        node[name] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    private static bool Bool(JsonObject node, string name, bool fallback) =>
        node[name] is JsonValue value && value.TryGetValue<bool>(out var result) ? result : fallback;

    /// <summary>
    /// Int, Number, Bool and Seconds share one pattern: a present value of the right JSON kind is
    /// used, and anything else takes the caller's fallback, so a mistyped field never throws here.
    /// </summary>
    private static int Int(JsonObject node, string name, int fallback) =>
        node[name] is JsonValue value && value.TryGetValue<int>(out var result) ? result : fallback;

    /// <summary>
    /// An integer literal such as 3 is accepted here and read as 3.0.
    /// </summary>
    private static double Number(JsonObject node, string name, double fallback) =>
        node[name] is JsonValue value && value.TryGetValue<double>(out var result) ? result : fallback;

    /// <summary>
    /// Fractional seconds are kept, so 2.5 becomes a TimeSpan of 2.5 seconds.
    /// </summary>
    private static TimeSpan Seconds(JsonObject node, string name, TimeSpan fallback) =>
        node[name] is JsonValue value && value.TryGetValue<double>(out var result)
            ? TimeSpan.FromSeconds(result)
            : fallback;

    /// <summary>
    /// A name written in any letter case matches its member; a missing key, a non-string value or
    /// an unmatched name gives the fallback.
    /// </summary>
    private static TEnum Enum<TEnum>(JsonObject node, string name, TEnum fallback) where TEnum : struct =>
        Text(node, name) is { } text && System.Enum.TryParse<TEnum>(text, true, out var parsed)
            ? parsed
            : fallback;
}
