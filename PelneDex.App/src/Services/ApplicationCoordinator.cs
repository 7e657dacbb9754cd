/*
 * Runs the startup sequence and keeps the shared health flags, the saved MonitoringEnabled setting
 * and the running monitor in step. Initialize loads configuration, records each blocking issue in
 * ApplicationHealth, then starts monitoring or switches the saved flag off. TryStartProtection and
 * StopProtection change the monitor and save the matching flag together. RefreshReadiness
 * recomputes every flag except ConfigurationCorrupted.
 */
using PelneDex.Core.Events;
using PelneDex.Core.Platform;
using PelneDex.Core.Sessions;
using PelneDex.Core.Storage;
using PelneDex.Core.Security;
using PelneDex.Infrastructure;
using PelneDex.Infrastructure.Events;
using PelneDex.Infrastructure.Persistence;
using Microsoft.Extensions.Logging;

namespace PelneDex.App.Services;

/// <summary>
/// Owns startup decisions, readiness and protection state.
/// </summary>
public sealed class ApplicationCoordinator : IDisposable
{
    private readonly ApplicationPaths _paths;
    private readonly ConfigurationService _configuration;
    private readonly VisionPipelineProvider _vision;
    private readonly CachedAuthorizationDirectory _directory;
    private readonly EnrolledTemplateCache _templates;
    private readonly UserManagementService _users;
    private readonly OwnerGuardService _ownerGuard;
    private readonly MonitoringService _monitoring;
    private readonly IWindowsSessionMonitor _sessionMonitor;
    private readonly IStartupRegistration _startup;
    private readonly SecurityEventLogger _events;
    /// <summary>
    /// This is the shared flag set. CanProtect is true only when every flag is cleared, so any
    /// single Set(issue, true) blocks protection.
    /// </summary>
    private readonly ApplicationHealth _health;
    private readonly ILogger<ApplicationCoordinator> _logger;
    private bool _disposed;

    public ApplicationCoordinator(ApplicationPaths paths, ConfigurationService configuration,
                                  VisionPipelineProvider vision,
                                  CachedAuthorizationDirectory directory,
                                  EnrolledTemplateCache templates, UserManagementService users,
                                  OwnerGuardService ownerGuard, MonitoringService monitoring,
                                  IWindowsSessionMonitor sessionMonitor, IStartupRegistration startup,
                                  SecurityEventLogger events, ApplicationHealth health,
                                  ILogger<ApplicationCoordinator> logger)
    {
        _paths = paths;
        _configuration = configuration;
        _vision = vision;
        _directory = directory;
        _templates = templates;
        _users = users;
        _ownerGuard = ownerGuard;
        _monitoring = monitoring;
        _sessionMonitor = sessionMonitor;
        _startup = startup;
        _events = events;
        _health = health;
        _logger = logger;
    }

    /// <summary>True if the first-run wizard must be shown before protection.</summary>
    public bool RequiresFirstRun { get; private set; }

    public void Initialize()
    {
        _paths.EnsureCreated();

        var loadStatus = _configuration.Load();
        // Only the load result sets this flag. RefreshReadiness never touches it, and nothing in
        // this class clears it afterwards.
        _health.Set(HealthIssue.ConfigurationCorrupted,
                    loadStatus == ConfigurationLoadStatus.Corrupted);

        _health.Set(HealthIssue.ModelIntegrityFailed, !_vision.IsAvailable);
        _directory.Refresh();
        _templates.Refresh();
        _health.Set(HealthIssue.TemplatesDegraded, _templates.Degraded);

        _ownerGuard.Initialize();

        var hasOwner = _users.HasEnabledOwner();
        _health.Set(HealthIssue.NoOwnerEnrolled, !hasOwner);
        _health.Set(HealthIssue.NoCameraSelected,
                    string.IsNullOrWhiteSpace(_configuration.Current.CameraDeviceId));
        // The wizard is required exactly when no enabled owner exists, which mirrors the
        // NoOwnerEnrolled flag set above.
        RequiresFirstRun = !hasOwner;

        _sessionMonitor.Start();
        _events.Publish(SecurityEventType.ApplicationStarted, SecurityEventSeverity.Information);
        _users.PublishExpirations();
        _events.ApplyRetention(_configuration.Current.Logging.EventRetentionDays);
        SynchroniseStartupRegistration();
        RefreshReadiness();

        // The start fails closed: a saved MonitoringEnabled of true is honoured only when no issue
        // is set. Otherwise the setting is turned off and the active issue flags go into a
        // critical ProtectionDisabled event.
        if (_configuration.Current.MonitoringEnabled && _health.CanProtect)
        {
            _monitoring.Start();
        }
        else if (_configuration.Current.MonitoringEnabled)
        {
            _configuration.Update(current => current with { MonitoringEnabled = false });
            _events.Publish(SecurityEventType.ProtectionDisabled,
                            SecurityEventSeverity.Critical, _health.Issues.ToString());
        }
    }

    /// <summary>Starts monitoring only when readiness has no blocking issue.</summary>
    public bool TryStartProtection()
    {
        // Readiness is recomputed first, so a user, camera or template change made since the last
        // check counts before the gate is tested.
        RefreshReadiness();
        if (!_health.CanProtect)
        {
            return false;
        }

        _monitoring.Start();
        // Start can return without running. The flag is therefore saved only after IsRunning
        // confirms the start, and a false result leaves MonitoringEnabled as it was.
        if (!_monitoring.IsRunning)
        {
            return false;
        }

        _configuration.Update(current => current with { MonitoringEnabled = true });
        return true;
    }

    public void StopProtection()
    {
        // Stops first, then saves false so the next Initialize does not restart monitoring.
        _monitoring.Stop();
        _configuration.Update(current => current with { MonitoringEnabled = false });
    }

    /// <summary>Recomputes the readiness indicators.</summary>
    public void RefreshReadiness()
    {
        _directory.Refresh();
        _templates.Refresh();
        _health.Set(HealthIssue.TemplatesDegraded, _templates.Degraded);
        _health.Set(HealthIssue.NoOwnerEnrolled, !_users.HasEnabledOwner());
        _health.Set(HealthIssue.NoCameraSelected,
                    string.IsNullOrWhiteSpace(_configuration.Current.CameraDeviceId));
        _health.Set(HealthIssue.ModelIntegrityFailed, !_vision.IsAvailable);
        // The monitor's user list is refreshed even while it is stopped. The owner guard is told
        // about an owner on every call where one exists, not only the first.
        _monitoring.RefreshEnrolledUsers();

        if (_users.HasEnabledOwner())
        {
            _ownerGuard.NotifyOwnerEnrolled();
        }
    }

    public void SetStartWithWindows(bool enabled)
    {
        // The sync reads Current afterwards, so if validation rejects the change, registration is
        // reconciled with the unchanged setting.
        _configuration.Update(current => current with { StartWithWindows = enabled });
        SynchroniseStartupRegistration();
    }

    public void SynchroniseStartup() => SynchroniseStartupRegistration();

    public void Shutdown()
    {
        // The stop event is published whether or not monitoring was running. Unlike
        // StopProtection, this leaves MonitoringEnabled as saved, so the next Initialize can
        // resume protection.
        if (_monitoring.IsRunning)
        {
            _monitoring.Stop();
        }

        _events.Publish(SecurityEventType.ApplicationStopped, SecurityEventSeverity.Warning);
    }

    public void Dispose()
    {
        // Repeated calls do nothing. Only the monitor, vision pipeline and session monitor are
        // disposed here.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _monitoring.Dispose();
        _vision.Dispose();
        _sessionMonitor.Dispose();
    }

    private void SynchroniseStartupRegistration()
    {
        try
        {
            var shouldRun = _configuration.Current.StartWithWindows;
            // Registration is written only when it differs from the setting. The three listed
            // exception kinds are logged and swallowed so the caller continues; any other
            // exception propagates.
            if (_startup.IsEnabled() != shouldRun)
            {
                _startup.SetEnabled(shouldRun);
            }
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException
                                                      or System.Security.SecurityException
                                                      or InvalidOperationException)
        {
            _logger.LogWarning(exception, "Startup registration could not be synchronised");
        }
    }
}
