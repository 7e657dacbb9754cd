/*
 * Backs the user list: Refresh rebuilds display rows from UserManagementService, and each changing
 * command first passes the owner gate. After a user is enabled, disabled, removed or enrolled,
 * coordinator readiness is recomputed, because the owner flag depends on who is enabled. The list
 * is then rebuilt. Enrollment pauses running protection and tries to restart it afterwards.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelneDex.App.Localization;
using PelneDex.App.Services;
using PelneDex.App.Views;
using PelneDex.Core.Security.OwnerGuard;
using PelneDex.Core.Users;

namespace PelneDex.App.ViewModels;

public sealed partial class UsersViewModel : ObservableObject
{
    private readonly UserManagementService _users;
    private readonly ApplicationCoordinator _coordinator;
    private readonly MonitoringService _monitoring;
    private readonly EnrollmentWindowLauncher _launcher;
    private readonly OwnerGatePrompt _gate;
    private readonly ILocalizer _localizer;
    private readonly StatusPresenter _presenter;
    private readonly TimeProvider _timeProvider;

    public UsersViewModel(UserManagementService users, ApplicationCoordinator coordinator,
                          MonitoringService monitoring, EnrollmentWindowLauncher launcher,
                          OwnerGatePrompt gate, ILocalizer localizer, TimeProvider timeProvider)
    {
        _users = users;
        _coordinator = coordinator;
        _monitoring = monitoring;
        _launcher = launcher;
        _gate = gate;
        _localizer = localizer;
        _presenter = new StatusPresenter(localizer);
        _timeProvider = timeProvider;
        // Fills the list at construction, so the view has rows before any command runs.
        Refresh();
    }

    public ObservableCollection<UserRow> Users { get; } = new();

    public ILocalizer L => _localizer;

    /// <summary>
    /// A selection change re-evaluates the three selection commands and the toggle label.
    /// HasSelection is raised through the partial hook below.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ReEnrollCommand))]
    [NotifyCanExecuteChangedFor(nameof(ToggleEnabledCommand))]
    [NotifyCanExecuteChangedFor(nameof(RemoveUserCommand))]
    [NotifyPropertyChangedFor(nameof(ToggleLabel))]
    private UserRow? _selectedUser;

    [ObservableProperty]
    private bool _isEmpty;

    /// <summary>
    /// Shows Enable only for a selected disabled user; with no selection the label reads Disable.
    /// </summary>
    public string ToggleLabel => SelectedUser is { Enabled: false }
        ? _localizer["Users.Enable"]
        : _localizer["Users.Disable"];

    public bool HasSelection => SelectedUser is not null;

    partial void OnSelectedUserChanged(UserRow? value) => OnPropertyChanged(nameof(HasSelection));

    [RelayCommand]
    public void Refresh()
    {
        // Clear discards the old row objects, so the id is kept here and used below to restore the
        // selection.
        var selectedId = SelectedUser?.Id;
        Users.Clear();
        var now = _timeProvider.GetUtcNow();
        foreach (var user in _users.GetUsers())
        {
            // Disabled takes precedence over expired, so a disabled user whose ValidUntil has
            // passed still shows as Disabled.
            var state = !user.Enabled ? _localizer["Users.Disabled"]
                      : user.IsExpiredAt(now) ? _localizer["Users.Expired"]
                      : _localizer["Users.Enabled"];

            // ValidUntil is shown in local time; a null ValidUntil shows as unlimited.
            Users.Add(new UserRow(
                user.Id,
                user.DisplayName,
                _presenter.Role(user.Role),
                state,
                user.ValidUntil?.ToLocalTime().ToString("dd.MM.yyyy HH:mm") ?? _localizer["Users.Unlimited"],
                user.Enabled));
        }

        IsEmpty = Users.Count == 0;
        // If the previous user is gone, or nothing was selected, no row matches. The selection
        // then becomes null, which disables the selection commands.
        SelectedUser = Users.FirstOrDefault(row => row.Id == selectedId);
    }

    [RelayCommand]
    private void AddUser() => RunEnrollment(null);

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void ReEnroll()
    {
        if (SelectedUser is { } user)
        {
            RunEnrollment(user.Id);
        }
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void ToggleEnabled()
    {
        var user = SelectedUser;
        if (user is null || !_gate.Demand(ProtectedAction.ManageUsers))
        {
            return;
        }

        // Readiness and the list are refreshed whether or not the change succeeded.
        ReportFailure(_users.TrySetEnabled(user.Id, !user.Enabled));
        _coordinator.RefreshReadiness();
        Refresh();
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void RemoveUser()
    {
        var user = SelectedUser;
        if (user is null || !_gate.Demand(ProtectedAction.ManageUsers))
        {
            return;
        }

        // The cancel label is passed first, and a true result is taken as keeping the user. Only
        // the accept answer reaches TryRemove.
        var keepUser = ConfirmDialog.AskPrimary(
            ActiveWindow(),
            _localizer["Users.ConfirmRemoveTitle"],
            _localizer.Format("Users.ConfirmRemove", user.DisplayName),
            _localizer["Users.ConfirmRemoveCancel"],
            _localizer["Users.ConfirmRemoveAccept"]);
        if (keepUser)
        {
            return;
        }

        ReportFailure(_users.TryRemove(user.Id));
        _coordinator.RefreshReadiness();
        Refresh();
    }

    private void RunEnrollment(Guid? existingUserId)
    {
        if (!_gate.Demand(ProtectedAction.ManageUsers))
        {
            return;
        }

        // StopProtection saves MonitoringEnabled as false, and TryStartProtection saves true only
        // when readiness allows a start. A refused restart therefore leaves protection off, and
        // that result is not reported here.
        var wasRunning = _monitoring.IsRunning;
        if (wasRunning)
        {
            _coordinator.StopProtection();
        }

        _launcher.Show(existingUserId);
        _coordinator.RefreshReadiness();
        Refresh();

        if (wasRunning)
        {
            _coordinator.TryStartProtection();
        }
    }

    private void ReportFailure(UserOperationResult result)
    {
        if (result == UserOperationResult.Succeeded)
        {
            return;
        }

        // LastOwnerProtected and InvalidDisplayName get specific messages; every other non-success
        // result shows the generic error.
        var message = result switch
        {
            UserOperationResult.LastOwnerProtected => _localizer["Users.LastOwnerProtected"],
            UserOperationResult.InvalidDisplayName => _localizer["Enroll.NameRequired"],
            _ => _localizer["Common.Error"]
        };
        ConfirmDialog.Notify(ActiveWindow(), _localizer["Common.Warning"], message,
                             _localizer["Common.Ok"]);
    }

    /// <summary>
    /// Null when there is no current application or no window is active.
    /// </summary>
    private static System.Windows.Window? ActiveWindow() =>
        System.Windows.Application.Current?.Windows.OfType<System.Windows.Window>()
              .FirstOrDefault(static window => window.IsActive);
}
