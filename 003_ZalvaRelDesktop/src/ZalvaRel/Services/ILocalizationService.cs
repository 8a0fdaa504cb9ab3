/*
 * Contract for localized text: lookup and formatting by integer resource id, reverse lookup from
 * source text, and culture switching, with property-change events from INotifyPropertyChanged.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;

namespace ZalvaRel.Desktop;

public interface ILocalizationService : INotifyPropertyChanged
{
    CultureInfo CurrentCulture { get; }
    string CurrentCultureName { get; }
    IReadOnlyList<LocalizationLanguageOption> AvailableLanguages { get; }
    string this[int resourceId] { get; }
    string Get(int resourceId);
    string GetSourceText(int resourceId);
    string Format(int resourceId, params object[] arguments);
    /// <summary>
    /// The nullable result lets an implementation report source text that matches no resource id.
    /// </summary>
    int? TryGetResourceId(string sourceText, string? domain = null, string? kind = null);
    string Resolve(string sourceText, string? domain = null, string? kind = null);
    void SetCulture(string cultureName);
}
