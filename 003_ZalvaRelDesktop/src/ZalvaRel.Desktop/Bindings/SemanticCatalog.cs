/*
 * Maps GPU semantic counters, by metric key, to a category and an optional recommended group,
 * using a catalog loaded once from a JSON file. The first read of Default runs Load, which
 * resolves the file path and reads an array of entries whose fields are numeric resource IDs
 * turned into strings. A missing file or entries array gives an empty catalog. Every lookup goes
 * through TryGetEntry, which also matches a key with a fixed suffix added or removed. The public
 * methods turn entries into labels or group records. GetMetricGroups keeps only groups whose
 * catalog keys are all active.
 */
using ZalvaRel.Contracts.Resources;

using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Text.Json;
using ZalvaRel.Contracts.Messages;
using ZalvaRel.Contracts.Resources;
using ZalvaRel.Desktop;
using ZalvaRel.Resources;

namespace JsonContexts;

internal sealed class SemanticCatalog
{
    /// <summary>
    /// Keyed ordinally by metric key and only read after construction.
    /// </summary>
    private readonly IReadOnlyDictionary<string, SemanticCatalogEntry> _entries;

    private SemanticCatalog(IReadOnlyDictionary<string, SemanticCatalogEntry> entries)
    {
        _entries = entries;
    }

    /// <summary>
    /// Lazy runs Load on the first access, and every later call returns that same instance.
    /// </summary>
    public static SemanticCatalog Default => LazyDefault.Value;

    /// <summary>
    /// Unknown counters give an empty string. A known counter gives its category alone, or its
    /// category and recommended group joined through a format resource and the separator label.
    /// </summary>
    public string GetGroupLabel(GpuSemanticCounter counter)
    {
        SemanticCatalogEntry? entry = TryGetEntry(counter);
        if (entry is null)
        {
            return string.Empty;
        }

        return string.IsNullOrWhiteSpace(entry.RecommendedGroupName)
            ? entry.Group
            : string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1613273468), entry.Group, ZalvaRel.Resources.Labels.GroupSeparator, entry.RecommendedGroupName);
    }

    /// <summary>
    /// Returns null both for an unknown counter and for an entry with no recommended group name.
    /// </summary>
    public SemanticMetricGroup? GetMetricGroup(GpuSemanticCounter counter)
    {
        SemanticCatalogEntry? entry = TryGetEntry(counter);
        if (entry is null || string.IsNullOrWhiteSpace(entry.RecommendedGroupName))
        {
            return null;
        }

        return new SemanticMetricGroup(entry.Group, entry.RecommendedGroupName);
    }

    public IReadOnlyList<SemanticMetricGroup> GetMetricGroups(IEnumerable<GpuSemanticCounter> counters)
    {
        ArgumentNullException.ThrowIfNull(counters);

        // Only counters passing IsActiveStatus contribute keys, and the ordinal set removes
        // duplicate keys.
        HashSet<string> supportedMetricKeys = counters
            .Where(MetricChartViewModel.IsActiveStatus)
            .Select(static counter => counter.MetricKey)
            .ToHashSet(StringComparer.Ordinal);

        // Keys with no entry or no recommended group drop out as null. Distinct then merges a
        // group reached from several keys, using SemanticMetricGroup's equality.
        return supportedMetricKeys
            .Select(metricKey => TryGetRecommendedGroup(metricKey))
            .Where(static group => group is not null)
            .Distinct()
            .Where(group => GetMetricKeys(group!).All(supportedMetricKeys.Contains))
            .OrderBy(static group => group!.Category, StringComparer.Ordinal)
            .ThenBy(static group => group!.GroupName, StringComparer.Ordinal)
            .ToArray()!;
    }

    /// <summary>
    /// Uses the same format resource as GetGroupLabel to put the group label before the display
    /// name. Counters with no label keep the bare display name.
    /// </summary>
    public string GetDisplayLabel(GpuSemanticCounter counter)
    {
        string groupLabel = GetGroupLabel(counter);
        if (!string.IsNullOrWhiteSpace(groupLabel))
        {
            return string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1613273468), groupLabel, ZalvaRel.Resources.Labels.GroupSeparator, counter.DisplayName);
        }

        return counter.DisplayName;
    }

    private SemanticCatalogEntry? TryGetEntry(GpuSemanticCounter counter) =>
        TryGetEntry(counter.MetricKey);

    /// <summary>
    /// Tries three keys in turn: the exact key, the key with the suffix stripped, and the key with
    /// the suffix appended. So a counter key ending in the suffix still finds an entry stored
    /// without it, and the reverse.
    /// </summary>
    private SemanticCatalogEntry? TryGetEntry(string metricKey)
    {
        if (_entries.TryGetValue(metricKey, out SemanticCatalogEntry? entry))
        {
            return entry;
        }

        if (metricKey.EndsWith(ClientInvariantResourceRuntime.Get(1493559371), StringComparison.Ordinal)
            && _entries.TryGetValue(metricKey[..^ClientInvariantResourceRuntime.Get(1493559371).Length], out entry))
        {
            return entry;
        }

        return _entries.TryGetValue(metricKey + ClientInvariantResourceRuntime.Get(1493559371), out entry) ? entry : null;
    }

    private SemanticMetricGroup? TryGetRecommendedGroup(string metricKey)
    {
        SemanticCatalogEntry? entry = TryGetEntry(metricKey);
        if (entry is null || string.IsNullOrWhiteSpace(entry.RecommendedGroupName))
        {
            return null;
        }

        return new SemanticMetricGroup(entry.Group, entry.RecommendedGroupName);
    }

    /// <summary>
    /// Scans every entry on each call, and GetMetricGroups makes one call per candidate group.
    /// </summary>
    private IEnumerable<string> GetMetricKeys(SemanticMetricGroup group) =>
        _entries
            .Where(entry => string.Equals(entry.Value.Group, group.Category, StringComparison.Ordinal)
                && string.Equals(entry.Value.RecommendedGroupName, group.GroupName, StringComparison.Ordinal))
            .Select(static entry => entry.Key);

    /// <summary>
    /// A missing file, or a root without an array-valued entries property, gives an empty catalog
    /// instead of an error.
    /// </summary>
    private static SemanticCatalog Load()
    {
        string path = ResolveSourcePath();
        if (!File.Exists(path))
        {
            return Empty();
        }

        using JsonDocument document = JsonDocument.Parse(File.ReadAllText(path));
        if (!document.RootElement.TryGetProperty(ClientInvariantResourceRuntime.Get(1332003315), out JsonElement entriesElement) || entriesElement.ValueKind != JsonValueKind.Array)
        {
            return Empty();
        }

        Dictionary<string, SemanticCatalogEntry> entries = new(StringComparer.Ordinal);
        foreach (JsonElement entry in entriesElement.EnumerateArray())
        {
            string? metricKey = ReadInvariantString(entry, ClientInvariantResourceRuntime.Get(1454288416));
            string? group = ReadLocalizedString(entry, ClientInvariantResourceRuntime.Get(1331624495));
            string? recommendedGroupName = ReadLocalizedString(entry, ClientInvariantResourceRuntime.Get(1652358795));

            // Entries without a key or category are skipped, while a missing recommended group
            // name is kept as null.
            if (string.IsNullOrWhiteSpace(metricKey) || string.IsNullOrWhiteSpace(group))
            {
                continue;
            }

            // Assigning through the indexer means a later entry with the same key replaces an
            // earlier one.
            entries[metricKey] = new SemanticCatalogEntry(group, recommendedGroupName);
        }

        return new SemanticCatalog(entries);
    }

    /// <summary>
    /// Accepts only a JSON number that fits Int32 and treats it as a text resource ID. Strings and
    /// other kinds give null, which drops the entry when the field is the category.
    /// </summary>
    private static string? ReadLocalizedString(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out JsonElement value)
            || value.ValueKind != JsonValueKind.Number
            || !value.TryGetInt32(out int resourceId))
        {
            return null;
        }

        return ClientTextResourceRuntime.GetSourceText(resourceId);
    }

    /// <summary>
    /// Same checks as ReadLocalizedString, but resolves the ID through the invariant resource
    /// table. Load uses it for metric keys.
    /// </summary>
    private static string? ReadInvariantString(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out JsonElement value)
            || value.ValueKind != JsonValueKind.Number
            || !value.TryGetInt32(out int resourceId))
        {
            return null;
        }

        return ClientInvariantResourceRuntime.Get(resourceId);
    }

    /// <summary>
    /// Prefers the file under the runtime directory. Otherwise it falls back to a path built from
    /// the base directory plus one segment repeated five times. The fallback's existence is checked
    /// by Load, not here.
    /// </summary>
    private static string ResolveSourcePath()
    {
        string runtimePath = Path.Combine(
            ClientRuntimeLayout.ResolveRuntimeDirectory(AppContext.BaseDirectory),
            ClientInvariantResourceRuntime.Get(1601230787),
            ClientInvariantResourceRuntime.Get(1483310982));
        if (File.Exists(runtimePath))
        {
            return runtimePath;
        }

        return Path.GetFullPath(Path.Combine(
AppContext.BaseDirectory,
ClientInvariantResourceRuntime.Get(1601099241),
ClientInvariantResourceRuntime.Get(1601099241),
ClientInvariantResourceRuntime.Get(1601099241),
ClientInvariantResourceRuntime.Get(1601099241),
ClientInvariantResourceRuntime.Get(1601099241),
ClientInvariantResourceRuntime.Get(1601230787),
ClientInvariantResourceRuntime.Get(1483310982)));
    }

    /// <summary>
    /// Uses the same ordinal comparer as Load, so lookups behave the same on an empty catalog.
    /// </summary>
    private static SemanticCatalog Empty() => new(new Dictionary<string, SemanticCatalogEntry>(StringComparer.Ordinal));

    private static readonly Lazy<SemanticCatalog> LazyDefault = new(Load);

    private sealed record SemanticCatalogEntry(string Group, string? RecommendedGroupName);
}
