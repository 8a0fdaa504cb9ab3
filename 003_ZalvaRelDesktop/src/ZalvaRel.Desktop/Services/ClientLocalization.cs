/*
 * Picks the text of one localized resource for a culture, and keeps one shared localization
 * service that starts with no resources until Initialize replaces it.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using ZalvaRel.Contracts.Resources;
using ZalvaRel.Desktop;

namespace JsonContexts;

internal sealed record LocalizedResource(int ResourceId, string SourceText, string EnglishText, string ChineseText, string Domain, string Kind)
{
    /// <summary>
    /// A culture whose name matches the looked-up name, ignoring case, gets ChineseText, falling
    /// back to EnglishText if it is null or empty; any other culture gets EnglishText, falling back
    /// to SourceText.
    /// </summary>
    public string GetLocalizedText(CultureInfo culture)
    {
        if (string.Equals(culture.Name, ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1654296855), StringComparison.OrdinalIgnoreCase))
        {
            return !string.IsNullOrEmpty(ChineseText) ? ChineseText : EnglishText;
        }

        return !string.IsNullOrEmpty(EnglishText) ? EnglishText : SourceText;
    }
}

internal static class Localizer
{
    /// <summary>
    /// Built from an empty resource array and a path under the temp folder, so Service is already
    /// set before Initialize runs.
    /// </summary>
    private static ILocalizationService service = new LocalizationService(
        Array.Empty<LocalizedResource>(),
        Path.Combine(
            Path.GetTempPath(),
            ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1314178635)),
        App.Resources.StringTable.ResourceString337());

    public static ILocalizationService Service
    {
        get { return service; }
        private set { service = value; }
    }

    /// <summary>
    /// Swaps in a new service; code that kept the earlier Service reference still uses the old one.
    /// </summary>
    public static void Initialize(string resourcePath, string cultureName)
    {
        Service = new LocalizationService(resourcePath, cultureName);
    }
}
