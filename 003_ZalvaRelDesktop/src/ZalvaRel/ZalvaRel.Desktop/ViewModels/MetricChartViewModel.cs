/*
 * Turns recorded session samples into chart series: per-core CPU lines, memory breakdown lines and
 * GPU counter lines. Each series is averaged per second through AverageBySecond and gets its color
 * from the shared seriesPalette by index. Helpers parse GPU counter keys, check whether every key
 * in a session parses, and pick a chart category or series unit by matching titles and names
 * against resource strings. BuildChart groups flat counter entries by key into sorted series and
 * sizes the vertical axis through ComputeAxisMaximum. None of these methods keeps state of its
 * own.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows.Media;
using JsonContexts;
using ZalvaRel.Application.Sessions;
using ZalvaRel.Contracts.Messages;
using ZalvaRel.Contracts.Resources;

namespace ZalvaRel.Desktop;

public sealed partial class MetricChartViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Produces one series per CPU core index, named by formatting the index into a resource
    /// pattern.
    /// </summary>
    private static IReadOnlyList<MetricSeriesViewModel> BuildCpuUsageSeries(IReadOnlyList<SessionSamplePoint> samples)
    {
        // The core count is the longest per-core list in any sample, so cores that appear or
        // vanish mid-session still get an index. With no samples, DefaultIfEmpty(0) yields 0 and
        // the result is empty. Example: lists of 4, 8 and 8 cores give indices 0..7, and indices
        // 4..7 take points only from the two 8-core samples.
        var sampleCount = samples.Select(sample => sample.Sample.CpuCorePercents?.Count ?? 0).DefaultIfEmpty(0).Max();
        // Colors wrap around the palette by modulo. Any index that ends up with no points is
        // dropped by the Where below, so the result can hold fewer series than sampleCount.
        return Enumerable.Range(0, sampleCount)
            .Select(index => new MetricSeriesViewModel(
                string.Format(CultureInfo.CurrentCulture, ClientTextResourceRuntime.GetSourceText(325282276), index),
                seriesPalette[index % seriesPalette.Length],
                AverageBySecond(samples.Where(sample => sample.Sample.CpuCorePercents != null && sample.Sample.CpuCorePercents.Count > index)
                    .Select(sample => new MetricPoint(sample.RelativeSeconds, sample.Sample.CpuCorePercents![index]))),
                ClientInvariantResourceRuntime.Get(1570828565)))
            .Where(series => series.Points.Count > 0)
            .ToArray();
    }

    /// <summary>
    /// Same shape as the usage series, but each point is a per-core frequency divided by 1000. For
    /// example, 2_400_000 becomes 2400.
    /// </summary>
    private static IReadOnlyList<MetricSeriesViewModel> BuildCpuFrequencySeries(IReadOnlyList<SessionSamplePoint> samples)
    {
        var sampleCount = samples.Select(sample => sample.Sample.CpuCoreFreqKhz?.Count ?? 0).DefaultIfEmpty(0).Max();
        return Enumerable.Range(0, sampleCount)
            .Select(index => new MetricSeriesViewModel(
                string.Format(CultureInfo.CurrentCulture, ClientTextResourceRuntime.GetSourceText(191889645), index),
                seriesPalette[index % seriesPalette.Length],
                AverageBySecond(samples.Where(sample => sample.Sample.CpuCoreFreqKhz != null && sample.Sample.CpuCoreFreqKhz.Count > index)
                    .Select(sample => new MetricPoint(sample.RelativeSeconds, sample.Sample.CpuCoreFreqKhz![index] / 1_000d))),
                ClientInvariantResourceRuntime.Get(1492517599)))
            .Where(series => series.Points.Count > 0)
            .ToArray();
    }

    /// <summary>
    /// Matches BuildCpuFrequencySeries point for point and uses the same unit resource; only the
    /// resource behind the series name differs.
    /// </summary>
    private static IReadOnlyList<MetricSeriesViewModel> BuildCpuFrequencySeriesAlternate(IReadOnlyList<SessionSamplePoint> samples)
    {
        var sampleCount = samples.Select(sample => sample.Sample.CpuCoreFreqKhz?.Count ?? 0).DefaultIfEmpty(0).Max();
        return Enumerable.Range(0, sampleCount)
            .Select(index => new MetricSeriesViewModel(
                string.Format(CultureInfo.CurrentCulture, ClientTextResourceRuntime.GetSourceText(217946695), index),
                seriesPalette[index % seriesPalette.Length],
                AverageBySecond(samples.Where(sample => sample.Sample.CpuCoreFreqKhz != null && sample.Sample.CpuCoreFreqKhz.Count > index)
                    .Select(sample => new MetricPoint(sample.RelativeSeconds, sample.Sample.CpuCoreFreqKhz![index] / 1_000d))),
                ClientInvariantResourceRuntime.Get(1492517599)))
            .Where(series => series.Points.Count > 0)
            .ToArray();
    }

    private static IReadOnlyList<MetricSeriesViewModel> BuildMemoryPssSeries(IReadOnlyList<SessionSamplePoint> samples)
    {
        // Each pair couples the lookup key read from the sample's PSS breakdown map with the
        // display name of its series.
        var definitions = new[]
        {
            (Key: ClientTextResourceRuntime.GetSourceText(390872808), Name: ClientInvariantResourceRuntime.Get(1593894532)),
            (Key: ClientTextResourceRuntime.GetSourceText(289052383), Name: ClientInvariantResourceRuntime.Get(1525946454)),
            (Key: ClientTextResourceRuntime.GetSourceText(313857773), Name: ClientInvariantResourceRuntime.Get(1450098291)),
            (Key: ClientTextResourceRuntime.GetSourceText(485950700), Name: ClientInvariantResourceRuntime.Get(1376216937)),
            (Key: ClientTextResourceRuntime.GetSourceText(411961368), Name: ClientInvariantResourceRuntime.Get(1481078759)),
            (Key: ClientTextResourceRuntime.GetSourceText(320255234), Name: ClientInvariantResourceRuntime.Get(1536289871)),
            (Key: ClientTextResourceRuntime.GetSourceText(491669660), Name: ClientInvariantResourceRuntime.Get(1523683696))
        };
        // Colors start four places into the palette, so the definition at index 3 takes palette[7
        // % length]. Every definition yields a series even if no sample holds its key, because
        // CreateMemorySeries fills gaps with zero.
        return definitions.Select((definition, index) => CreateMemorySeries(definition.Name, seriesPalette[(index + 4) % seriesPalette.Length], samples, sample => sample.Sample.MemoryPssBreakdownKb, definition.Key)).ToArray();
    }

    private static IReadOnlyList<MetricSeriesViewModel> BuildMemoryDetailSeries(IReadOnlyList<SessionSamplePoint> samples)
    {
        var definitions = new[]
        {
            (Key: ClientTextResourceRuntime.GetSourceText(166979694), Name: ClientInvariantResourceRuntime.Get(1569068152)),
            (Key: ClientTextResourceRuntime.GetSourceText(307360816), Name: ClientInvariantResourceRuntime.Get(1667379755)),
            (Key: ClientTextResourceRuntime.GetSourceText(406461584), Name: ClientInvariantResourceRuntime.Get(1414616262)),
            (Key: ClientTextResourceRuntime.GetSourceText(140392592), Name: ClientInvariantResourceRuntime.Get(1622974534)),
            (Key: ClientTextResourceRuntime.GetSourceText(383987316), Name: ClientInvariantResourceRuntime.Get(1655291817)),
            (Key: ClientTextResourceRuntime.GetSourceText(348717729), Name: ClientInvariantResourceRuntime.Get(1432267716)),
            (Key: ClientTextResourceRuntime.GetSourceText(195376021), Name: ClientInvariantResourceRuntime.Get(1540069423))
        };
        // Same pattern as the PSS series, but it reads the detail breakdown map and offsets colors
        // by five.
        return definitions.Select((definition, index) => CreateMemorySeries(definition.Name, seriesPalette[(index + 5) % seriesPalette.Length], samples, sample => sample.Sample.MemoryDetailBreakdownKb, definition.Key)).ToArray();
    }

    private static MetricSeriesViewModel CreateMemorySeries(string name, Color color, IReadOnlyList<SessionSamplePoint> samples, Func<SessionSamplePoint, IReadOnlyDictionary<string, int>?> mapSelector, string key)
    {
        return new MetricSeriesViewModel(
            name,
            color,
            AverageBySecond(samples.Select(sample =>
            {
                // The selector lets the PSS and detail builders share this method by choosing
                // which map of the sample to read.
                var map = mapSelector(sample);
                // A missing map or key counts as 0 instead of skipping the sample, so the series
                // has a point at every sample time and drops to zero where data is absent.
                var value = map != null && map.TryGetValue(key, out var v) ? v : 0;
                // Divides the stored integer by 1024. For example, 204800 becomes 200.
                return new MetricPoint(sample.RelativeSeconds, value / 1024d);
            })),
            ClientInvariantResourceRuntime.Get(1699620707));
    }

    private static double ComputeAxisMaximum(IEnumerable<MetricSeriesViewModel> input, double current)
    {
        // Takes the highest value over all points of all series. When there are no points at all,
        // it falls back to the current value.
        var maxValue = input.SelectMany(item => item.Points).Select(point => point.Value).DefaultIfEmpty(current).Max();
        // Adds 15% headroom and rounds up, and never returns less than current. Example: a peak of
        // 87 gives ceil(100.05) = 101, while a peak of 0.5 with current 1 gives ceil(0.575) = 1,
        // so 1.
        return Math.Max(current, Math.Ceiling(maxValue * 1.15d));
    }

    private static IReadOnlyDictionary<string, int> BuildGpuCounterIndexMap(IReadOnlyList<SessionSamplePoint> samples)
    {
        // Ordinal comparison keeps keys that differ only in case as separate entries.
        var palette = new Dictionary<string, int>(StringComparer.Ordinal);
        // Walks keys in sample order, so each parsable key gets the next dense index in first-seen
        // order.
        foreach (var key in samples.SelectMany(sample => sample.Sample.GpuCounters?.Keys ?? []))
        {
            if (!palette.ContainsKey(key))
            {
                var components = ParseCounterKey(key);
                // Keys that fail to parse are skipped without using up an index. Keys A (valid), B
                // (invalid) and C (valid) map to A=0 and C=1.
                if (components.HasValue)
                {
                    palette[key] = palette.Count;
                }
            }
        }

        return palette;
    }

    private static (string EngineType, string TimelineId, string MetricName)? ParseCounterKey(string encodedGpuCounterKey)
    {
        // StringSplitOptions.None keeps empty pieces from adjacent or edge separators, so such
        // keys fail the check below instead of being merged.
        var parts = encodedGpuCounterKey.Split(ClientInvariantResourceRuntime.Get(1678063559), StringSplitOptions.None);
        // Exactly three non-blank parts are required; any other count, or any blank part, gives
        // null.
        if (parts.Length != 3 || parts.Any(string.IsNullOrWhiteSpace))
        {
            return null;
        }

        return (parts[0], parts[1], parts[2]);
    }

    private static bool HasOnlySemanticGpuKeys(IReadOnlyList<SessionSamplePoint> samples)
    {
        var keys = samples
            .SelectMany(sample => sample.Sample.GpuCounters?.Keys ?? [])
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // The Length test makes a session with no GPU keys return false, because All alone would
        // return true on an empty set.
        return keys.Length != 0 && keys.All(key => ParseCounterKey(key).HasValue);
    }

    private static string ResolveChartCategory(string title, IReadOnlyList<MetricSeriesViewModel> series)
    {
        var names = series.Select(item => item.Name).ToArray();
        // Checks run in a fixed order and the first match wins, so a title hit here overrides any
        // series-name hit further down. The title is consulted only in this first branch.
        if (title.Contains(ClientInvariantResourceRuntime.Get(1626426541), StringComparison.OrdinalIgnoreCase) ||
            title.Contains(ClientInvariantResourceRuntime.Get(1656964806), StringComparison.OrdinalIgnoreCase) ||
            names.Any(name => name.Contains(ClientInvariantResourceRuntime.Get(1429789112), StringComparison.OrdinalIgnoreCase)))
        {
            return ClientInvariantResourceRuntime.Get(1429789112);
        }

        // The third test here is case-sensitive, unlike the two before it.
        if (names.Any(name => name.Contains(ClientInvariantResourceRuntime.Get(1357243959), StringComparison.OrdinalIgnoreCase) ||
                              name.Contains(ClientInvariantResourceRuntime.Get(1307221780), StringComparison.OrdinalIgnoreCase) ||
                              name.Contains(ClientInvariantResourceRuntime.Get(1666267094), StringComparison.Ordinal)))
        {
            return ClientInvariantResourceRuntime.Get(1570828565);
        }

        if (names.Any(name => name.Contains(ClientInvariantResourceRuntime.Get(1493645765), StringComparison.OrdinalIgnoreCase) ||
                              name.Contains(ClientInvariantResourceRuntime.Get(1438728399), StringComparison.OrdinalIgnoreCase)))
        {
            return ClientInvariantResourceRuntime.Get(1422053041);
        }

        // An empty string means no rule matched.
        return string.Empty;
    }

    private static string ResolveSeriesUnit(string key, string name)
    {
        // Exact name matches are checked first, so they win over the substring rules below.
        if (string.Equals(name, ClientInvariantResourceRuntime.Get(1691983762), StringComparison.OrdinalIgnoreCase))
        {
            return ClientInvariantResourceRuntime.Get(1335118645);
        }

        if (string.Equals(name, ClientInvariantResourceRuntime.Get(1446554468), StringComparison.OrdinalIgnoreCase) ||
            string.Equals(name, ClientInvariantResourceRuntime.Get(1588813516), StringComparison.OrdinalIgnoreCase))
        {
            return ClientInvariantResourceRuntime.Get(1603784636);
        }

        if (string.Equals(name, ClientInvariantResourceRuntime.Get(1526910259), StringComparison.OrdinalIgnoreCase))
        {
            return ClientInvariantResourceRuntime.Get(1570828565);
        }

        // Only this branch and the last two look at the key; the rest look at the name alone.
        if (key.Contains(ClientInvariantResourceRuntime.Get(1626426541), StringComparison.OrdinalIgnoreCase) ||
            key.Contains(ClientInvariantResourceRuntime.Get(1656964806), StringComparison.OrdinalIgnoreCase) ||
            name.Contains(ClientInvariantResourceRuntime.Get(1429789112), StringComparison.OrdinalIgnoreCase))
        {
            return ClientInvariantResourceRuntime.Get(1492517599);
        }

        if (name.Contains(ClientInvariantResourceRuntime.Get(1357243959), StringComparison.OrdinalIgnoreCase) ||
            name.Contains(ClientInvariantResourceRuntime.Get(1307221780), StringComparison.OrdinalIgnoreCase) ||
            name.Contains(ClientInvariantResourceRuntime.Get(1666267094), StringComparison.Ordinal))
        {
            return ClientInvariantResourceRuntime.Get(1570828565);
        }

        if (name.Contains(ClientInvariantResourceRuntime.Get(1493645765), StringComparison.OrdinalIgnoreCase) ||
            name.Contains(ClientInvariantResourceRuntime.Get(1438728399), StringComparison.OrdinalIgnoreCase))
        {
            return ClientInvariantResourceRuntime.Get(1699620707);
        }

        if (key.Contains(ClientInvariantResourceRuntime.Get(1649127287), StringComparison.OrdinalIgnoreCase) ||
            name.Contains(ClientInvariantResourceRuntime.Get(1459034929), StringComparison.OrdinalIgnoreCase))
        {
            return ClientInvariantResourceRuntime.Get(1683629520);
        }

        if (key.Contains(ClientInvariantResourceRuntime.Get(1599096643), StringComparison.OrdinalIgnoreCase) ||
            name.Contains(ClientInvariantResourceRuntime.Get(1317551853), StringComparison.OrdinalIgnoreCase))
        {
            return ClientInvariantResourceRuntime.Get(1467308493);
        }

        // An empty string is returned when no rule matches the key or the name.
        return string.Empty;
    }

    internal static bool HasMatchingGpuCounter(SemanticMetricGroup group, IReadOnlyList<GpuSemanticCounter> counters)
    {
        // A null or empty list returns false. Only counters that pass IsActiveStatus are
        // considered.
        return counters is { Count: > 0 } && counters.Where(IsActiveStatus).Any(counter =>
        {
            // Counters the default catalog cannot place return null and never count as a match.
            var counterGroup = SemanticCatalog.Default.GetMetricGroup(counter);
            // A match needs both Category and GroupName to be equal under ordinal comparison.
            return counterGroup != null && string.Equals(counterGroup.Category, group.Category, StringComparison.Ordinal) &&
                   string.Equals(counterGroup.GroupName, group.GroupName, StringComparison.Ordinal);
        });
    }

    private static MetricChartViewModel BuildChart(string title, IReadOnlyList<CounterEntry> entries, int chartIndex, double minimumSpanSeconds)
    {
        // Entries are grouped by key with ordinal comparison. Series are ordered by their
        // formatted label, so a series' color depends on the chart index plus its sorted position.
        // For example, chart 2 gives its first series palette[2].
        var series = entries
            .GroupBy(entry => entry.Key, StringComparer.Ordinal)
            .OrderBy(seriesGroup => FormatLabelWords(seriesGroup.Key), StringComparer.Ordinal)
            .Select((seriesGroup, seriesIndex) => new MetricSeriesViewModel(
                FormatLabelWords(seriesGroup.Key),
                seriesPalette[(chartIndex + seriesIndex) % seriesPalette.Length],
                AverageBySecond(seriesGroup
                    .OrderBy(entry => entry.RelativeSeconds)
                    .Select(entry => new MetricPoint(entry.RelativeSeconds, entry.Value))),
                FormatValueSuffix(title)))
            .ToArray();

        // The axis starts at 0, and passing 1 as current keeps the maximum at least 1 even when
        // every value is zero or there are no points.
        return new MetricChartViewModel(title, GetDisplayKey(title), 0d, ComputeAxisMaximum(series, 1d), series, minimumSpanSeconds);
    }
}
