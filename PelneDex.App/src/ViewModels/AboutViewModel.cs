/*
 * Builds the read-only data for the About screen, computing every value once in the constructor.
 * It reads the version from the executing assembly, takes localized texts from the localizer, and
 * sets the integrity flag from whether the vision pipeline is available. Each catalog descriptor
 * becomes a ModelRow: StatusPresenter supplies the component label and FormatVersion shortens the
 * version text.
 */
using System.Linq;
using System.Reflection;
using System.Windows.Media;
using PelneDex.App.Localization;
using PelneDex.App.Services;
using PelneDex.App.Views;
using PelneDex.Vision.Models;

namespace PelneDex.App.ViewModels;

public sealed record ModelRow(string Component, string Model, string Version, string License);

public sealed class AboutViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    public AboutViewModel(VisionPipelineProvider vision, ModelCatalog catalog, ILocalizer localizer)
    {
        L = localizer;
        var presenter = new StatusPresenter(localizer);
        // ToString(3) keeps major.minor.build, and "0.0.0" is shown when the assembly has no
        // version.
        Version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
        Stage = localizer["About.Stage"];
        AssuranceText = localizer["About.AssuranceBody"];
        RecoveryText = localizer["About.RecoveryBody"];
        IntegrityVerified = vision.IsAvailable;
        var rows = new System.Collections.Generic.List<ModelRow>();
        rows.AddRange(catalog.Descriptors.Select(descriptor => new ModelRow(
            presenter.Component(descriptor.Purpose),
            descriptor.Architecture,
            FormatVersion(descriptor.Version),
            descriptor.License)));
        Models = rows.AsReadOnly();
    }

    public ILocalizer L { get; }
    public ImageSource Mark => BrandAssets.Mark;
    public ImageSource Lockup => BrandAssets.Lockup;
    public string Version { get; }
    public string Stage { get; }
    public bool IntegrityVerified { get; }
    public string AssuranceText { get; }
    public string RecoveryText { get; }
    public System.Collections.Generic.IReadOnlyList<ModelRow> Models { get; }

    private static string FormatVersion(string version)
    {
        var normalized = version.Replace('_', '.');
        var marker = normalized.IndexOf(".80x80", System.StringComparison.OrdinalIgnoreCase);
        if (marker > 0)
        {
            normalized = normalized[..marker];
        }

        while (normalized.EndsWith(".0", System.StringComparison.Ordinal)
               && normalized.Count(character => character == '.') > 1)
        {
            normalized = normalized[..^2];
        }

        return normalized;
    }
}
