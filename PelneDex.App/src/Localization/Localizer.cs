/*
 * Looks up display strings by key from a dictionary tied to one culture and formats them with that
 * culture; the static instance pairs Azerbaijani with its table.
 */
using System.Collections.Generic;
using System.Globalization;

namespace PelneDex.App.Localization;

public interface ILocalizer
{
    CultureInfo Culture { get; }

    string this[string key] { get; }

    string Format(string key, params object[] arguments);
}

public sealed class Localizer : ILocalizer
{
    public static Localizer Azerbaijani { get; } = new(new CultureInfo("az-Latn-AZ"), AzerbaijaniStrings.Values);

    private readonly IReadOnlyDictionary<string, string> _strings;

    public Localizer(CultureInfo culture, IReadOnlyDictionary<string, string> strings)
    {
        Culture = culture;
        _strings = strings;
    }

    public CultureInfo Culture { get; }

    /// <summary>
    /// A missing key yields the key itself, so an absent entry shows its raw key instead of
    /// throwing.
    /// </summary>
    public string this[string key] => _strings.TryGetValue(key, out var value) ? value : key;

    /// <summary>
    /// Formatting uses Culture, not the thread's culture, for number and date arguments.
    /// </summary>
    public string Format(string key, params object[] arguments) => string.Format(Culture, this[key], arguments);
}
