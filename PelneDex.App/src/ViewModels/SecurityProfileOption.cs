/*
 * Immutable records pair a security profile or owner verification mode with a display label;
 * record equality compares both fields.
 */
using PelneDex.Core.Security;

namespace PelneDex.App.ViewModels;

public sealed record SecurityProfileOption(SecurityProfile Value, string Label);
public sealed record GuardModeOption(PelneDex.Core.Security.OwnerGuard.OwnerVerificationMode Value, string Label);
