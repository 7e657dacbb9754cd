/*
 * Four tray states; without explicit values, Protected is zero, the default.
 */
namespace PelneDex.App.Views;

public enum TrayIndicator
{
    Protected,
    Attention,
    Threat,
    Inactive
}
