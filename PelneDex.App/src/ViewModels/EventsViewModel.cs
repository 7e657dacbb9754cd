/*
 * Keeps a page of stored security events in memory and turns it into display rows filtered by
 * severity, type and free-text search. Refresh reloads the page from the repository and then calls
 * ApplyFilter. Changes to the three filter properties call only ApplyFilter, so filtering never
 * queries the repository again. Events published by the logger trigger Refresh on the dispatcher
 * thread, and ApplyFilter also recomputes the count and the empty-state flags and texts.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelneDex.App.Localization;
using PelneDex.App.Views;
using PelneDex.Core.Events;
using PelneDex.Core.Storage;
using PelneDex.Infrastructure.Events;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace PelneDex.App.ViewModels;

public sealed record EventRow(string Time, string Type, string Severity, string Context);

public sealed record SeverityOption(SecurityEventSeverity? Value, string Label);

public sealed record EventTypeOption(SecurityEventType? Value, string Label);

public sealed partial class EventsViewModel : ObservableObject
{
    /// <summary>
    /// Upper limit passed to the repository query; filters only see these loaded events, so
    /// matching events beyond the limit are not shown.
    /// </summary>
    private const int PageSize = 500;
    private readonly ISecurityEventRepository _repository;
    private readonly ILocalizer _localizer;
    private readonly StatusPresenter _presenter;
    /// <summary>
    /// Holds the last loaded page, unfiltered; ApplyFilter rebuilds Events from it each time.
    /// </summary>
    private readonly List<SecurityEvent> _loaded = new();

    [ObservableProperty] private bool _isEmpty;
    [ObservableProperty] private bool _isFiltered;
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private SeverityOption _selectedSeverity;
    [ObservableProperty] private EventTypeOption _selectedType;
    [ObservableProperty] private string _countText = string.Empty;
    [ObservableProperty] private string _emptyTitleText = string.Empty;
    [ObservableProperty] private string _emptyBodyText = string.Empty;

    public ObservableCollection<EventRow> Events { get; } = new();

    public EventsViewModel(ISecurityEventRepository repository, SecurityEventLogger logger, ILocalizer localizer)
    {
        _repository = repository;
        _localizer = localizer;
        _presenter = new StatusPresenter(localizer);
        Severities =
        [
            new SeverityOption(null, localizer["Events.FilterAll"]),
            new SeverityOption(SecurityEventSeverity.Information, localizer["Severity.Information"]),
            new SeverityOption(SecurityEventSeverity.Warning, localizer["Severity.Warning"]),
            new SeverityOption(SecurityEventSeverity.Critical, localizer["Severity.Critical"])
        ];
        // The "all" option stays first; the enum values follow, sorted by their localized label
        // under the current culture, so their order can differ between languages.
        var types = new List<EventTypeOption> { new(null, localizer["Events.FilterAll"]) };
        types.AddRange(Enum.GetValues<SecurityEventType>()
            .Select(type => new EventTypeOption(type, _presenter.Event(type)))
            .OrderBy(option => option.Label, StringComparer.CurrentCulture));
        Types = types;
        // Assigning the fields directly skips the generated change handlers, so ApplyFilter does
        // not run before Refresh below fills _loaded.
        _selectedSeverity = Severities[0];
        _selectedType = Types[0];
        // The logger may publish from any thread; Dispatch moves the reload onto the dispatcher
        // thread so Events is only changed there.
        logger.EventPublished += (_, _) => Dispatch(Refresh);
        Refresh();
    }

    public ILocalizer L => _localizer;

    public IReadOnlyList<SeverityOption> Severities { get; }

    public IReadOnlyList<EventTypeOption> Types { get; }

    [RelayCommand]
    public void Refresh()
    {
        _loaded.Clear();
        _loaded.AddRange(_repository.Query(new SecurityEventQuery(Limit: PageSize)));
        ApplyFilter();
    }

    [RelayCommand]
    private void ClearFilters()
    {
        // Each assignment raises its change handler, so ApplyFilter can run up to three times
        // here.
        SearchText = string.Empty;
        SelectedSeverity = Severities[0];
        SelectedType = Types[0];
    }

    [RelayCommand]
    private void ClearHistory()
    {
        // A true result from AskPrimary returns without deleting; history is deleted only on the
        // other answer.
        if (ConfirmDialog.AskPrimary(ActiveWindow(), _localizer["Events.ConfirmTitle"],
                _localizer["Events.ConfirmMessage"], _localizer["Events.ConfirmCancel"],
                _localizer["Events.ConfirmAccept"]))
        {
            return;
        }
        _repository.DeleteAll();
        Refresh();
    }

    partial void OnSearchTextChanged(string value) => ApplyFilter();

    partial void OnSelectedSeverityChanged(SeverityOption value) => ApplyFilter();

    partial void OnSelectedTypeChanged(EventTypeOption value) => ApplyFilter();

    private void ApplyFilter()
    {
        // Search text is trimmed, so whitespace-only input counts as no search and does not set
        // IsFiltered.
        var search = SearchText.Trim();
        var severity = SelectedSeverity?.Value;
        var type = SelectedType?.Value;
        Events.Clear();
        foreach (var entry in _loaded)
        {
            if (severity.HasValue && entry.Severity != severity.Value)
            {
                continue;
            }
            if (type.HasValue && entry.Type != type.Value)
            {
                continue;
            }
            var typeLabel = _presenter.Event(entry.Type);
            // Blank contexts show the localized "none" text, and the search below also matches
            // against that text.
            var context = string.IsNullOrWhiteSpace(entry.Context) ? _localizer["Common.None"] : entry.Context;
            // Case-insensitive substring match on either the type label or the context; for
            // example, "warn" matches a context of "Warning raised".
            if (search.Length > 0 &&
                typeLabel.IndexOf(search, StringComparison.CurrentCultureIgnoreCase) < 0 &&
                context.IndexOf(search, StringComparison.CurrentCultureIgnoreCase) < 0)
            {
                continue;
            }
            Events.Add(new EventRow(
                entry.Timestamp.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss"),
                typeLabel,
                _presenter.Severity(entry.Severity),
                context));
        }
        IsEmpty = Events.Count == 0;
        // IsFiltered decides whether the empty state reads as "no matches" or as "no events at
        // all".
        IsFiltered = search.Length > 0 || severity.HasValue || type.HasValue;
        CountText = _localizer.Format("Events.Count", Events.Count);
        EmptyTitleText = IsFiltered ? _localizer["Events.NoMatchTitle"] : _localizer["Events.EmptyTitle"];
        EmptyBodyText = IsFiltered ? _localizer["Events.NoMatchBody"] : _localizer["Events.EmptyBody"];
    }

    /// <summary>
    /// Null when there is no application or no active window; the dialog then gets null as its
    /// owner.
    /// </summary>
    private static Window? ActiveWindow()
        => Application.Current?.Windows.OfType<Window>().FirstOrDefault(window => window.IsActive);

    private static void Dispatch(Action action)
    {
        // Without an application dispatcher, the action is dropped silently.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            return;
        }
        if (!dispatcher.CheckAccess())
        {
            // Queued asynchronously; the publishing thread does not wait for the refresh.
            dispatcher.BeginInvoke(action);
            return;
        }
        action();
    }
}
