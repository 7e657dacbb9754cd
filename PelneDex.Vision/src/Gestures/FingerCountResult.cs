namespace PelneDex.Vision.Gestures;

/// <summary>Result of counting raised fingers on the largest hand.</summary>
public sealed record FingerCountResult(bool HandDetected, int FingerCount, int HandCount);
