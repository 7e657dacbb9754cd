/*
 * Pairs loaded owner-guard data with how the load ended.
 */
namespace PelneDex.Infrastructure.Security;

public sealed record OwnerGuardLoadResult(OwnerGuardData Data, OwnerGuardLoadStatus Status);
