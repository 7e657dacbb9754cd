/*
 * Holds the persisted owner-guard state: settings, an optional passphrase secret, a failed-attempt
 * count and an optional lock expiry.
 */
namespace PelneDex.Infrastructure.Security;

using System;
using PelneDex.Core.Security.OwnerGuard;

public sealed record OwnerGuardData
{
    public int Version { get; init; } = 1;
    public required OwnerGuardSettings Settings { get; init; }
    public PassphraseSecret? Passphrase { get; init; }
    public int FailedAttempts { get; init; }
    public DateTimeOffset? LockedUntil { get; init; }

    /// <summary>
    /// Each access builds a new instance with no passphrase, zero failures and no lock.
    /// </summary>
    public static OwnerGuardData Missing => new() { Settings = OwnerGuardSettings.Default };
    public static OwnerGuardData FailClosed => new() { Settings = OwnerGuardSettings.FailClosed };
}
