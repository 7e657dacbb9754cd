/*
 * Runs camera-based enrollment of one user for the enrollment window. Initialize must run first:
 * it loads the existing user if there is one, limits which roles can be picked and resets the
 * instruction and progress. StartSession opens the camera session and starts a timer whose ticks
 * capture preview frames without committing them. CaptureSample commits a frame as a sample, and
 * every capture updates the preview, instruction, progress and feedback from the returned attempt.
 * Finish saves the user through the enrollment service, and Cancel abandons it; both stop the
 * session and raise CloseRequested, and Completed tells the caller whether the save succeeded.
 */
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelneDex.App.Localization;
using PelneDex.App.Services;
using PelneDex.Core.Storage;
using PelneDex.Core.Users;
using System.Windows;
using System.Windows.Media.Imaging;

namespace PelneDex.App.ViewModels;

/// <summary>
/// Pairs a role with its localized label so the role picker can bind to both.
/// </summary>
public sealed record UserRoleOption(UserRole Value, string Label);

public sealed partial class EnrollmentViewModel : ObservableObject, IDisposable
{
    private readonly EnrollmentService _enrollment;
    private readonly IAuthorizedUserRepository _users;
    private readonly ILocalizer _localizer;
    private readonly StatusPresenter _presenter;
    /// <summary>
    /// Background priority lets input and rendering run ahead of the periodic preview captures.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _previewTimer;
    /// <summary>
    /// Stays null when a new user is enrolled; it is passed to Complete so an existing record can
    /// be targeted.
    /// </summary>
    private Guid? _existingUserId;
    private bool _disposed;

    [ObservableProperty] private string _displayName = string.Empty;
    [ObservableProperty] private UserRole _role;
    [ObservableProperty] private DateTime? _validUntil;
    [ObservableProperty] private string _instruction = string.Empty;
    [ObservableProperty] private string _feedback = string.Empty;
    [ObservableProperty] private string _progressText = string.Empty;
    [ObservableProperty] private double _progressValue;
    [ObservableProperty] private System.Windows.Media.ImageSource? _preview;
    [ObservableProperty] private bool _sessionActive;
    [ObservableProperty] private bool _canFinish;
    [ObservableProperty] private bool _isTemporary;
    public IReadOnlyList<UserRoleOption> Roles { get; private set; } = Array.Empty<UserRoleOption>();

    public EnrollmentViewModel(EnrollmentService enrollment, IAuthorizedUserRepository users, ILocalizer localizer)
    {
        _enrollment = enrollment;
        _users = users;
        _localizer = localizer;
        _presenter = new StatusPresenter(localizer);
        _previewTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(140)
        };
        _previewTimer.Tick += (_, _) => CaptureFrame(commit: false);
        // Lists every role until Initialize replaces it with the filtered list.
        Roles = [.. Enum.GetValues<UserRole>()
            .Select(role => new UserRoleOption(role, _presenter.Role(role)))];
    }

    public ILocalizer L => _localizer;

    public bool Completed { get; private set; }

    /// <summary>
    /// Bridges the role picker to Role: the getter returns null if Role is not in the current list,
    /// and a null value from the setter is ignored.
    /// </summary>
    public UserRoleOption? SelectedRole
    {
        get => Roles.FirstOrDefault(option => option.Value == Role);
        set
        {
            if (value is not null) Role = value.Value;
        }
    }

    public event EventHandler? CloseRequested;

    public void Initialize(Guid? existingUserId)
    {
        _existingUserId = existingUserId;
        var existing = existingUserId is null ? null : _users.Find(existingUserId.Value);
        // Owner can be offered only while no owner exists or when the user being edited is already
        // an owner.
        bool ownerExists = _users.CountOwners(false) > 0;
        bool allowOwner = !ownerExists || existing?.Role == UserRole.Owner;
        Roles = [.. Enum.GetValues<UserRole>()
            .Where(role => role != UserRole.Owner || allowOwner)
            .Select(role => new UserRoleOption(role, _presenter.Role(role)))];
        // Roles has a plain auto-property setter, so bindings are told about the new list here.
        OnPropertyChanged(nameof(Roles));
        if (existing is not null)
        {
            DisplayName = existing.DisplayName;
            Role = existing.Role;
            ValidUntil = existing.ValidUntil?.LocalDateTime;
        }
        else
        {
            // A new user defaults to Owner while no owner exists, otherwise to TrustedUser.
            Role = allowOwner ? UserRole.Owner : UserRole.TrustedUser;
        }
        // Raised even when Role keeps its value, because the list now holds new option instances
        // and OnRoleChanged would not fire.
        OnPropertyChanged(nameof(SelectedRole));
        Instruction = _presenter.EnrollmentStep(EnrollmentStep.LookStraightAhead);
        ProgressText = _localizer.Format("Enroll.Progress", 0, _enrollment.RequiredSamples);
    }

    /// <summary>
    /// Generated hook that keeps the temporary-user flag and the picker selection in step with
    /// Role.
    /// </summary>
    partial void OnRoleChanged(UserRole value)
    {
        IsTemporary = value == UserRole.TemporaryUser;
        OnPropertyChanged(nameof(SelectedRole));
    }

    [RelayCommand]
    private void StartSession()
    {
        // On failure the timer is not started and SessionActive stays false.
        if (!_enrollment.StartSession())
        {
            Feedback = _localizer["Enroll.CameraRequired"];
            return;
        }
        SessionActive = true;
        Feedback = string.Empty;
        _previewTimer.Start();
    }

    [RelayCommand]
    private void CaptureSample()
    {
        CaptureFrame(commit: true);
    }

    [RelayCommand]
    private void Finish()
    {
        if (string.IsNullOrWhiteSpace(DisplayName))
        {
            Feedback = _localizer["Enroll.NameRequired"];
            return;
        }
        // Expiry applies only to temporary users and is set to the last tick of the picked day,
        // 23:59:59.9999999 local time, with the UTC offset in effect on that day.
        DateTimeOffset? validUntil = IsTemporary && ValidUntil is DateTime date
            ? new DateTimeOffset(date.Date.AddDays(1).AddTicks(-1), TimeZoneInfo.Local.GetUtcOffset(date))
            : null;
        var outcome = _enrollment.Complete(DisplayName.Trim(), Role, null, validUntil, _existingUserId, false);
        // A duplicate match asks for confirmation, defaulting to No; only Yes repeats the save
        // with the last argument set to true.
        if (!outcome.Succeeded && outcome.DuplicateOfUserId is not null)
        {
            string message = _localizer.Format("Enroll.Duplicate", outcome.DuplicateDisplayName ?? string.Empty);
            if (System.Windows.MessageBox.Show(message, _localizer["Enroll.DuplicateTitle"],
                    MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;
            outcome = _enrollment.Complete(DisplayName.Trim(), Role, null, validUntil, _existingUserId, true);
        }
        // Any remaining failure leaves the window and camera session open so the user can retry.
        if (!outcome.Succeeded)
        {
            Feedback = _localizer["Enroll.Failed"];
            return;
        }
        // Set before closing so the launcher reads true once ShowDialog returns.
        Completed = true;
        StopSession();
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void Cancel()
    {
        StopSession();
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose()
    {
        // The guard makes repeated Dispose calls harmless.
        if (_disposed) return;
        _disposed = true;
        StopSession();
    }

    private void StopSession()
    {
        // The timer is stopped before the session is cancelled, so no tick captures a frame
        // afterward.
        _previewTimer.Stop();
        _enrollment.CancelSession();
        SessionActive = false;
    }

    private void CaptureFrame(bool commit)
    {
        // Guards against timer ticks or a capture command arriving after the session has ended.
        if (!_enrollment.SessionActive) return;
        var attempt = _enrollment.CaptureSample(commit);
        if (attempt.Preview is { } preview) Preview = CreateBitmap(preview);
        Instruction = _presenter.EnrollmentStep(attempt.NextStep);
        // Percent of required samples; for example, 3 accepted out of 5 gives 60, and zero
        // required gives 0 instead of NaN or Infinity.
        ProgressValue = attempt.RequiredSamples == 0 ? 0 : 100.0 * attempt.AcceptedSamples / attempt.RequiredSamples;
        ProgressText = _localizer.Format("Enroll.Progress", attempt.AcceptedSamples, attempt.RequiredSamples);
        CanFinish = attempt.AcceptedSamples >= attempt.RequiredSamples;
        // Preview ticks clear the feedback when nothing was rejected and leave it unchanged on
        // PoseTooSimilar; other outcomes show the rejection text, followed by any quality issues.
        if (attempt.Accepted || (!commit && attempt.Rejection == EnrollmentRejection.None))
        {
            Feedback = string.Empty;
        }
        else if (!commit && attempt.Rejection == EnrollmentRejection.PoseTooSimilar)
        {
            return;
        }
        else
        {
            string issues = _presenter.QualityIssues(attempt.QualityIssues);
            Feedback = string.IsNullOrEmpty(issues)
                ? _presenter.EnrollmentRejection(attempt.Rejection)
                : _presenter.EnrollmentRejection(attempt.Rejection) + " " + issues;
        }
    }

    /// <summary>
    /// Wraps the frame's BGR bytes as a 24-bit, 96 dpi bitmap, using the frame's own stride for its
    /// row layout.
    /// </summary>
    private static System.Windows.Media.ImageSource CreateBitmap(PelneDex.Core.Platform.PreviewFrame frame)
    {
        var bitmap = BitmapSource.Create(
            frame.Width,
            frame.Height,
            96,
            96,
            System.Windows.Media.PixelFormats.Bgr24,
            null,
            frame.Bgr,
            frame.Stride);
        // Freezing makes the bitmap immutable, so WPF can render it without tracking changes and
        // it can be used across threads.
        bitmap.Freeze();
        return bitmap;
    }
}
