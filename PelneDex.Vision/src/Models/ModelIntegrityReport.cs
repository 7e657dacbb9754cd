/*
 * Pairs an integrity status with the affected paths or file names.
 */
namespace PelneDex.Vision.Models;

public sealed record ModelIntegrityReport(
    ModelIntegrityStatus Status,
    IReadOnlyList<string> AffectedFiles);
