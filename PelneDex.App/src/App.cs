/*
 * Starts the WPF program as a single running copy, builds the dependency injection container, then
 * brings up the coordinator, tray, optional first-run dialog, status notch and shell window in
 * that order. OnExit tears these down roughly in reverse: notch, tray, coordinator shutdown,
 * container disposal and finally the mutex. BuildServices registers almost every service as a
 * singleton, with only the first-run window, the enrollment window and its view model created anew
 * per request, and ties the file log level to configuration changes.
 */
using System.Threading;
using System.Windows;
using PelneDex.App.Localization;
using PelneDex.App.Services;
using PelneDex.App.ViewModels;
using PelneDex.App.Views;
using PelneDex.Core.Events;
using PelneDex.Core.Platform;
using PelneDex.Core.Security;
using PelneDex.Core.Sessions;
using PelneDex.Core.Storage;
using PelneDex.Core.Users;
using PelneDex.Infrastructure;
using PelneDex.Infrastructure.Configuration;
using PelneDex.Infrastructure.Cryptography;
using PelneDex.Infrastructure.Events;
using PelneDex.Infrastructure.Persistence;
using PelneDex.Infrastructure.Security;
using PelneDex.Vision;
using PelneDex.Vision.Gestures;
using PelneDex.Vision.Models;
using PelneDex.Windows.Cameras;
using PelneDex.Windows.Lifecycle;
using PelneDex.Windows.Sessions;
using PelneDex.Windows.Startup;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace PelneDex.App;

/// <summary>
/// Application entry point and composition root.
/// </summary>
public partial class App : Application
{
    /// <summary>A machine-wide name so that a single account cannot start the program twice.</summary>
    private const string SingleInstanceMutexName = @"Global\PelneDex.SingleInstance";

    /// <summary>
    /// Held from startup until OnExit disposes it, so the name stays taken for as long as this
    /// process runs.
    /// </summary>
    private Mutex? _singleInstanceMutex;
    private ServiceProvider? _services;
    private TrayController? _tray;
    private StatusNotchWindow? _notch;

    /// <inheritdoc />
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // The Global\ prefix puts the name in the namespace shared by all sessions; exclusive is
        // false when another process already created it.
        _singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out bool exclusive);
        if (!exclusive)
        {
            // Returning here leaves the services, tray and notch fields null, so the
            // null-conditional calls in OnExit skip them.
            Shutdown();
            return;
        }

        // Closing the shell or the first-run dialog no longer ends the process; it only ends when
        // Shutdown is called.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        _services = BuildServices();
        ApplicationCoordinator coordinator = _services.GetRequiredService<ApplicationCoordinator>();
        // Initialize runs before RequiresFirstRun is read and before any window is resolved.
        coordinator.Initialize();

        _tray = _services.GetRequiredService<TrayController>();
        // The tray is attached before the first-run dialog, which is modal and holds OnStartup
        // here until it closes.
        _tray.Attach();

        if (coordinator.RequiresFirstRun)
        {
            _services.GetRequiredService<FirstRunWindow>().ShowDialog();
        }

        // When the setting is off, _notch stays null and OnExit skips it.
        if (_services.GetRequiredService<ConfigurationService>().Current.StatusNotchEnabled)
        {
            _notch = _services.GetRequiredService<StatusNotchWindow>();
            _notch.Show();
        }

        _services.GetRequiredService<ShellWindow>().Show();
    }

    /// <inheritdoc />
    protected override void OnExit(ExitEventArgs e)
    {
        _notch?.DetachAndClose();
        _tray?.Dispose();
        // GetService returns null instead of throwing, and the coordinator is shut down while its
        // dependencies still exist, before the container disposes them.
        _services?.GetService<ApplicationCoordinator>()?.Shutdown();
        _services?.Dispose();
        _singleInstanceMutex?.Dispose();
        base.OnExit(e);
    }

    private static ServiceProvider BuildServices()
    {
        ApplicationPaths paths = new();
        paths.EnsureCreated();

        ServiceCollection services = new();
        // Kept in a local so the Changed handler below can adjust its MinimumLevel after the
        // container is built.
        FileLoggerProvider fileLog = new(paths.LogDirectory);

        services.AddLogging(builder =>
        {
            // Information is the floor for every provider; the handler below only moves the file
            // log between Information and Warning.
            builder.SetMinimumLevel(LogLevel.Information);
            builder.AddProvider(fileLog);
        });

        services.AddSingleton(TimeProvider.System);
        services.AddSingleton(paths);
        services.AddSingleton<ILocalizer>(Localizer.Azerbaijani);

        services.AddSingleton<SqliteDatabase>();

        services.AddSingleton<IKeyProtector, PelneDex.Windows.Security.DpapiKeyProtector>();
        services.AddSingleton<MasterKeyProvider>();
        services.AddSingleton<IPayloadProtector, AesGcmPayloadProtector>();

        services.AddSingleton<IAuthorizedUserRepository, SqliteAuthorizedUserRepository>();
        services.AddSingleton<IBiometricTemplateStore, SqliteBiometricTemplateStore>();
        services.AddSingleton<ISecurityEventRepository, SqliteSecurityEventRepository>();
        services.AddSingleton<SecurityEventLogger>();
        // Forwarding registration: ISecurityEventSink resolves to the same SecurityEventLogger
        // singleton rather than a second instance.
        services.AddSingleton<ISecurityEventSink>(provider => provider.GetRequiredService<SecurityEventLogger>());

        services.AddSingleton<IConfigurationStore, JsonConfigurationStore>();

        services.AddSingleton<CachedAuthorizationDirectory>();
        // Same forwarding pattern, so both types share one cached directory.
        services.AddSingleton<IAuthorizationDirectory>(provider => provider.GetRequiredService<CachedAuthorizationDirectory>());
        services.AddSingleton<EnrolledTemplateCache>();

        // A factory is needed because the model directory comes from the ApplicationPaths
        // singleton at resolve time.
        services.AddSingleton(provider => new ModelCatalog(provider.GetRequiredService<ApplicationPaths>().ModelDirectory));
        services.AddSingleton<VisionPipelineProvider>();
        services.AddSingleton<FingerCountEstimator>();

        services.AddSingleton<CameraPermissionProbe>();
        services.AddSingleton<ICameraDeviceEnumerator, DirectShowCameraEnumerator>();
        services.AddSingleton<ICameraCapture, OpenCvCameraCapture>();

        services.AddSingleton<IWorkstationLocker, WorkstationLocker>();
        services.AddSingleton<IWindowsSessionMonitor, WindowsSessionMonitor>();
        services.AddSingleton<IStartupRegistration, RegistryStartupRegistration>();

        // A factory is needed because SecurityPolicy.Balanced is a fixed value the container
        // cannot resolve by itself.
        services.AddSingleton(provider => new SecurityDecisionEngine(
            provider.GetRequiredService<TimeProvider>(),
            provider.GetRequiredService<IAuthorizationDirectory>(),
            SecurityPolicy.Balanced));

        services.AddSingleton<ApplicationHealth>();
        services.AddSingleton<NavigationService>();
        services.AddSingleton<ConfigurationService>();
        services.AddSingleton<MonitoringService>();
        services.AddSingleton<OwnerGuardStore>();
        services.AddSingleton<OwnerGuardService>();
        services.AddSingleton<OwnerVerificationService>();
        services.AddSingleton<OwnerGatePrompt>();
        services.AddSingleton<EnrollmentService>();
        services.AddSingleton<UserManagementService>();
        services.AddSingleton<ApplicationCoordinator>();

        services.AddSingleton<ShellViewModel>();
        services.AddSingleton<DashboardViewModel>();
        services.AddSingleton<UsersViewModel>();
        services.AddSingleton<SecurityViewModel>();
        services.AddSingleton<CameraViewModel>();
        services.AddSingleton<EventsViewModel>();
        services.AddSingleton<SettingsViewModel>();
        services.AddSingleton<AboutViewModel>();

        services.AddSingleton<ShellWindow>();
        services.AddSingleton<StatusNotchWindow>();
        services.AddSingleton<TrayController>();
        services.AddSingleton<EnrollmentWindowLauncher>();

        // Transient because a WPF window cannot be shown again once closed, so each launch needs a
        // fresh instance.
        services.AddTransient<FirstRunWindow>();
        services.AddTransient<EnrollmentWindow>();
        services.AddTransient<EnrollmentViewModel>();

        // Resolving ConfigurationService on the next line creates that singleton here, before
        // OnStartup resolves anything else.
        ServiceProvider provider = services.BuildServiceProvider();
        // Load raises Changed at start and each save raises it again, so the stored diagnostics
        // setting applies from the start and a change takes effect without a restart.
        provider.GetRequiredService<ConfigurationService>().Changed += (_, configuration) =>
            fileLog.MinimumLevel = configuration.Logging.DiagnosticsEnabled ? LogLevel.Information : LogLevel.Warning;
        return provider;
    }
}
