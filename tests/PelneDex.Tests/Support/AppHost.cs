using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using OpenCvSharp;
using PelneDex.App.Services;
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
using PelneDex.Stubs;
using PelneDex.Vision.Gestures;
using PelneDex.Vision.Models;
using PelneDex.Windows.Cameras;

namespace PelneDex.Tests.Support;

/// <summary>
/// The App's WPF-free services registered as App.BuildServices registers them, on a temp data folder,
/// the tiny models, a hand-moved clock and the stand-ins for the camera and Windows. The camera
/// serves one image file, which <see cref="Show"/> replaces.
/// </summary>
public sealed class AppHost : IDisposable
{
    private readonly TempDirectory _root = new();
    private readonly ServiceProvider _services;
    private readonly string _cameraFolder;

    public AppHost(bool models = true)
    {
        var paths = new ApplicationPaths(_root.Path);
        TinyModels.WriteModels(paths.ModelDirectory);
        _cameraFolder = Directory.CreateDirectory(Path.Combine(_root.Path, "camera")).FullName;
        CameraId = Path.Combine(_cameraFolder, "frame%03d.png");

        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton<TimeProvider>(Clock);
        services.AddSingleton(paths);
        services.AddSingleton<SqliteDatabase>();
        services.AddSingleton<IKeyProtector, SoftwareKeyProtector>();
        services.AddSingleton<MasterKeyProvider>();
        services.AddSingleton<IPayloadProtector, AesGcmPayloadProtector>();
        services.AddSingleton<IAuthorizedUserRepository, SqliteAuthorizedUserRepository>();
        services.AddSingleton<IBiometricTemplateStore, SqliteBiometricTemplateStore>();
        services.AddSingleton<ISecurityEventRepository, SqliteSecurityEventRepository>();
        services.AddSingleton<SecurityEventLogger>();
        services.AddSingleton<ISecurityEventSink>(provider => provider.GetRequiredService<SecurityEventLogger>());
        services.AddSingleton<IConfigurationStore, JsonConfigurationStore>();
        services.AddSingleton<CachedAuthorizationDirectory>();
        services.AddSingleton<IAuthorizationDirectory>(provider => provider.GetRequiredService<CachedAuthorizationDirectory>());
        services.AddSingleton<EnrolledTemplateCache>();
        services.AddSingleton(new ModelCatalog(models ? paths.ModelDirectory : _root.Path));
        services.AddSingleton<VisionPipelineProvider>();
        services.AddSingleton<FingerCountEstimator>();
        services.AddSingleton<ICameraCapture, VideoFileCamera>();
        services.AddSingleton<IWorkstationLocker>(Locker);
        services.AddSingleton<IWindowsSessionMonitor>(Session);
        services.AddSingleton<IStartupRegistration, MemoryStartupRegistration>();
        services.AddSingleton(provider => new SecurityDecisionEngine(
            provider.GetRequiredService<TimeProvider>(),
            provider.GetRequiredService<IAuthorizationDirectory>(),
            SecurityPolicy.Balanced));
        services.AddSingleton<ApplicationHealth>();
        services.AddSingleton<ConfigurationService>();
        services.AddSingleton<MonitoringService>();
        services.AddSingleton<OwnerGuardStore>();
        services.AddSingleton<OwnerGuardService>();
        services.AddSingleton<OwnerVerificationService>();
        services.AddSingleton<EnrollmentService>();
        services.AddSingleton<UserManagementService>();
        services.AddSingleton<ApplicationCoordinator>();
        _services = services.BuildServiceProvider();
    }

    public ManualTimeProvider Clock { get; } = new(new DateTimeOffset(2026, 3, 2, 8, 0, 0, TimeSpan.Zero));

    public ManualSessionMonitor Session { get; } = new();

    public RecordingWorkstationLocker Locker { get; } = new();

    /// <summary>The image sequence the camera opens.</summary>
    public string CameraId { get; }

    public IServiceProvider Services => _services;

    public T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    /// <summary>Puts the frame in front of the camera (replacing the file in one step) and disposes it.</summary>
    public void Show(Mat frame)
    {
        using (frame)
        {
            var next = Path.Combine(_cameraFolder, "next.png");
            Cv2.ImWrite(next, frame);
            File.Move(next, Path.Combine(_cameraFolder, "frame000.png"), overwrite: true);
        }
    }

    /// <summary>Selects the camera and lets monitoring run its cycles quickly.</summary>
    public void UseCamera() => Assert.Empty(Get<ConfigurationService>().Update(current => current with
    {
        CameraDeviceId = CameraId,
        Processing = current.Processing with { IdleInferenceRate = 30, NormalInferenceRate = 30, ElevatedInferenceRate = 60 }
    }));

    /// <summary>
    /// Enrolls the face of the given identity through the enrollment service. The tiny detector
    /// gives every face the same pose, so each sample after the first waits out the pose check.
    /// </summary>
    public Guid Enroll(int identity = 0, UserRole role = UserRole.Owner)
    {
        Show(TinyModels.FaceFrame(identity));
        var enrollment = Get<EnrollmentService>();
        Assert.True(enrollment.StartSession());
        for (var attempt = 0; attempt < 200 && enrollment.CaptureSample(commit: true).AcceptedSamples < enrollment.RequiredSamples; attempt++) { }
        var outcome = enrollment.Complete($"User {identity}", role, null, null, null, allowDuplicate: false);
        Assert.True(outcome.Succeeded);
        return outcome.UserId;
    }

    /// <summary>The stored security event log, oldest first.</summary>
    public IReadOnlyList<SecurityEvent> Events() =>
        Get<ISecurityEventRepository>().Query(new SecurityEventQuery(Limit: 10_000, NewestFirst: false));

    /// <summary>Waits up to ten seconds for the condition, then asserts it.</summary>
    public static void Until(Func<bool> condition, string what)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!condition() && DateTime.UtcNow < deadline) Thread.Sleep(10);
        Assert.True(condition(), what);
    }

    public void Dispose()
    {
        _services.Dispose();
        SqliteConnection.ClearAllPools();
        _root.Dispose();
    }
}
