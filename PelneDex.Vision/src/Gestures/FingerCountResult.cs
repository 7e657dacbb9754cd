namespace PelneDex.Vision.Gestures;

/// <summary>Result of counting raised fingers over all detected hands.</summary>
public sealed record FingerCountResult(bool HandDetected, int FingerCount, int HandCount);
