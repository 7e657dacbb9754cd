using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelneDex.App.Services;
using PelneDex.App.Views;
using PelneDex.Core.Storage;
using PelneDex.Core.Users;

namespace PelneDex.App.ViewModels;

/// <summary>Summarises a user for list presentation.</summary>
public sealed record UserRow(Guid Id, string DisplayName, string RoleText, string StatusText, string ValidUntilText, bool Enabled);
