using System.IO;
using PelneDex.Core.Biometrics;
using PelneDex.Core.Events;
using PelneDex.Core.Security.OwnerGuard;
using PelneDex.Core.Storage;
using PelneDex.Core.Users;
using PelneDex.Infrastructure.Persistence;
using PelneDex.Infrastructure.Security;
using Microsoft.Extensions.Logging;

namespace PelneDex.App.Services;

/// <summary>
/// Owns the desktop owner-verification guard. The guard verifies the registered owner before a
/// protected administrative action is allowed, either by a private passphrase or by the owner's
/// face -- whichever combination of enrolled factors is available and the protection mode allow.
///
/// State is loaded once at startup and kept in memory; every change is written through to the
/// sealed <see cref="OwnerGuardStore"/> immediately so a mid-session energy cut cannot lose an
/// owner-chosen lockout. A file that fails its integrity check keeps the guard active (fail-closed)
/// until the owner saves the guard settings again.
/// </summary>
public sealed class OwnerGuardService
{
    private readonly OwnerGuardStore _store;
    private readonly IAuthorizedUserRepository _users;
    private readonly EnrolledTemplateCache _templates;
    private readonly ISecurityEventSink _events;
    private readonly TimeProvider _time;
    private readonly ILogger<OwnerGuardService> _logger;
    private readonly Lock _gate = new();

    private OwnerGuardData _data = OwnerGuardData.Missing;
    private OwnerGuardLoadStatus _status;
    private bool _initialized;

    public OwnerGuardService(
        OwnerGuardStore store,
        IAuthorizedUserRepository users,
        EnrolledTemplateCache templates,
        ISecurityEventSink events,
        TimeProvider time,
        ILogger<OwnerGuardService> logger)
    {
        _store = store;
        _users = users;
        _templates = templates;
        _events = events;
        _time = time;
        _logger = logger;
    }

    /// <summary>Raised after any setting, passphrase, or lockout state changes.</summary>
    public event EventHandler? Changed;

    /// <summary>Loads persisted state. Safe to call once at application startup.</summary>
    public void Initialize()
    {
        lock (_gate)
        {
            var result = _store.Load();
            _data = result.Data;
            _status = result.Status;
            _initialized = true;

            if (_status == OwnerGuardLoadStatus.Tampered)
            {
                _logger.LogError("Owner guard state failed integrity check; enforcing fail-closed policy");
                _events.Publish(SecurityEventType.OwnerGuardSettingsChanged, SecurityEventSeverity.Critical, "Tampered");
            }

            // Upgrade a fresh install: once an owner exists and the guard can actually run, it is on
            // by default unless the owner has explicitly chosen to disable it.
            if (_status == OwnerGuardLoadStatus.Missing && OwnerExists)
            {
                _data = _data with { Settings = _data.Settings with { Enabled = true } };
                PersistLocked();
            }
        }
    }

    /// <summary>Whether the dashboard owner account exists at all.</summary>
    public bool OwnerExists => _users.CountOwners(false) > 0;

    /// <summary>Whether the guard is active (owner exists and the feature is enabled or fail-closed).</summary>
    public bool IsActive
    {
        get
        {
            lock (_gate)
                return OwnerExists && (_data.Settings.Enabled || _status == OwnerGuardLoadStatus.Tampered);
        }
    }

    /// <summary>Whether the state file reported tampering; survives until the settings are saved again.</summary>
    public bool WasTampered
    {
        get
        {
            lock (_gate)
                return _status == OwnerGuardLoadStatus.Tampered;
        }
    }

    /// <summary>Whether a private passphrase has been set.</summary>
    public bool HasPassphrase
    {
        get
        {
            lock (_gate)
                return _data.Passphrase is not null;
        }
    }

    public OwnerGuardSettings Settings
    {
        get
        {
            lock (_gate)
                return _data.Settings;
        }
    }

    /// <summary>Whether the owner has at least one face template on file.</summary>
    public bool OwnerTemplateAvailable
    {
        get
        {
            var owner = OwnerUserId;
            // This reads the repository and template cache outside _gate, and EffectiveMode calls
            // it while holding the lock.
            return owner is not null && _templates.Templates.Any(t => t.UserId == owner.Value);
        }
    }

    /// <summary>
    /// Only the first owner found is used, even if the repository returns several.
    /// </summary>
    public Guid? OwnerUserId => _users.GetAll().FirstOrDefault(u => u.Role == UserRole.Owner)?.Id;

    /// <summary>
    /// The mode that will actually be used for verification, accounting for which factors are
    /// available. Desired passphrase-only with no passphrase falls back to face-only and vice
    /// versa, so an owner is never locked out by absent enrollment.
    /// </summary>
    public OwnerVerificationMode EffectiveMode
    {
        get
        {
            lock (_gate)
            {
                var hasFace = OwnerTemplateAvailable;
                var hasPassphrase = _data.Passphrase is not null;
                // The mode falls back to whichever factor is enrolled. With neither enrolled it
                // yields FaceOnly.
                return _data.Settings.Mode switch
                {
                    OwnerVerificationMode.FaceAndPassphrase when hasFace && hasPassphrase => OwnerVerificationMode.FaceAndPassphrase,
                    OwnerVerificationMode.FaceAndPassphrase when hasFace => OwnerVerificationMode.FaceOnly,
                    OwnerVerificationMode.FaceAndPassphrase => OwnerVerificationMode.PassphraseOnly,
                    OwnerVerificationMode.PassphraseOnly when hasPassphrase => OwnerVerificationMode.PassphraseOnly,
                    OwnerVerificationMode.PassphraseOnly when hasFace => OwnerVerificationMode.FaceOnly,
                    OwnerVerificationMode.FaceOnly when hasFace => OwnerVerificationMode.FaceOnly,
                    OwnerVerificationMode.FaceOnly when hasPassphrase => OwnerVerificationMode.PassphraseOnly,
                    _ => OwnerVerificationMode.FaceOnly,
                };
            }
        }
    }

    /// <summary>True once initialized, when an owner exists and the guard is enabled or fail-closed.</summary>
    public bool RequiresVerification()
    {
        lock (_gate)
        {
            // Before Initialize runs, the stored state is unknown and this returns false, so
            // actions are not gated during startup.
            if (!_initialized)
                return false;
            // A tampered load keeps verification required even if the stored settings say
            // disabled. Only UpdateSettings clears that status.
            return OwnerExists && (_data.Settings.Enabled || _status == OwnerGuardLoadStatus.Tampered);
        }
    }

    /// <summary>Whether verification attempts are currently locked out.</summary>
    public bool IsLockedOut(out TimeSpan remaining)
    {
        lock (_gate)
        {
            if (_data.LockedUntil is { } until)
            {
                // An expired LockedUntil is left in place and reported as not locked. It is
                // cleared on the next success or passphrase change.
                remaining = until - _time.GetUtcNow();
                if (remaining > TimeSpan.Zero)
                    return true;
            }
            remaining = TimeSpan.Zero;
            return false;
        }
    }

    /// <summary>Checks <paramref name="passphrase"/> against the stored hash.</summary>
    public bool VerifyPassphrase(string passphrase)
    {
        lock (_gate)
        {
            return _data.Passphrase is { } secret && PassphraseHasher.Verify(passphrase, secret);
        }
    }

    /// <summary>Records a successful verification and clears the failure counter and any lockout.</summary>
    public void RegisterSuccess()
    {
        lock (_gate)
        {
            // The store is written only when there is something to clear, which avoids a write on
            // every routine success.
            if (_data.FailedAttempts != 0 || _data.LockedUntil is not null)
            {
                _data = _data with { FailedAttempts = 0, LockedUntil = null };
                PersistLocked();
            }
        }
        // Events and Changed are raised after the lock is released, so handlers that call back
        // into this service do not run while holding _gate.
        _events.Publish(SecurityEventType.OwnerGuardPassed, SecurityEventSeverity.Information);
    }

    /// <summary>Records a failed verification; after the configured number of failures a lockout begins.</summary>
    public void RegisterFailure()
    {
        var lockedOut = false;
        lock (_gate)
        {
            var failed = _data.FailedAttempts + 1;
            // An existing lockout is carried over unchanged on failures below the limit, so a
            // failure never shortens it.
            DateTimeOffset? locked = _data.LockedUntil;
            // When the count reaches the limit, the lockout starts and the counter resets to zero.
            // For example, with a limit of 3, the third failure locks out and the next window
            // allows three more tries.
            if (failed >= _data.Settings.MaxFailedAttempts)
            {
                locked = _time.GetUtcNow() + _data.Settings.LockoutDuration;
                failed = 0;
                lockedOut = true;
            }
            _data = _data with { FailedAttempts = failed, LockedUntil = locked };
            PersistLocked();
        }
        _events.Publish(
            lockedOut ? SecurityEventType.OwnerGuardLockout : SecurityEventType.OwnerGuardFailed,
            lockedOut ? SecurityEventSeverity.Critical : SecurityEventSeverity.Warning);
    }

    /// <summary>Call when the owner's face template is enrolled; turns the guard on by default.</summary>
    public void NotifyOwnerEnrolled()
    {
        var changed = false;
        lock (_gate)
        {
            // This call re-enables the guard even if the owner had disabled it earlier.
            if (!_data.Settings.Enabled)
            {
                _data = _data with { Settings = _data.Settings with { Enabled = true } };
                PersistLocked();
                changed = true;
            }
        }
        if (changed)
            Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Sets or replaces the private passphrase.</summary>
    public void SetPassphrase(string passphrase)
    {
        var secret = PassphraseHasher.Create(passphrase);
        lock (_gate)
        {
            // A new passphrase also clears failures and any lockout, so setting it ends an active
            // lockout.
            _data = _data with { Passphrase = secret, FailedAttempts = 0, LockedUntil = null };
            PersistLocked();
        }
        _events.Publish(SecurityEventType.OwnerPassphraseChanged, SecurityEventSeverity.Warning);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Removes the passphrase. The guard keeps protecting actions through face verification.</summary>
    public void RemovePassphrase()
    {
        lock (_gate)
        {
            // The failure count and lockout are left unchanged here, unlike in SetPassphrase.
            _data = _data with { Passphrase = null };
            PersistLocked();
        }
        _events.Publish(SecurityEventType.OwnerPassphraseChanged, SecurityEventSeverity.Warning);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void UpdateSettings(OwnerGuardSettings settings)
    {
        lock (_gate)
        {
            // Settings are sanitized before storing, so limits such as MaxFailedAttempts come from
            // Sanitized rather than from the caller.
            _data = _data with { Settings = settings.Sanitized() };
            // Saving settings is the only place that leaves the fail-closed tampered status.
            _status = OwnerGuardLoadStatus.Loaded;
            PersistLocked();
        }
        _events.Publish(SecurityEventType.OwnerGuardSettingsChanged, SecurityEventSeverity.Warning);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Records that the owner prompt was shown, so operators can audit prompt frequency.</summary>
    public void NotifyChallenge() =>
        _events.Publish(SecurityEventType.OwnerGuardChallenged, SecurityEventSeverity.Information);

    /// <summary>Must be called while <see cref="_gate"/> is held.</summary>
    private void PersistLocked()
    {
        try
        {
            _store.Save(_data);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogError(ex, "Owner guard state could not be persisted");
        }
    }
}
