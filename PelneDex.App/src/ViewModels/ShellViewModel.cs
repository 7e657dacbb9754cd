/*
 * Hosts the page view-models and tracks which one the main window shows through a single Section
 * value. Navigation requests and the seven Is* flags both feed into Section. Its change handler
 * raises change notifications for every flag and for CurrentPage, releases the camera page
 * whenever another section is chosen, and then activates or refreshes the newly chosen page.
 * StatusPresenter turns status and enum values into localized text by building resource keys from
 * their names.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using PelneDex.App.Localization;
using PelneDex.App.Services;
using PelneDex.Core.Vision;

namespace PelneDex.App.ViewModels;

public sealed partial class ShellViewModel : ObservableObject
{
    private readonly ILocalizer _localizer;

    public ShellViewModel(
        DashboardViewModel dashboard,
        UsersViewModel users,
        SecurityViewModel security,
        CameraViewModel camera,
        EventsViewModel events,
        SettingsViewModel settings,
        AboutViewModel about,
        NavigationService navigation,
        ILocalizer localizer)
    {
        // Maps the navigation service's AppSection to the shell's own enum; any value without a
        // case, Dashboard included, falls to ShellSection.Dashboard.
        navigation.NavigationRequested += (_, section) => Section = section switch
        {
            AppSection.Users => ShellSection.Users,
            AppSection.Security => ShellSection.Security,
            AppSection.Camera => ShellSection.Camera,
            AppSection.Events => ShellSection.Events,
            AppSection.Settings => ShellSection.Settings,
            AppSection.About => ShellSection.About,
            _ => ShellSection.Dashboard
        };
        Dashboard = dashboard;
        Users = users;
        Security = security;
        Camera = camera;
        Events = events;
        Settings = settings;
        About = about;
        _localizer = localizer;
    }

    public DashboardViewModel Dashboard { get; }
    public UsersViewModel Users { get; }
    public SecurityViewModel Security { get; }
    public CameraViewModel Camera { get; }
    public EventsViewModel Events { get; }
    public SettingsViewModel Settings { get; }
    public AboutViewModel About { get; }
    public ILocalizer L => _localizer;
    public string Title => _localizer["App.Title"];

    /// <summary>Returns the page view-model representing the selected section.</summary>
    public object CurrentPage => Section switch
    {
        ShellSection.Users => Users,
        ShellSection.Security => Security,
        ShellSection.Camera => Camera,
        ShellSection.Events => Events,
        ShellSection.Settings => Settings,
        ShellSection.About => About,
        _ => Dashboard
    };

    /// <summary>
    /// Each Is* property behaves like a radio button: the getter compares with Section and the
    /// setter acts only on true. A binding that writes false when another flag is chosen therefore
    /// leaves Section unchanged.
    /// </summary>
    public bool IsDashboard
    {
        get => Section == ShellSection.Dashboard;
        set => Select(value, ShellSection.Dashboard);
    }

    public bool IsUsers
    {
        get => Section == ShellSection.Users;
        set => Select(value, ShellSection.Users);
    }

    public bool IsSecurity
    {
        get => Section == ShellSection.Security;
        set => Select(value, ShellSection.Security);
    }

    public bool IsCamera
    {
        get => Section == ShellSection.Camera;
        set => Select(value, ShellSection.Camera);
    }

    public bool IsEvents
    {
        get => Section == ShellSection.Events;
        set => Select(value, ShellSection.Events);
    }

    public bool IsSettings
    {
        get => Section == ShellSection.Settings;
        set => Select(value, ShellSection.Settings);
    }

    public bool IsAbout
    {
        get => Section == ShellSection.About;
        set => Select(value, ShellSection.About);
    }

    private void Select(bool selected, ShellSection section)
    {
        if (selected)
        {
            Section = section;
        }
    }

    [ObservableProperty]
    private ShellSection _section;

    /// <summary>
    /// The toolkit-generated setter calls this only when the value actually changes, so selecting
    /// the section already shown neither re-raises notifications nor refreshes its page.
    /// </summary>
    partial void OnSectionChanged(ShellSection value)
    {
        // The Is* flags and CurrentPage are computed from Section and raise no notifications of
        // their own, so each must be announced here for bindings to update.
        OnPropertyChanged(nameof(IsDashboard));
        OnPropertyChanged(nameof(IsUsers));
        OnPropertyChanged(nameof(IsSecurity));
        OnPropertyChanged(nameof(IsCamera));
        OnPropertyChanged(nameof(IsEvents));
        OnPropertyChanged(nameof(IsSettings));
        OnPropertyChanged(nameof(IsAbout));
        OnPropertyChanged(nameof(CurrentPage));
        // Release the camera as soon as its page is abandoned.
        if (value != ShellSection.Camera)
        {
            // Runs on every change to a non-camera section, including moves between two other
            // pages, not just when leaving Camera.
            Camera.Deactivate();
        }

        // Each section reloads on arrival: some pages expose Activate and others a refresh command
        // executed with a null parameter. About has no case and is shown as it is.
        switch (value)
        {
            case ShellSection.Dashboard:
                Dashboard.Activate();
                break;
            case ShellSection.Users:
                Users.RefreshCommand.Execute(null);
                break;
            case ShellSection.Security:
                Security.Activate();
                break;
            case ShellSection.Camera:
                Camera.RefreshCommand.Execute(null);
                break;
            case ShellSection.Events:
                Events.RefreshCommand.Execute(null);
                break;
            case ShellSection.Settings:
                Settings.Activate();
                break;
        }
    }
}

/// <summary>
/// Each method builds a localizer key from a prefix and the enum value's name, so renaming an enum
/// member changes the key that is looked up. Protection instead uses the key carried by the status
/// itself.
/// </summary>
public sealed class StatusPresenter
{
    private readonly ILocalizer _localizer;

    public StatusPresenter(ILocalizer localizer)
    {
        _localizer = localizer;
    }

    public string Protection(ProtectionStatus status) => _localizer[status.TextKey];

    public string Reason(PelneDex.Core.Security.SecurityReason reason)
        => _localizer[$"Reason.{reason}"];

    public string Camera(CameraStatus status) => _localizer[$"Camera.{status}"];

    public string Liveness(LivenessOutcome outcome) => _localizer[$"Liveness.{outcome}"];

    public string Role(PelneDex.Core.Users.UserRole role) => _localizer[$"Role.{role}"];

    public string Event(PelneDex.Core.Events.SecurityEventType type)
        => _localizer[$"Event.{type}"];

    public string Severity(PelneDex.Core.Events.SecurityEventSeverity severity)
        => _localizer[$"Severity.{severity}"];

    /// <summary>Describes the enrollment step an administrator must carry out.</summary>
    public string EnrollmentStep(EnrollmentStep step)
        => _localizer[$"Enroll.Step.{step}"];

    /// <summary>Explains why a live frame was not used during enrollment.</summary>
    public string EnrollmentRejection(EnrollmentRejection rejection)
        => _localizer[$"Enroll.Rejection.{rejection}"];

    /// <summary>Describes each condition that prevented a frame from being used.</summary>
    public string QualityIssues(FaceQualityIssue issues)
    {
        if (issues == FaceQualityIssue.None)
        {
            return string.Empty;
        }
        var descriptions = new List<string>();
        // Walks every defined value, skips None, and keeps those whose bits are all set in issues.
        // With two single-bit issues set, for example, two descriptions are joined by one space. A
        // defined value that combines several bits would add its own text too when all of its bits
        // are set.
        foreach (FaceQualityIssue issue in Enum.GetValues<FaceQualityIssue>())
        {
            if (issue != FaceQualityIssue.None && issues.HasFlag(issue))
            {
                descriptions.Add(_localizer[$"Enroll.Quality.{issue}"]);
            }
        }
        return string.Join(" ", descriptions);
    }

    public string Component(string purpose) => _localizer["About.Component." + purpose];
}
