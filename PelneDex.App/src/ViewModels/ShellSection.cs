/*
 * Lists the same seven sections, in the same order, as AppSection.
 */
namespace PelneDex.App.ViewModels;

public enum ShellSection
{
    Dashboard,
    Users,
    Security,
    Camera,
    Events,
    Settings,
    About
}
