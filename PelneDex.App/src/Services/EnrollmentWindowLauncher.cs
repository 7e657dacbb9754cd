/*
 * Opens the enrollment window as a modal dialog over the active window, after preparing its view
 * model for a new user (null id) or an existing one, and reports whether enrollment was completed.
 */
using Microsoft.Extensions.DependencyInjection;
using PelneDex.App.ViewModels;
using PelneDex.App.Views;
using System.Windows;

namespace PelneDex.App.Services;

public sealed class EnrollmentWindowLauncher
{
    private readonly IServiceProvider _services;
    public EnrollmentWindowLauncher(IServiceProvider services) => _services = services;
    public bool Show(Guid? existingUserId)
    {
        var viewModel = _services.GetRequiredService<EnrollmentViewModel>();
        viewModel.Initialize(existingUserId);
        var window = new EnrollmentWindow(viewModel)
        {
            Owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(candidate => candidate.IsActive)
        };
        window.ShowDialog();
        // ShowDialog blocks until the window closes, so Completed reflects what happened in the
        // dialog.
        return viewModel.Completed;
    }
}
