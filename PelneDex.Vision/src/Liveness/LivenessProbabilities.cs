namespace PelneDex.Vision.Liveness;

/// <summary>
/// Holds one probability for each class: printed spoof, live and replay spoof.
/// </summary>
public readonly record struct LivenessProbabilities(float PrintedSpoof, float Live, float ReplaySpoof);
