/*
 * Turns the GPU semantic counters in a sample notification into formatted, localized text lines,
 * and answers small yes/no questions about samples and metric values. Counters are first filtered
 * by status and keyed by metric key. They are then emitted either priority-first (a fixed key
 * list, then the rest sorted) or as a short sorted list, and each line pairs a label with a value
 * formatted according to its unit. Metric keys in a namespace-plus-hex-id form get readable names
 * built from a namespace table. Every member is static and shares only read-only lookup tables, so
 * no call order is needed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using App.Resources;
using ZalvaRel.Contracts.Messages;
using ZalvaRel.Contracts.Resources;

namespace JsonContexts;

internal static class SampleReportFormatter
{
    public const string Separator = " > ";

    /// <summary>
    /// Fixed emission order for EnumerateCounterLines: any usable counter whose metric key appears
    /// here is written first, in this array's order, before all other counters.
    /// </summary>
    private static readonly string[] RenderingGpuMetricPriority =
    [
        ClientInvariantResourceRuntime.Get(1566286532),
        ClientInvariantResourceRuntime.Get(1435373406),
        ClientInvariantResourceRuntime.Get(1672974558),
        ClientInvariantResourceRuntime.Get(1445803936),
        ClientInvariantResourceRuntime.Get(1696051915),
        ClientInvariantResourceRuntime.Get(1612178500),
        ClientInvariantResourceRuntime.Get(1369752740),
        ClientInvariantResourceRuntime.Get(1472118040),
        ClientInvariantResourceRuntime.Get(1524648424),
        ClientInvariantResourceRuntime.Get(1545165885),
        ClientInvariantResourceRuntime.Get(1508291720),
        ClientInvariantResourceRuntime.Get(1601422877),
        ClientInvariantResourceRuntime.Get(1416300997)
    ];

    /// <summary>
    /// Per-metric label and optional unit, looked up by exact ordinal key. FormatGpuDisplayName
    /// takes the label from here, and FormatGpuSampleUnit divides the value by 1000 when the stored
    /// unit equals the one resource value shared by most entries.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, CounterLabel> KnownRenderingGpuMetricMetadata =
        new Dictionary<string, CounterLabel>(StringComparer.Ordinal)
        {
            [ClientInvariantResourceRuntime.Get(1633338923)] =
                new(ClientTextResourceRuntime.GetSourceText(250679854), null),
            [ClientInvariantResourceRuntime.Get(1430214659)] = new(ClientTextResourceRuntime.GetSourceText(332698667),
                ClientInvariantResourceRuntime.Get(1429789112)),
            [ClientInvariantResourceRuntime.Get(1535368158)] = new(ClientTextResourceRuntime.GetSourceText(445465500),
                ClientInvariantResourceRuntime.Get(1429789112)),
            [ClientInvariantResourceRuntime.Get(1375916306)] = new(ClientTextResourceRuntime.GetSourceText(243468719),
                ClientInvariantResourceRuntime.Get(1429789112)),
            [ClientInvariantResourceRuntime.Get(1597591110)] = new(ClientTextResourceRuntime.GetSourceText(350037017),
                ClientInvariantResourceRuntime.Get(1429789112)),
            [ClientInvariantResourceRuntime.Get(1600027035)] = new(ClientTextResourceRuntime.GetSourceText(161393903),
                ClientInvariantResourceRuntime.Get(1429789112)),
            [ClientInvariantResourceRuntime.Get(1557750992)] = new(ClientTextResourceRuntime.GetSourceText(438737541),
                ClientInvariantResourceRuntime.Get(1429789112))
        };

    /// <summary>
    /// Lazy iterator that runs in two passes over the same filtered dictionary: priority keys
    /// first, then every remaining counter, so each usable counter yields exactly one line.
    /// </summary>
    public static IEnumerable<string> EnumerateCounterLines(SampleNotification sample)
    {
        IReadOnlyDictionary<string, GpuSemanticCounter> counters = GetUsableGpuSamples(sample);
        // Records the keys written in the first pass so the second pass can skip them; without it,
        // priority counters would appear twice.
        HashSet<string> emittedMetricKeys = new(StringComparer.Ordinal);
        foreach (string metricKey in RenderingGpuMetricPriority)
            if (counters.TryGetValue(metricKey, out GpuSemanticCounter counter))
            {
                emittedMetricKeys.Add(metricKey);
                yield return string.Format(
                    CultureInfo.CurrentCulture,
                    ClientInvariantResourceRuntime.Get(1381791693),
                    DescribeUnit(counter),
                    FormatValue(counter));
            }

        // Leftover counters are ordered by group label and then by display name, both ordinal,
        // which keeps the output stable between samples with the same counters.
        IEnumerable<GpuSemanticCounter> remainingCounters = counters.Values
            .Where(counter => !emittedMetricKeys.Contains(counter.MetricKey))
            .OrderBy(DescribeValue, StringComparer.Ordinal)
            .ThenBy(counter => counter.DisplayName, StringComparer.Ordinal);
        foreach (GpuSemanticCounter counter in remainingCounters)
            yield return string.Format(
                CultureInfo.CurrentCulture,
                ClientInvariantResourceRuntime.Get(1381791693),
                DescribeUnit(counter),
                FormatValue(counter));
    }

    /// <summary>
    /// Gives a compact view: usable counters sorted by category and then display name, cut to the
    /// first 8. Each line uses the localized display name rather than the catalog label.
    /// </summary>
    public static IEnumerable<string> EnumerateOrderedLines(SampleNotification sample)
    {
        IEnumerable<GpuSemanticCounter> counters = GetUsableGpuSamples(sample)
            .Values
            .OrderBy(counter => counter.Category, StringComparer.Ordinal)
            .ThenBy(counter => counter.DisplayName, StringComparer.Ordinal)
            .Take(8);
        foreach (GpuSemanticCounter counter in counters)
            yield return string.Format(
                CultureInfo.CurrentCulture,
                ClientInvariantResourceRuntime.Get(1381791693),
                FormatDisplay(counter.MetricKey, counter.DisplayName),
                FormatValue(counter));
    }

    /// <summary>
    /// Looks only at the counter with metric key render.gpu.time, and accepts just two of the three
    /// statuses that GetUsableGpuSamples treats as usable. It reads the raw list, so duplicate keys
    /// here do not throw.
    /// </summary>
    public static bool HasActiveCounter(SampleNotification sample)
    {
        // A null or empty counter list means no active counter, which also keeps the Any call off
        // a null list.
        if (sample.GpuSemanticCounters is not { Count: > 0 }) return false;

        return sample.GpuSemanticCounters.Any(counter =>
            string.Equals(counter.MetricKey, "render.gpu.time", StringComparison.Ordinal) &&
            (string.Equals(counter.Status, ClientInvariantResourceRuntime.Get(1384711574), StringComparison.Ordinal) ||
             string.Equals(counter.Status, ClientInvariantResourceRuntime.Get(1411717185), StringComparison.Ordinal)));
    }

    /// <summary>
    /// A missing key gives false, and so do zero, negative and NaN values, because every comparison
    /// with NaN is false.
    /// </summary>
    public static bool IsPositiveValue(IReadOnlyDictionary<string, double> metricValues, string metricKey)
    {
        return metricValues.TryGetValue(metricKey, out double value) && value > 0;
    }

    /// <summary>
    /// Maps the numeric graphics API kind to text by closeness to 0 or 1. For example, -0.4 and 0.3
    /// give the first text and 0.7 gives the second. Exactly 0.5, 1.6 or a missing key falls
    /// through to the localized fallback, because both checks use a strict less-than.
    /// </summary>
    public static string DescribeToggle(IReadOnlyDictionary<string, double> metricValues)
    {
        if (metricValues.TryGetValue("rendering.graphics.api.kind", out double apiKindValue) &&
            Math.Abs(apiKindValue) < 0.5)
            return ClientInvariantResourceRuntime.Get(1323843546);

        if (metricValues.TryGetValue("rendering.graphics.api.kind", out apiKindValue) &&
            Math.Abs(apiKindValue - 1.0) < 0.5)
            return ClientInvariantResourceRuntime.Get(1547863764);

        return Localizer.Service.Get(227609546);
    }

    /// <summary>
    /// Ordinal, case-sensitive prefix test against five fixed prefixes; a null message throws
    /// rather than returning false.
    /// </summary>
    public static bool IsKnownPrefix(string message)
    {
        return message.StartsWith("VariantCE_RUN_", StringComparison.Ordinal) ||
               message.StartsWith("DirectX11_COUNTER_", StringComparison.Ordinal) ||
               message.StartsWith("WinPixEventRuntime_RUN_", StringComparison.Ordinal) ||
               message.StartsWith("RenderCore_RUN_", StringComparison.Ordinal) ||
               message.StartsWith("IDXGI_RUN_", StringComparison.Ordinal);
    }

    /// <summary>
    /// Arms are tested top to bottom, so the two unit strings checked first win over
    /// SizeFormatter.IsKnownUnit. The later specific units are reached only when IsKnownUnit
    /// rejects them. A null or blank unit gets a value-only format, and any other unit is printed
    /// after the value.
    /// </summary>
    public static string FormatValue(GpuSemanticCounter counter)
    {
        return counter.Unit switch
        {
            var unit when string.Equals(unit, StringTable.ResourceString207(), StringComparison.Ordinal) =>
                string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1358924311),
                    counter.Value),
            var unit when string.Equals(unit, StringTable.ResourceString208(), StringComparison.Ordinal) =>
                SizeFormatter.FormatSize(counter.Value, StringTable.ResourceString212()),
            _ when SizeFormatter.IsKnownUnit(counter.Unit) => SizeFormatter.FormatSize(
                counter.Value, StringTable.ResourceString213() + counter.Unit),
            var unit when string.Equals(unit, StringTable.ResourceString209(), StringComparison.Ordinal) =>
                string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1625845145),
                    counter.Value),
            var unit when string.Equals(unit, StringTable.ResourceString210(), StringComparison.Ordinal) =>
                Localizer.Service.Format(209568736, new object[] { counter.Value }),
            var unit when string.Equals(unit, StringTable.ResourceString211(), StringComparison.Ordinal) =>
                Localizer.Service.Format(452270303, new object[] { counter.Value }),
            _ when string.IsNullOrWhiteSpace(counter.Unit) => string.Format(CultureInfo.CurrentCulture,
                ClientInvariantResourceRuntime.Get(1494552909), counter.Value),
            _ => string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1550687003),
                counter.Value, counter.Unit)
        };
    }

    /// <summary>
    /// Ordinal prefix test against one fixed marker; a null message throws.
    /// </summary>
    public static bool HasCountPrefix(string message)
    {
        return message.StartsWith("RenderContractReferenceObjectLifetimeInitializationUnknown", StringComparison.Ordinal);
    }

    /// <summary>
    /// Keeps counters with any of the three accepted statuses and indexes them by metric key. A
    /// null counter list yields an empty dictionary. Two kept counters with the same key make
    /// ToDictionary throw ArgumentException, and a null key throws ArgumentNullException.
    /// </summary>
    private static IReadOnlyDictionary<string, GpuSemanticCounter> GetUsableGpuSamples(
        SampleNotification sample)
    {
        return sample.GpuSemanticCounters?
            .Where(counter =>
                string.Equals(counter.Status, ClientInvariantResourceRuntime.Get(1384711574), StringComparison.Ordinal) ||
                string.Equals(counter.Status, ClientInvariantResourceRuntime.Get(1411717185), StringComparison.Ordinal) ||
                string.Equals(counter.Status, ClientInvariantResourceRuntime.Get(1540734165), StringComparison.Ordinal))
            .ToDictionary(
                counter => counter.MetricKey,
                counter => counter,
                StringComparer.Ordinal) ?? new Dictionary<string, GpuSemanticCounter>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Resolves a readable name in three steps: the metadata table label, then a parsed
    /// namespace/metric-id name, and otherwise the raw key unchanged.
    /// </summary>
    private static string FormatGpuDisplayName(string metricKey)
    {
        if (KnownRenderingGpuMetricMetadata.TryGetValue(metricKey, out CounterLabel? metadata))
            return metadata.Unit is null ? metadata.Label : metadata.Label;

        if (TryParseRatio(metricKey, out int namespaceIdentifier,
                out int metricIdentifier))
        {
            // Namespace ids 0 to 25 have table names. Any other parsed id, such as 40, is inserted
            // into a numbered fallback text instead.
            string namespaceName = KnownCustomMetricNamespaceNames.TryGetValue(
                namespaceIdentifier,
                out string? knownNamespaceName)
                ? knownNamespaceName
                : string.Format(
                    CultureInfo.CurrentCulture,
                    ClientTextResourceRuntime.GetSourceText(180316491),
                    namespaceIdentifier);
            // The metric id is passed twice alongside the namespace id; the format string decides
            // which arguments appear and how.
            return string.Format(
                CultureInfo.CurrentCulture,
                ClientTextResourceRuntime.GetSourceText(220555965),
                namespaceName,
                metricIdentifier,
                namespaceIdentifier,
                metricIdentifier);
        }

        return metricKey;
    }

    /// <summary>
    /// Formats a bare key/value pair, not a GpuSemanticCounter. The label is the resolved display
    /// name, localized through FormatDisplay, and the value is scaled by FormatGpuSampleUnit.
    /// </summary>
    public static string FormatPair(KeyValuePair<string, double> counter)
    {
        return string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1381791693),
            FormatDisplay(counter.Key, FormatGpuDisplayName(counter.Key)), FormatGpuSampleUnit(counter));
    }

    /// <summary>
    /// When the key's metadata carries the shared unit, the value is divided by 1000 before
    /// formatting, so 2500 is printed as 2.5. Unknown keys and entries with a null unit print the
    /// raw value.
    /// </summary>
    private static string FormatGpuSampleUnit(KeyValuePair<string, double> counter)
    {
        if (KnownRenderingGpuMetricMetadata.TryGetValue(counter.Key, out CounterLabel? metadata) &&
            string.Equals(metadata.Unit, ClientInvariantResourceRuntime.Get(1429789112), StringComparison.Ordinal))
            return string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1625845145),
                counter.Value / 1000.0);

        return string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1494552909),
            counter.Value);
    }

    /// <summary>
    /// Splits a key of the form prefix, decimal namespace id, ".0x", hex metric id. For example, a
    /// matching prefix followed by 12.0x1F gives namespace 12 and metric 31. Both outputs are 0
    /// whenever it returns false.
    /// </summary>
    public static bool TryParseRatio(
        string metricKey,
        out int namespaceIdentifier,
        out int metricIdentifier)
    {
        namespaceIdentifier = 0;
        metricIdentifier = 0;
        string? remainder = null;
        // The first matching prefix wins, so its text is cut off and the other prefix is not
        // checked.
        if (metricKey.StartsWith(StringTable.ResourceString214(), StringComparison.Ordinal))
            remainder = metricKey[StringTable.ResourceString214().Length..];
        else if (metricKey.StartsWith(StringTable.ResourceString215(), StringComparison.Ordinal))
            remainder = metricKey[StringTable.ResourceString215().Length..];

        if (remainder is null)
            return false;

        // A result of 0 (empty namespace part) or -1 (no ".0x") rejects the key.
        int separator = remainder.IndexOf(".0x", StringComparison.Ordinal);
        if (separator <= 0)
            return false;

        // Uses the default integer style with the current culture, so a leading sign or
        // surrounding whitespace in the namespace part is accepted.
        if (!int.TryParse(remainder[..separator], out namespaceIdentifier))
            return false;

        // Skips the three separator characters. AllowHexSpecifier takes bare hex digits only, and
        // eight digits with the top bit set parse as negative, so FFFFFFFF gives -1.
        return int.TryParse(remainder[(separator + 3)..], NumberStyles.AllowHexSpecifier,
            CultureInfo.InvariantCulture, out metricIdentifier);
    }

    /// <summary>
    /// Math.Round rounds halves to even here, so 0.5 becomes 0, 1.5 and 2.5 become 2, and 12.6
    /// becomes 13. Levels 0, 1, 2 and 13 get their own texts, and any other level, such as 3, goes
    /// into a numbered format.
    /// </summary>
    public static string FormatLevel(double level)
    {
        int roundedLevel = (int)Math.Round(level);
        return roundedLevel switch
        {
            0 => Localizer.Service.Get(416102970),
            1 => Localizer.Service.Get(151894052),
            2 => Localizer.Service.Get(498056825),
            13 => Localizer.Service.Get(259948993),
            _ => Localizer.Service.Format(266823172, new object[] { roundedLevel })
        };
    }

    /// <summary>
    /// The metric key is accepted but not used; only the display name is localized.
    /// </summary>
    public static string FormatDisplay(string metricKey, string displayName)
    {
        return ResourceResolver.Localize(displayName, null);
    }

    /// <summary>
    /// A non-blank category is localized and joined to the localized name through a format and a
    /// separator resource. A blank or null category falls back to the name alone.
    /// </summary>
    public static string FormatQualified(string category, string metricKey, string displayName)
    {
        if (!string.IsNullOrWhiteSpace(category))
            return string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1613273468),
                ResourceResolver.Localize(category, null), StringTable.ResourceString14(),
                ResourceResolver.Localize(displayName, null));

        return FormatDisplay(metricKey, displayName);
    }

    /// <summary>
    /// Group label from the default semantic catalog; EnumerateCounterLines uses it as the primary
    /// sort key for non-priority counters.
    /// </summary>
    public static string DescribeValue(GpuSemanticCounter counter)
    {
        return SemanticCatalog.Default.GetGroupLabel(counter);
    }

    /// <summary>
    /// Display label from the default semantic catalog; EnumerateCounterLines puts it at the start
    /// of each line.
    /// </summary>
    public static string DescribeUnit(GpuSemanticCounter counter)
    {
        return SemanticCatalog.Default.GetDisplayLabel(counter);
    }

    /// <summary>
    /// Label and optional unit for one known metric; a null unit leaves values unscaled in
    /// FormatGpuSampleUnit.
    /// </summary>
    private sealed record CounterLabel(string Label, string? Unit);

    /// <summary>
    /// Namespace id to readable name, used by FormatGpuDisplayName only after TryParseRatio
    /// succeeds.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, string> KnownCustomMetricNamespaceNames =
        new Dictionary<int, string>
        {
            [0] = ClientTextResourceRuntime.GetSourceText(477871565),
            [1] = ClientTextResourceRuntime.GetSourceText(113189027),
            [2] = ClientTextResourceRuntime.GetSourceText(233972675),
            [3] = ClientTextResourceRuntime.GetSourceText(122211001),
            [4] = ClientTextResourceRuntime.GetSourceText(282313447),
            [5] = ClientTextResourceRuntime.GetSourceText(486666064),
            [6] = ClientTextResourceRuntime.GetSourceText(212137918),
            [7] = ClientTextResourceRuntime.GetSourceText(205207722),
            [8] = ClientTextResourceRuntime.GetSourceText(382971532),
            [9] = ClientTextResourceRuntime.GetSourceText(123654394),
            [10] = ClientTextResourceRuntime.GetSourceText(231705835),
            [11] = ClientTextResourceRuntime.GetSourceText(423833982),
            [12] = ClientTextResourceRuntime.GetSourceText(211710159),
            [13] = ClientTextResourceRuntime.GetSourceText(345364516),
            [14] = ClientInvariantResourceRuntime.Get(1354729391),
            [15] = ClientTextResourceRuntime.GetSourceText(160350381),
            [16] = ClientInvariantResourceRuntime.Get(1432559605),
            [17] = ClientTextResourceRuntime.GetSourceText(255770586),
            [18] = ClientTextResourceRuntime.GetSourceText(471234593),
            [19] = ClientTextResourceRuntime.GetSourceText(382895254),
            [20] = ClientTextResourceRuntime.GetSourceText(173839262),
            [21] = ClientTextResourceRuntime.GetSourceText(382441724),
            [22] = ClientTextResourceRuntime.GetSourceText(467280328),
            [23] = ClientTextResourceRuntime.GetSourceText(449615992),
            [24] = ClientTextResourceRuntime.GetSourceText(136059763),
            [25] = ClientTextResourceRuntime.GetSourceText(311118319)
        };
}
