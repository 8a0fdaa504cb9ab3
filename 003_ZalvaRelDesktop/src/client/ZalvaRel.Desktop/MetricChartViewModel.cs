/*
 * Turns session samples into chart section view models, using three grouping strategies. The first
 * builds GPU counter entries through a shared ChartBuildScope, groups them into sections by
 * section title and then into charts by chart title, and orders both levels by each group's
 * smallest order value. The alternate GPU path and the CPU custom-metric path each put all their
 * charts into one section. All three are iterators, so no entries are built until the caller
 * enumerates the result.
 */
using System.ComponentModel;
using System.Windows;
using System.Runtime.CompilerServices;
using ZalvaRel.Application.Sessions;
using ZalvaRel.Contracts.Messages;
using ZalvaRel.Contracts.Resources;

namespace ZalvaRel.Desktop;

public sealed partial class MetricChartViewModel : INotifyPropertyChanged
{
    public enum RecordingMarkerKind
    {
        Start,
        End
    }

    private enum SampleKind
    {
        Primary,
        Secondary,
        Tertiary
    }

    private delegate bool SampleValueReader(SampleNotification sample, out double value);

    private static IEnumerable<MetricChartSectionViewModel> EnumerateChartSections(
        IReadOnlyList<SessionSamplePoint> samples,
        double timelineMaximumTimeSeconds)
    {
        // The scope holds the timeline maximum and the per-counter order map, so CreateEntry and
        // BuildChart read the same values for every entry and chart.
        var scope = new ChartBuildScope
        {
            timelineMaximumTimeSeconds = timelineMaximumTimeSeconds,
            metricOrderByKey = BuildGpuCounterIndexMap(samples)
        };

        var entries = samples
            .SelectMany(DelegateCache.Instance.BuildGpuCounterEntries)
            .Select(scope.CreateEntry)
            .ToArray();

        // Grouping is ordinal, so titles that differ only in case become separate sections.
        var sectionGroups = entries
            .GroupBy(DelegateCache.Instance.GetSectionTitle, StringComparer.Ordinal)
            .OrderBy(DelegateCache.Instance.GetMinOrderInGroup);

        foreach (var sectionGroup in sectionGroups)
        {
            var charts = sectionGroup
                .GroupBy(DelegateCache.Instance.GetChartTitle, StringComparer.Ordinal)
                .OrderBy(DelegateCache.Instance.GetMinOrderInGroupAlt)
                .Select(scope.BuildChart)
                .ToArray();

            // Sections that end up with no charts are not yielded.
            if (charts.Length == 0)
            {
                continue;
            }

            yield return new MetricChartSectionViewModel(sectionGroup.Key, charts);
        }
    }

    private static IEnumerable<MetricChartSectionViewModel> EnumerateChartSectionsAlternate(
        IReadOnlyList<SessionSamplePoint> samples,
        double timelineMaximumTimeSeconds)
    {
        var counterEntries = samples
            .SelectMany(sample => (sample.Sample.GpuCounters ?? new Dictionary<string, double>(StringComparer.Ordinal))
                .Where(counter => counter.Key.StartsWith("gpu.", StringComparison.Ordinal))
                .Select(counter => new CounterEntry(sample.RelativeSeconds, counter.Key, counter.Value)))
            .ToArray();

        var entriesByGroup = counterEntries
            .GroupBy(entry => GetMetricCategoryText(entry.Key), StringComparer.Ordinal)
            .ToDictionary(
                group => group.Key,
                group => group.ToArray(),
                StringComparer.Ordinal);
        // The names in localizedLabels are merged with the observed categories, so those charts
        // appear even when no sample has a matching counter. For a listed name with no entries,
        // the lookup below falls back to an empty array.
        var groupNames = localizedLabels
            .Concat(entriesByGroup.Keys)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(GetKeyIndex)
            .ToArray();

        // chartIndex is the position after ordering by GetKeyIndex, not the position in the sample
        // data.
        var charts = groupNames
            .Select((groupName, chartIndex) =>
            {
                var entries = entriesByGroup.TryGetValue(groupName, out var groupEntries)
                    ? groupEntries
                    : Array.Empty<CounterEntry>();

                return BuildChart(
                    groupName,
                    entries,
                    chartIndex,
                    timelineMaximumTimeSeconds);
            })
            .ToArray();

        // The result is empty only when localizedLabels is empty and no gpu. counters were found.
        if (charts.Length == 0)
        {
            yield break;
        }

        yield return new MetricChartSectionViewModel(ClientTextResourceRuntime.GetSourceText(301259729), charts);
    }

    private static IEnumerable<MetricChartSectionViewModel> EnumerateCpuChartSections(
        IReadOnlyList<SessionSamplePoint> samples,
        double timelineMaximumTimeSeconds)
    {
        // A sample with a null metric list adds nothing, and metrics whose category or key is
        // blank or whitespace are dropped before grouping.
        var metricEntries = samples
            .SelectMany(sample => (sample.Sample.UnityCustomMetrics ?? Array.Empty<UnityCustomMetricPoint>())
                .Where(metric => !string.IsNullOrWhiteSpace(metric.Category) && !string.IsNullOrWhiteSpace(metric.Key))
                .Select(metric => new CustomMetricHover(sample.RelativeSeconds, metric)))
            .ToArray();

        // With no usable metrics, no section is yielded, not even an empty one.
        if (metricEntries.Length == 0)
        {
            yield break;
        }

        // Categories are sorted ordinally, so uppercase comes before lowercase. For example,
        // "Physics" gets chart index 0 and "audio" gets 1.
        var charts = metricEntries
            .GroupBy(entry => entry.Point.Category, StringComparer.Ordinal)
            .OrderBy(group => group.Key, StringComparer.Ordinal)
            .Select((group, chartIndex) =>
                BuildChart(
                    group.Key,
                    group.ToArray(),
                    chartIndex,
                    timelineMaximumTimeSeconds))
            .ToArray();

        yield return new MetricChartSectionViewModel(ClientTextResourceRuntime.GetSourceText(367182866), charts);
    }
}
