/*
 * Builds a catalog of semantic GPU metrics from a JSON file, found by walking up from a given
 * directory, and then picks one raw counter value per metric for a given GPU generation. Load
 * resolves every metric key, display name, category, unit and variant from integer resource ids
 * stored in the JSON. It keeps only definitions that have all four fields and at least one usable
 * variant. SelectCounters walks the definitions in file order and asks TrySelect for the first
 * finite raw value, reached through the priority order of SelectVariants. It emits at most one
 * counter per metric key, and the loaded list is not changed after construction.
 */
using App.Sampling;
using ZalvaRel.Contracts.Messages;
using ZalvaRel.Contracts.Resources;
using System.Text.Json;

namespace ZalvaRel.Infrastructure.Android.GpuCounters.PerfSemantic;

public sealed class MaliSemanticProfileRegistry
{
    /// <summary>
    /// Definitions in JSON order; this order decides which definition wins when two of them share a
    /// metric key.
    /// </summary>
    private readonly IReadOnlyList<MetricDescriptor> definitions;

    internal MaliSemanticProfileRegistry(IReadOnlyList<MetricDescriptor> definitions)
    {
        this.definitions = definitions;
    }

    /// <summary>
    /// A missing file, or a root without the expected array, gives an empty registry rather than an
    /// error. An unreadable file or malformed JSON still throws from File.ReadAllText or
    /// JsonDocument.Parse.
    /// </summary>
    public static MaliSemanticProfileRegistry Load(string repositoryRoot)
    {
        var path = Locate(repositoryRoot);
        if (path is null)
        {
            return new MaliSemanticProfileRegistry(Array.Empty<MetricDescriptor>());
        }

        using var document = JsonDocument.Parse(File.ReadAllText(path));
        if (!document.RootElement.TryGetProperty(ClientInvariantResourceRuntime.Get(1332003315), out var definitionsElement) ||
            definitionsElement.ValueKind != JsonValueKind.Array)
        {
            return new MaliSemanticProfileRegistry(Array.Empty<MetricDescriptor>());
        }

        var definitions = new List<MetricDescriptor>();
        foreach (var element in definitionsElement.EnumerateArray())
        {
            var metricKey = ReadInvariantString(element, ClientInvariantResourceRuntime.Get(1454288416));
            var displayNameKey = ReadResourceString(element, ClientInvariantResourceRuntime.Get(1541406240));
            var categoryKey = ReadResourceString(element, ClientInvariantResourceRuntime.Get(1564157123));
            var unit = ReadInvariantString(element, ClientInvariantResourceRuntime.Get(1660618155));
            // A definition is dropped without notice if any of the four fields is missing, or if
            // its variants property is absent or not an array.
            if (metricKey is null || displayNameKey is null || categoryKey is null || unit is null ||
                !element.TryGetProperty(ClientInvariantResourceRuntime.Get(1356589137), out var variantsElement) ||
                variantsElement.ValueKind != JsonValueKind.Array)
            {
                continue;
            }

            // Variants without a generation or a raw key are filtered out. The rest keep their
            // JSON order, which SelectVariants later uses as its final fallback order.
            var variants = variantsElement.EnumerateArray()
                .Select(variantElement =>
                {
                    var generation = ReadInvariantString(variantElement, ClientInvariantResourceRuntime.Get(1651219419));
                    var rawKey = ReadInvariantString(variantElement, ClientInvariantResourceRuntime.Get(1343908593));
                    return generation is null || rawKey is null
                        ? null
                        : new CounterKey(generation, rawKey);
                })
                .Where(variant => variant is not null)
                .Select(variant => variant!)
                .ToArray();

            // A definition whose variants all failed to parse could never match, so it is not
            // kept.
            if (variants.Length > 0)
            {
                definitions.Add(new MetricDescriptor(metricKey, categoryKey, displayNameKey, unit, variants));
            }
        }

        return new MaliSemanticProfileRegistry(definitions);
    }

    internal IReadOnlyList<GpuSemanticCounter> SelectCounters(
        IReadOnlyDictionary<string, double> rawValues,
        string? gpuModel)
    {
        var metrics = new List<GpuSemanticCounter>();
        var seenMetricKeys = new HashSet<string>(StringComparer.Ordinal);

        foreach (var definition in this.definitions)
        {
            // TrySelect runs before the key is recorded. A definition that finds no value
            // therefore does not block a later definition with the same metric key; only a
            // successful one claims the key.
            if (!TrySelect(definition, rawValues, gpuModel, out var value, out var rawKey) ||
                !seenMetricKeys.Add(definition.MetricKey))
            {
                continue;
            }

            metrics.Add(new GpuSemanticCounter(definition.Category, definition.DisplayName, value, definition.Unit, definition.MetricKey, rawKey, ClientInvariantResourceRuntime.Get(1384711574)));
        }

        return metrics;
    }

    private static bool TrySelect(
        MetricDescriptor definition,
        IReadOnlyDictionary<string, double> rawValues,
        string? gpuModel,
        out double value,
        out string rawKey)
    {
        // Returns on the first variant whose raw key is present with a finite value. NaN or
        // infinite readings are skipped and the search goes on.
        foreach (var variant in SelectVariants(definition, gpuModel))
        {
            if (rawValues.TryGetValue(variant.RawKey, out value) && double.IsFinite(value))
            {
                rawKey = variant.RawKey;
                return true;
            }
        }

        value = 0;
        rawKey = string.Empty;
        return false;
    }

    /// <summary>
    /// Yields variants in priority order: first those whose generation equals the requested one
    /// ignoring case, then those of one fixed generation from the resource table, then every
    /// variant in stored order. A variant can appear more than once, which does no harm because
    /// TrySelect stops at the first hit. For variants [g1:a, g2:b] and generation "G2", b is tried
    /// first, then any fixed-generation match, then a and b again. A null generation matches
    /// nothing in the first pass, because loaded generations are never null.
    /// </summary>
    private static IEnumerable<CounterKey> SelectVariants(MetricDescriptor definition, string? generation)
    {
        foreach (var variant in definition.Variants.Where(variant => string.Equals(variant.Generation, generation, StringComparison.OrdinalIgnoreCase)))
        {
            yield return variant;
        }

        foreach (var variant in definition.Variants.Where(variant => string.Equals(variant.Generation, ClientInvariantResourceRuntime.Get(1545357254), StringComparison.OrdinalIgnoreCase)))
        {
            yield return variant;
        }

        foreach (var variant in definition.Variants)
        {
            yield return variant;
        }
    }

    private static string? Locate(string repositoryRoot)
    {
        // Checks the start directory and then each parent up to the filesystem root, and returns
        // the nearest match.
        for (var directory = new DirectoryInfo(repositoryRoot); directory is not null; directory = directory.Parent)
        {
            var candidate = Path.Combine(directory.FullName, ClientInvariantResourceRuntime.Get(1601230787), ClientInvariantResourceRuntime.Get(1457007908));
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// The property must be a JSON number that fits in an Int32. Strings, fractions or out-of-range
    /// numbers yield null, which makes Load skip the entry that holds them.
    /// </summary>
    private static string? ReadInvariantString(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var value) || value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var resourceId))
        {
            return null;
        }

        return ClientInvariantResourceRuntime.Get(resourceId);
    }

    /// <summary>
    /// Uses the same checks as ReadInvariantString, but resolves the id through the text resource
    /// runtime; Load uses it for display name and category.
    /// </summary>
    private static string? ReadResourceString(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var value) || value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var resourceId))
        {
            return null;
        }

        return ClientTextResourceRuntime.GetSourceText(resourceId);
    }
}
