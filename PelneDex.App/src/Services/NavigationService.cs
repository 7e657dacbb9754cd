namespace PelneDex.App.Services;

/// <summary>
/// Simple observable navigation bridge. ViewModels request a section change without holding
/// a reference to the shell.
/// </summary>
public sealed class NavigationService
{
    public event EventHandler<AppSection>? NavigationRequested;

    /// <summary>
    /// With no subscriber the request is silently dropped.
    /// </summary>
    public void Navigate(AppSection section) => NavigationRequested?.Invoke(this, section);
}
