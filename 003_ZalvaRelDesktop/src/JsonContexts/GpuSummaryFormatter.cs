/*
 * Turns the latest sample in a session store into a multi-line GPU summary, or a localized empty
 * message when nothing is left to show. BuildSummaryText reads the sample, filters its GPU
 * counters into two independent sets by key prefix, gathers the semantic counters and a formatter
 * chosen by the sample's backend, then passes them all to BuildLines. BuildLines writes sections
 * in a fixed order: grouped semantic counters, a few headline values, every raw counter sorted by
 * key, then the derived counters under their own heading, with blank lines between sections.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZalvaRel.Application.Sessions;
using InvariantResources = global::ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime;

namespace JsonContexts;

internal static class GpuSummaryFormatter
{
    /// <summary>
    /// Returned when there is no sample, when its counter map is null or empty, or when filtering
    /// leaves nothing to show.
    /// </summary>
    public static string EmptyText => Localizer.Service.Get(158417242);

    public static string BuildSummaryText(SessionStore store)
    {
        var sample = store.LastSample;
        if (sample is null)
        {
            return EmptyText;
        }

        // A null counter map is treated as empty, so it takes the early return below.
        var rawGpuCounters = sample.GpuCounters
            ?? new Dictionary<string, double>(StringComparer.Ordinal);
        if (rawGpuCounters.Count == 0)
        {
            return EmptyText;
        }

        // The two filters run separately over the same map, so one key can end up in both
        // rawCounters and derivedCounters if both prefix checks accept it.
        var rawCounters = rawGpuCounters
            .Where(counter => SampleReportFormatter.IsKnownPrefix(counter.Key))
            .ToDictionary(counter => counter.Key, counter => counter.Value, StringComparer.Ordinal);

        var semanticCounters = sample.GpuSemanticCounters ?? Array.Empty<ZalvaRel.Contracts.Messages.GpuSemanticCounter>();
        var gpuPresentation = BackendResolver.FindHandler(sample.GpuBackend);

        var derivedCounters = rawGpuCounters
            .Where(counter => SampleReportFormatter.HasCountPrefix(counter.Key))
            .ToDictionary(counter => counter.Key, counter => counter.Value, StringComparer.Ordinal);

        // Even with counters present, the result is empty when neither filter kept a key and there
        // are no semantic counters.
        if (rawCounters.Count == 0 && derivedCounters.Count == 0 && semanticCounters.Count == 0)
        {
            return EmptyText;
        }

        var lines = BuildLines(gpuPresentation, rawCounters, derivedCounters, semanticCounters);

        // The empty strings added in BuildLines become blank separator lines once joined.
        return string.Join(Environment.NewLine, lines);
    }

    private static IReadOnlyList<string> BuildLines(
        ISemanticDetailsFormatter gpuPresentation,
        IReadOnlyDictionary<string, double> rawCounters,
        IReadOnlyDictionary<string, double> derivedCounters,
        IReadOnlyList<ZalvaRel.Contracts.Messages.GpuSemanticCounter> semanticCounters)
    {
        var lines = new List<string>();
        if (semanticCounters.Count > 0)
        {
            lines.Add(gpuPresentation.SemanticDetailsTitle);
            // Sorting by formatted name, then display name, before grouping makes the groups come
            // out in ordinal name order, with each group's counters in display-name order.
            foreach (var group in semanticCounters
                         .OrderBy(gpuPresentation.FormatCounterName, StringComparer.Ordinal)
                         .ThenBy(counter => counter.DisplayName, StringComparer.Ordinal)
                         .GroupBy(gpuPresentation.FormatCounterName, StringComparer.Ordinal))
            {
                // One header line per group is followed by one line per counter carrying its
                // description, value, metric key, raw counter and status.
                lines.Add(string.Format(CultureInfo.CurrentCulture, InvariantResources.Get(1376069830), group.Key));
                lines.AddRange(group.Select(counter => string.Format(
                    CultureInfo.CurrentCulture,
                    InvariantResources.Get(1435643512),
                    gpuPresentation.GetCounterDescription(counter),
                    SampleReportFormatter.FormatValue(counter),
                    counter.MetricKey,
                    counter.RawCounter,
                    counter.Status)));
            }

            lines.Add(string.Empty);
        }

        // The budget line is written only for a positive value; a zero or negative budget is
        // skipped.
        if (rawCounters.TryGetValue(InvariantResources.Get(1658380173), out var memoryBudget) && memoryBudget > 0)
        {
            lines.Add(Localizer.Service.Format(162155536, memoryBudget));
        }

        if (rawCounters.TryGetValue(InvariantResources.Get(1532150923), out var budgetExceeded))
        {
            lines.Add(Localizer.Service.Format(172633778, budgetExceeded > 0 ? Localizer.Service.Get(167274056) : Localizer.Service.Get(242174093)));
        }

        // Both values must be present; if either key is missing, neither value is shown.
        if (rawCounters.TryGetValue(InvariantResources.Get(1643575471), out var processLocalBytes)
            && rawCounters.TryGetValue(InvariantResources.Get(1364186193), out var processSharedBytes))
        {
            lines.Add(Localizer.Service.Format(282109109, processSharedBytes, processLocalBytes));
        }

        if (rawCounters.TryGetValue(InvariantResources.Get(1495372880), out var pressureLevel))
        {
            lines.Add(Localizer.Service.Format(340965640, SampleReportFormatter.FormatLevel(pressureLevel)));
        }

        if (rawCounters.TryGetValue(InvariantResources.Get(1570859816), out var overQuota))
        {
            lines.Add(Localizer.Service.Format(490930818, overQuota > 0 ? Localizer.Service.Get(354829322) : Localizer.Service.Get(372032338)));
        }

        // A separator is added only when something was written above, so the output never starts
        // with a blank line.
        if (lines.Count > 0)
        {
            lines.Add(string.Empty);
        }

        // Every raw counter is listed here, including those already shown as headline values.
        lines.AddRange(rawCounters
            .OrderBy(counter => counter.Key, StringComparer.Ordinal)
            .Select(counter => string.Format(
                CultureInfo.CurrentCulture,
                InvariantResources.Get(1640231845),
                SampleReportFormatter.FormatDisplay(counter.Key, counter.Key),
                counter.Value)));

        if (derivedCounters.Count > 0)
        {
            // As above, no blank line is added when nothing comes before the derived section.
            if (lines.Count > 0)
            {
                lines.Add(string.Empty);
            }

            lines.Add(Localizer.Service.Get(304948997));
            lines.AddRange(derivedCounters
                .OrderBy(counter => counter.Key, StringComparer.Ordinal)
                .Select(SampleReportFormatter.FormatPair));
        }

        return lines;
    }
}
