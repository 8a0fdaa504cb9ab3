/*
 * Loads a display-resource catalog, either from a protected payload or from a delimited UTF-8
 * table with required columns, and builds two indexes: one keyed by resource identifier and one
 * mapping source text to every resource that shares it. Identifier lookups return text for the
 * current culture, and source-text lookups pick one alias by optional domain and kind filters. The
 * culture is read from a settings file at construction and applied to the process and current
 * thread. SetCulture switches it, saves it and raises change notifications so bindings on this
 * object refresh. Neither index changes after construction.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;
using App.Resources;
using JsonContexts;
using Microsoft.VisualBasic.FileIO;
using ZalvaRel.Contracts.Resources;

namespace ZalvaRel.Desktop;

/// <summary>
/// Provides synchronous runtime localization for XAML bindings by loading every
/// supported displayed-text resource during client startup and keeping them in
/// immutable in-memory catalogs.
/// </summary>
public sealed class LocalizationService : ILocalizationService, INotifyPropertyChanged
{
    // English is used when a persisted selection names an English culture.
    private static readonly CultureInfo EnglishCulture = CultureInfo.GetCultureInfo(ClientInvariantResourceRuntime.Get(1488997976));

    // Simplified Chinese is used when persisted selections are absent or unrecognized.
    private static readonly CultureInfo ChineseCulture = CultureInfo.GetCultureInfo(ClientInvariantResourceRuntime.Get(1654296855));

    // Supported client languages in their display order.
    private static readonly IReadOnlyList<LocalizationLanguageOption> EnabledLanguages = new[]
    {
        new LocalizationLanguageOption(ClientInvariantResourceRuntime.Get(1654296855), ResourceLookup.GetString(1649447669)),
        new LocalizationLanguageOption(ClientInvariantResourceRuntime.Get(1488997976), ResourceLookup.GetString(1624443171))
    };

    // The bundled full resource table is keyed by immutable resource identifier.
    private readonly Dictionary<int, LocalizedResource> _resourcesById;

    // Source-text aliases map original text to every matching resource.
    private readonly Dictionary<string, List<LocalizedResource>> _resourcesBySource;

    // User-selected language is persisted after a culture change.
    private readonly string _cultureSettingsPath;

    // Current culture, also applied to the process-wide culture defaults.
    private CultureInfo _currentCulture;

    /// <summary>
    /// Initializes resource lookup from a protected payload or a normalized UTF-8
    /// CSV table. Canonical resourceId values are parsed as Int32.
    /// </summary>
    /// <param name="catalogPath">The path of the full shared display resource table.</param>
    /// <param name="settingsPath">The path used to persist the user-selected language.</param>
    /// <exception cref="FileNotFoundException">Thrown when the CSV file is missing.</exception>
    /// <exception cref="InvalidDataException">Thrown when header columns, resourceId values, or row arity are invalid.</exception>
    public LocalizationService(string catalogPath, string settingsPath)
    {
        // A null settings path throws before any catalog I/O happens, so a bad call fails fast
        // without reading the catalog.
        _cultureSettingsPath = settingsPath ?? throw new ArgumentNullException(nameof(settingsPath));
        (_resourcesById, _resourcesBySource) = LoadResources(catalogPath);

        // The persisted culture is resolved only after the indexes exist, then pushed into the
        // process-wide defaults so formatting elsewhere agrees with the displayed text from the
        // start.
        _currentCulture = LoadPreferredCulture(settingsPath);
        ApplyDefaultCulture(_currentCulture);
    }

    /// <summary>
    /// Creates a service from already loaded resources.
    /// </summary>
    internal LocalizationService(
        IEnumerable<LocalizedResource> resources,
        string settingsPath,
        string cultureName = "en-US")
    {
        _cultureSettingsPath = settingsPath ?? throw new ArgumentNullException(nameof(settingsPath));
        // ToDictionary throws ArgumentException on a repeated identifier, unlike the file-loading
        // path, which reports duplicates as InvalidDataException.
        _resourcesById = resources.ToDictionary(static entry => entry.ResourceId);
        // GroupBy keeps the first-seen order of items within each group, so alias lists follow
        // input order just as the file-loading path does, and Resolve's fallback to the first
        // alias stays predictable.
        _resourcesBySource = resources
            .GroupBy(static entry => entry.SourceText, StringComparer.Ordinal)
            .ToDictionary(static group => group.Key, static group => group.ToList(), StringComparer.Ordinal);
        // The supplied name goes through the same two-way mapping as a persisted value: any name
        // that is not recognized ends up as the Chinese culture.
        _currentCulture = ResolveCulture(cultureName);
        ApplyDefaultCulture(_currentCulture);
    }

    // Propagates culture updates to every subscriber via INotifyPropertyChanged.
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <inheritdoc />
    public CultureInfo CurrentCulture => _currentCulture;

    /// <inheritdoc />
    public string CurrentCultureName => _currentCulture.Name;

    /// <inheritdoc />
    public IReadOnlyList<LocalizationLanguageOption> AvailableLanguages => EnabledLanguages;

    /// <summary>
    /// Returns display text for the supplied immutable resource identifier.
    /// </summary>
    public string this[int resourceId] => Get(resourceId);

    /// <inheritdoc />
    public string Get(int resourceId)
    {
        // An unknown identifier yields empty text rather than an exception, so a binding to a
        // missing resource shows nothing instead of failing.
        if (!_resourcesById.TryGetValue(resourceId, out LocalizedResource? entry))
        {
            return string.Empty;
        }

        // Which column's text is returned for the culture is decided by LocalizedResource, not
        // here.
        return entry.GetLocalizedText(_currentCulture);
    }

    /// <inheritdoc />
    public string GetSourceText(int resourceId)
    {
        return _resourcesById.TryGetValue(resourceId, out LocalizedResource? entry)
            ? entry.SourceText
            : string.Empty;
    }

    /// <inheritdoc />
    public string Format(int resourceId, params object[] arguments)
    {
        // Formats with the active culture so numbers and dates match the language. An unknown
        // identifier gives an empty template and so an empty result. A template whose placeholders
        // exceed the supplied arguments throws FormatException.
        return string.Format(_currentCulture, Get(resourceId), arguments);
    }

    /// <inheritdoc />
    public int? TryGetResourceId(string sourceText, string? domain = null, string? kind = null)
    {
        ArgumentNullException.ThrowIfNull(sourceText, nameof(sourceText));

        if (!_resourcesBySource.TryGetValue(sourceText, out List<LocalizedResource>? entries))
        {
            return null;
        }

        // Null filters act as wildcards. The first alias in catalog order wins: with domain null
        // and kind set, the earliest alias of that kind is chosen.
        LocalizedResource? exact = entries.FirstOrDefault(candidate =>
            (domain is null || string.Equals(candidate.Domain, domain, StringComparison.Ordinal))
            && (kind is null || string.Equals(candidate.Kind, kind, StringComparison.Ordinal)));
        // When no alias sits in the exact domain, aliases in descendant domains (the domain
        // followed by the separator resource) are tried. A blank or whitespace-only domain skips
        // this step.
        if (exact is null && !string.IsNullOrWhiteSpace(domain))
        {
            string childDomainPrefix = domain + ClientInvariantResourceRuntime.Get(1397186897);
            // The shortest qualifying domain wins, and ties go to the smaller identifier. For
            // example, with aliases 40 in a two-level child domain and 12 and 30 in one-level
            // children, 12 is returned.
            exact = entries
                .Where(candidate => candidate.Domain.StartsWith(childDomainPrefix, StringComparison.Ordinal)
                    && (kind is null || string.Equals(candidate.Kind, kind, StringComparison.Ordinal)))
                .OrderBy(candidate => candidate.Domain.Length)
                .ThenBy(candidate => candidate.ResourceId)
                .FirstOrDefault();
        }

        // Null means that neither the exact nor the descendant search matched, even though the
        // source text itself is known.
        return exact?.ResourceId;
    }

    /// <inheritdoc />
    public string Resolve(string sourceText, string? domain = null, string? kind = null)
    {
        ArgumentNullException.ThrowIfNull(sourceText, nameof(sourceText));

        if (!_resourcesBySource.TryGetValue(sourceText, out List<LocalizedResource>? entries))
        {
            // Unknown source text passes through unchanged, so untranslated strings still display.
            return sourceText;
        }

        // Domain and kind are preferences only. If they filter out every alias, the first alias
        // from the catalog is used, so known text always resolves.
        int resourceId = TryGetResourceId(sourceText, domain, kind) ?? entries[0].ResourceId;
        return Get(resourceId);
    }

    /// <inheritdoc />
    public void SetCulture(string cultureName)
    {
        CultureInfo culture = ResolveCulture(cultureName);
        // The comparison ignores case. Reselecting the current language returns early, with no
        // write to the settings file and no notifications.
        if (string.Equals(culture.Name, _currentCulture.Name, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The field is updated and applied before anything else, so handlers reacting to the
        // events below already see the new culture.
        _currentCulture = culture;
        ApplyDefaultCulture(_currentCulture);
        // The selection is saved before notifying. A save that fails is swallowed inside
        // PersistCulture, so the switch still takes effect for this session.
        PersistCulture(_currentCulture);

        // Four property-name notifications follow. Bindings whose source is this object re-read
        // their values after them, which is how on-screen text refreshes without recreating the
        // controls.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.ResourceString666()));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.ResourceString667()));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.ResourceString668()));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(ClientInvariantResourceRuntime.Get(1609364645)));
    }

    // Loads either the normalized sidecar CSV or a trusted protected payload.
    private static (Dictionary<int, LocalizedResource> ById, Dictionary<string, List<LocalizedResource>> BySource) LoadResources(
        string path)
    {
        // A protected payload skips the existence check and the CSV parsing entirely, and its
        // entries go through BuildResourceIndexes with the same duplicate rule.
        if (ClientProtectedResourcePayload.IsProtectedPayload(path))
        {
            return BuildResourceIndexes(ClientProtectedResourcePayload
                .ReadLocalizedEntries(path)
                .Select(static entry => new LocalizedResource(
                    entry.ResourceId,
                    entry.SourceText,
                    entry.EnglishText,
                    entry.ChineseText,
                    entry.Domain,
                    entry.Kind)));
        }

        if (!File.Exists(path))
        {
            throw new FileNotFoundException(ClientInvariantResourceRuntime.Get(1320198437), path);
        }

        Dictionary<int, LocalizedResource> resourcesById = new();
        Dictionary<string, List<LocalizedResource>> resourcesBySource = new(StringComparer.Ordinal);

        using TextFieldParser parser = new(path, Encoding.UTF8)
        {
            TextFieldType = FieldType.Delimited,
            HasFieldsEnclosedInQuotes = true,
            TrimWhiteSpace = false
        };
        parser.SetDelimiters(ClientInvariantResourceRuntime.Get(1303886568));

        // The header row becomes a name-to-index map with any byte-order mark trimmed from the
        // names. A missing header throws, and ToDictionary throws ArgumentException if two columns
        // share a name.
        Dictionary<string, int> columns = (parser.ReadFields()
                ?? throw new InvalidDataException(ClientInvariantResourceRuntime.Get(1328525057)))
            .Select((name, index) => new { Name = name.Trim('\uFEFF'), Index = index })
            .ToDictionary(item => item.Name, item => item.Index, StringComparer.Ordinal);
        // Every required column is checked before any row is read. Because of this, the
        // columns[name] lookups in GetField cannot throw for these names. The same resource used
        // for the English culture name is also one of the required column names.
        foreach (string requiredColumn in new[]
        {
            ClientInvariantResourceRuntime.Get(1483218308),
            ClientInvariantResourceRuntime.Get(1617559580),
            ClientInvariantResourceRuntime.Get(1488997976),
            ClientInvariantResourceRuntime.Get(1654296855),
            ClientInvariantResourceRuntime.Get(1395587910),
            ClientInvariantResourceRuntime.Get(1492954355)
        })
        {
            if (!columns.ContainsKey(requiredColumn))
            {
                throw new InvalidDataException(string.Format(
                    CultureInfo.CurrentCulture,
                    ClientInvariantResourceRuntime.Get(1490527412),
                    requiredColumn));
            }
        }

        while (!parser.EndOfData)
        {
            string[]? fields = parser.ReadFields();
            // Rows with no fields, or only empty fields, are skipped, so blank lines anywhere in
            // the file are tolerated.
            if (fields is null || fields.Length == 0 || fields.All(string.IsNullOrEmpty))
            {
                continue;
            }

            string rawId = GetField(fields, columns, ClientInvariantResourceRuntime.Get(1483218308));
            // Identifiers must be positive Int32 values in invariant format. "0", "-3", "12a" or a
            // value above Int32.MaxValue all abort the whole load.
            if (!int.TryParse(rawId, NumberStyles.Integer, CultureInfo.InvariantCulture, out int resourceId) || resourceId <= 0)
            {
                throw new InvalidDataException(string.Format(
                    CultureInfo.CurrentCulture,
                    ClientInvariantResourceRuntime.Get(1476935982),
                    rawId));
            }

            LocalizedResource entry = new(
                resourceId,
                GetField(fields, columns, ClientInvariantResourceRuntime.Get(1617559580)),
                GetField(fields, columns, ClientInvariantResourceRuntime.Get(1488997976)),
                GetField(fields, columns, ClientInvariantResourceRuntime.Get(1654296855)),
                GetField(fields, columns, ClientInvariantResourceRuntime.Get(1395587910)),
                GetField(fields, columns, ClientInvariantResourceRuntime.Get(1492954355)));

            // A repeated identifier aborts loading instead of letting a later row silently replace
            // an earlier one.
            if (!resourcesById.TryAdd(resourceId, entry))
            {
                throw new InvalidDataException(string.Format(
                    CultureInfo.CurrentCulture,
                    ClientInvariantResourceRuntime.Get(1555628956),
                    resourceId));
            }

            // The first row with a given source text creates its alias list. Later rows append to
            // it, so entries[0] in Resolve is the earliest row.
            if (!resourcesBySource.TryGetValue(entry.SourceText, out List<LocalizedResource>? aliases))
            {
                aliases = [];
                resourcesBySource.Add(entry.SourceText, aliases);
            }

            aliases.Add(entry);
        }

        return (resourcesById, resourcesBySource);
    }

    // Builds protected-payload indexes while rejecting duplicate resources.
    private static (Dictionary<int, LocalizedResource> ById, Dictionary<string, List<LocalizedResource>> BySource) BuildResourceIndexes(
        IEnumerable<LocalizedResource> resources)
    {
        Dictionary<int, LocalizedResource> resourcesById = new();
        Dictionary<string, List<LocalizedResource>> resourcesBySource = new(StringComparer.Ordinal);
        foreach (LocalizedResource entry in resources)
        {
            // The duplicate check and its message resource match the CSV path, so both catalog
            // formats fail the same way.
            if (!resourcesById.TryAdd(entry.ResourceId, entry))
            {
                throw new InvalidDataException(string.Format(
                    CultureInfo.CurrentCulture,
                    ClientInvariantResourceRuntime.Get(1555628956),
                    entry.ResourceId));
            }

            if (!resourcesBySource.TryGetValue(entry.SourceText, out List<LocalizedResource>? aliases))
            {
                aliases = [];
                resourcesBySource.Add(entry.SourceText, aliases);
            }

            aliases.Add(entry);
        }

        return (resourcesById, resourcesBySource);
    }

    // Retrieves an individual normalized CSV value, defaulting missing columns to empty text.
    private static string GetField(IReadOnlyList<string> fields, IReadOnlyDictionary<string, int> columns, string name)
    {
        int column = columns[name];
        // A row shorter than the header reads the missing columns as empty text. For example, if a
        // row has four fields and the kind column's index is 5, its kind is "".
        return column < fields.Count ? fields[column] : string.Empty;
    }

    // Loads the persisted culture or returns the default Simplified Chinese culture.
    private static CultureInfo LoadPreferredCulture(string settingsPath)
    {
        try
        {
            // A missing settings file, or any exception while reading it, falls through to the
            // Chinese default. The text is trimmed, so a trailing newline does not break
            // recognition.
            if (File.Exists(settingsPath))
            {
                string cultureName = File.ReadAllText(settingsPath, Encoding.UTF8).Trim();
                return ResolveCulture(cultureName);
            }
        }
        catch
        {
        }

        return ChineseCulture;
    }

    // Recognizes English culture names while collapsing unknown values to Simplified Chinese.
    private static CultureInfo ResolveCulture(string cultureName)
    {
        // Two names are accepted for English, matched ignoring case. Anything else, including
        // blank text, maps to Chinese.
        if (string.Equals(cultureName, ClientInvariantResourceRuntime.Get(1384813511), StringComparison.OrdinalIgnoreCase)
            || string.Equals(cultureName, ClientInvariantResourceRuntime.Get(1488997976), StringComparison.OrdinalIgnoreCase))
        {
            return EnglishCulture;
        }

        return ChineseCulture;
    }

    // Applies the active client culture to the process-wide and current-thread culture settings.
    private static void ApplyDefaultCulture(CultureInfo culture)
    {
        // The Default* properties affect threads whose culture has not been set explicitly. The
        // last two lines change only the calling thread, so other threads that already exist keep
        // their own culture.
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        CultureInfo.CurrentCulture = culture;
        CultureInfo.CurrentUICulture = culture;
    }

    // Preserves the last language selection for the next startup.
    private void PersistCulture(CultureInfo culture)
    {
        try
        {
            string? directory = Path.GetDirectoryName(_cultureSettingsPath);
            // A bare file name has no directory part, so nothing is created and the file is
            // written relative to the working directory.
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Only the culture name is written, which is the form LoadPreferredCulture trims and
            // resolves at the next startup.
            File.WriteAllText(_cultureSettingsPath, culture.Name, Encoding.UTF8);
        }
        catch
        {
        }
    }
}
