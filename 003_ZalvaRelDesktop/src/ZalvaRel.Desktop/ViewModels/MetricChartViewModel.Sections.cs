/*
 * Turns session samples into chart sections in two ways. Semantic GPU counters are grouped by
 * their resolved metric group and merged with extra groups the caller supplies. They are then laid
 * out as one section per category, with one chart per group. Raw GPU counters whose keys parse
 * become CounterEntry values, which ChartBuildScope turns into ChartEntry values carrying section,
 * chart and series names plus an order, and each chart's series are built from those.
 */
using JsonContexts;
using ZalvaRel.Application.Sessions;

namespace ZalvaRel.Desktop;

// The section builders the chart parts call: semantic GPU-counter groups, and the encoded
// "section|chart|series" counter keys grouped into sections and charts in counter order.
public sealed partial class MetricChartViewModel
{
    private static IEnumerable<MetricChartSectionViewModel> EnumerateChartSectionsWithGroups(
        IReadOnlyList<SessionSamplePoint> samples,
        double timelineMaximumTimeSeconds,
        IReadOnlyList<SemanticMetricGroup> additionalSemanticGroups)
    {
        // A counter is kept only if it passes IsActiveStatus and resolves to a non-null group; a
        // sample with null GpuSemanticCounters contributes nothing.
        var entriesByGroup = samples
            .SelectMany(sample => (sample.Sample.GpuSemanticCounters ?? [])
                .Where(IsActiveStatus)
                .Select(counter => new
                {
                    Counter = counter,
                    Group = ResolveMetricGroup(sample, counter),
                    sample.RelativeSeconds
                })
                .Where(entry => entry.Group is not null)
                .Select(entry => new CounterPointEntry(
                    entry.RelativeSeconds,
                    entry.Counter,
                    entry.Group!)))
            .GroupBy(entry => entry.Group)
            .ToDictionary(group => group.Key, group => group.ToArray());
        // Extra groups that have no data are added here, so they still get a chart. Ordering by
        // category and then group name, both ordinal, fixes the section order and each chart's
        // index within its section.
        var groups = entriesByGroup.Keys
            .Concat(additionalSemanticGroups ?? [])
            .Distinct()
            .OrderBy(group => group.Category, StringComparer.Ordinal)
            .ThenBy(group => group.GroupName, StringComparer.Ordinal)
            .ToArray();

        foreach (var categoryGroup in groups.GroupBy(group => group.Category, StringComparer.Ordinal))
        {
            // The index restarts at 0 in each category and is passed to BuildChart. A group with
            // no entries gets an empty chart over the same timeline.
            var charts = categoryGroup
                .Select((group, index) => entriesByGroup.TryGetValue(group, out var entries)
                    ? BuildChart(group.GroupName, entries, index, timelineMaximumTimeSeconds)
                    : CreateEmptyChart(group.GroupName, timelineMaximumTimeSeconds))
                .ToArray();
            if (charts.Length == 0)
            {
                continue;
            }

            yield return new MetricChartSectionViewModel(categoryGroup.Key, charts);
        }
    }

    private sealed class ChartBuildScope
    {
        public double timelineMaximumTimeSeconds;
        public IReadOnlyDictionary<string, int> metricOrderByKey = new Dictionary<string, int>(StringComparer.Ordinal);

        public ChartEntry CreateEntry(CounterEntry entry)
        {
            // This assumes the key parses, which holds for entries made by BuildGpuCounterEntries,
            // because it drops keys that do not.
            var path = ParseCounterKey(entry.Key)!.Value;
            // Keys missing from metricOrderByKey get int.MaxValue, so their series sort after
            // every ordered one.
            return new ChartEntry(
                entry.RelativeSeconds,
                path.EngineType,
                path.TimelineId,
                path.MetricName,
                metricOrderByKey.TryGetValue(entry.Key, out var order) ? order : int.MaxValue,
                entry.Value);
        }

        public MetricChartViewModel BuildChart(IGrouping<string, ChartEntry> chartGroup, int chartIndex)
        {
            // Series are keyed by display name and ordered by the smallest order among their
            // entries. Each takes palette colour (chartIndex + seriesIndex) modulo the palette
            // length; with 6 colours, chart 4's third series gets (4 + 2) % 6 = 0.
            var seriesList = chartGroup
                .GroupBy(entry => entry.DisplayName, StringComparer.Ordinal)
                .OrderBy(group => group.Min(entry => entry.Order))
                .Select((seriesGroup, seriesIndex) => new MetricSeriesViewModel(
                    seriesGroup.Key,
                    seriesPalette[(chartIndex + seriesIndex) % seriesPalette.Length],
                    AverageBySecond(seriesGroup.OrderBy(entry => entry.RelativeSeconds)
                        .Select(entry => new MetricPoint(entry.RelativeSeconds, entry.Value))),
                    ResolveSeriesUnit(chartGroup.Key, seriesGroup.Key)))
                .ToArray();
            return new MetricChartViewModel(
                chartGroup.Key,
                ResolveChartCategory(chartGroup.Key, seriesList),
                0d,
                ComputeAxisMaximum(seriesList, 1d),
                seriesList,
                timelineMaximumTimeSeconds);
        }
    }

    private sealed class DelegateCache
    {
        public static readonly DelegateCache Instance = new();

        /// <summary>
        /// Null GpuCounters are treated as an empty map.
        /// </summary>
        public IEnumerable<CounterEntry> BuildGpuCounterEntries(SessionSamplePoint sample) =>
            (sample.Sample.GpuCounters ?? new Dictionary<string, double>(StringComparer.Ordinal))
                .Where(counter => ParseCounterKey(counter.Key).HasValue)
                .Select(counter => new CounterEntry(sample.RelativeSeconds, counter.Key, counter.Value));

        public string GetSectionTitle(ChartEntry entry) => entry.SectionTitle;

        public int GetMinOrderInGroup(IGrouping<string, ChartEntry> group) => group.Min(entry => entry.Order);

        public string GetChartTitle(ChartEntry entry) => entry.ChartTitle;

        public int GetMinOrderInGroupAlt(IGrouping<string, ChartEntry> group) => group.Min(entry => entry.Order);
    }
}
