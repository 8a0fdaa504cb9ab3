/*
 * Turns a session timeline of sampled readings into a MetricSet of labelled, unit-tagged summary
 * values. Build sorts the samples by relative time and reduces each reading series with shared
 * helpers: averages, maxima, percentages, time-weighted totals and a rolling-window frame-time
 * analysis. Every value passes through CreateMetric, so NaN or infinity becomes null. Afterwards
 * ApplyGpuCounterFallback parses per-sample counter paths for any metric that is still null, and
 * recomputes a value when the metric key matches one it knows. The helpers are static and share no
 * state; they only read the sorted sample array passed down from Build.
 */
namespace JsonContexts;

using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using ZalvaRel.Application.Sessions;
using ZalvaRel.Contracts.Messages;
using ZalvaRel.Contracts.Resources;

internal static class SessionMetricsBuilder
{
    /// <summary>
    /// Frame-time floor, in milliseconds, that a spike must also exceed to count as jank; used only
    /// in AnalyzeFrameStability.
    /// </summary>
    private const double JankFrameThresholdMs = 83.33333333333333;
    /// <summary>
    /// Higher floor for big jank; since it is above the jank floor and both need the same spike
    /// test, every big jank frame is also counted as jank.
    /// </summary>
    private const double BigJankFrameThresholdMs = 125.0;
    /// <summary>
    /// Number of preceding valid frames averaged before a frame can be judged, so the first three
    /// valid frames of a session are never judged.
    /// </summary>
    private const int RollingFrameWindow = 3;

    /// <summary>
    /// Builds the summary for one timeline. The four metrics created with a null value, and any
    /// metric whose source series turned out empty, are left for the counter fallback at the end.
    /// </summary>
    public static MetricSet Build(SessionTimeline timeline)
    {
        // Fails fast on a null timeline, passing a parameter name taken from the string table.
        ArgumentNullException.ThrowIfNull(timeline, StringTable.ResourceString472());

        // Sorting by RelativeSeconds matters, because the duration, the per-sample weights and the
        // rolling frame window all assume chronological order.
        var samples = timeline.Samples
            .OrderBy(sample => sample.RelativeSeconds)
            .ToArray();
        // Zero and negative fps readings are dropped, so the percentages below are shares of
        // samples with a positive fps; for example 30, 20, 10 and 40 give 50 for the at-least-25
        // metric.
        var fpsSamples = samples.Select(sample => sample.Sample.Fps)
            .Where(value => value > 0)
            .ToArray();
        // Reduces each sample's per-core list to its busiest core. Samples with a null or empty
        // list add nothing, so the core-peak metrics describe only samples that reported cores.
        var cpuCorePeaks = samples.Select(sample => sample.Sample.CpuCorePercents)
            .Where(values => values is { Count: > 0 })
            .Select(values => values!.Max())
            .ToArray();
        // True when any single sample's backend matches; it only switches the label text of the
        // two PSS memory metrics.
        var matchesGpuBackend = samples.Any(MatchesGpuBackend);
        // Computed before the frame analysis because the jank rate is expressed as a share of this
        // duration.
        var samplingSeconds = DurationSeconds(samples);
        var frameStabilityBreakdown = AnalyzeFrameStability(samples, samplingSeconds);
        // Floors the minutes at one second so the per-minute jank rates never divide by zero; with
        // no samples, 2 jank events become 2 / (1/60) = 120 per minute.
        var samplingMinutes = Math.Max(samplingSeconds / 60.0, 1.0 / 60.0);
        // Each entry is key, label, unit and value. Zero readings are filtered out before
        // averaging, so an average reflects only samples that reported that reading, and a series
        // with no positive readings yields null.
        var metrics = new[]
        {
            CreateMetric(
                ClientInvariantResourceRuntime.Get(1415259862),
                ClientTextResourceRuntime.GetSourceText(157611625),
                ClientInvariantResourceRuntime.Get(1400243495),
                Average(fpsSamples)),
            CreateMetric(
                ClientInvariantResourceRuntime.Get(1644026174),
                ClientTextResourceRuntime.GetSourceText(344475611),
                ClientInvariantResourceRuntime.Get(1570828565),
                PercentWhere(fpsSamples, value => value >= 25)),
            CreateMetric(
                ClientInvariantResourceRuntime.Get(1683604273),
                ClientTextResourceRuntime.GetSourceText(227459609),
                ClientInvariantResourceRuntime.Get(1570828565),
                PercentWhere(fpsSamples, value => value >= 18)),
            CreateMetric(
                ClientInvariantResourceRuntime.Get(1398966225),
                ClientTextResourceRuntime.GetSourceText(297769025),
                ClientInvariantResourceRuntime.Get(1570828565),
                PercentWhere(fpsSamples, value => value <= 10)),
            CreateMetric(
                ClientInvariantResourceRuntime.Get(1440389682),
                ClientTextResourceRuntime.GetSourceText(109621852),
                ClientInvariantResourceRuntime.Get(1494248078),
                frameStabilityBreakdown.TotalJankCount / samplingMinutes),
            CreateMetric(
                ClientInvariantResourceRuntime.Get(1616343283),
                ClientTextResourceRuntime.GetSourceText(322632652),
                ClientInvariantResourceRuntime.Get(1494248078),
                frameStabilityBreakdown.TotalBigJankCount / samplingMinutes),
            CreateMetric(
                ClientInvariantResourceRuntime.Get(1335307304),
                ClientTextResourceRuntime.GetSourceText(196519282),
                ClientInvariantResourceRuntime.Get(1570828565),
                frameStabilityBreakdown.JankRatePercent),
            CreateMetric(
                ClientInvariantResourceRuntime.Get(1352197920),
                ClientTextResourceRuntime.GetSourceText(227022387),
                ClientInvariantResourceRuntime.Get(1570828565),
                Average(
                    samples.Select(sample => sample.Sample.CpuProcessPercent)
                        .Where(value => value > 0))),
            CreateMetric(
                ClientInvariantResourceRuntime.Get(1539875737),
                ClientTextResourceRuntime.GetSourceText(361823072),
                ClientInvariantResourceRuntime.Get(1570828565),
                Average(
                    samples.Select(sample => sample.Sample.CpuTotalPercent)
                        .Where(value => value > 0))),
            CreateMetric(
                ClientInvariantResourceRuntime.Get(1618563791),
                ClientTextResourceRuntime.GetSourceText(197853173),
                ClientInvariantResourceRuntime.Get(1570828565),
                Max(cpuCorePeaks)),
            CreateMetric(
                ClientInvariantResourceRuntime.Get(1373602365),
                ClientTextResourceRuntime.GetSourceText(348857759),
                ClientInvariantResourceRuntime.Get(1570828565),
                PercentWhere(cpuCorePeaks, value => value < 90)),
            CreateMetric(
                ClientInvariantResourceRuntime.Get(1436411237),
                ClientTextResourceRuntime.GetSourceText(170365405),
                ClientInvariantResourceRuntime.Get(1525409649),
                Average(
                    samples.Select(sample => sample.Sample.CpuTemperatureCelsius)
                        .Where(value => value > 0))),
            CreateMetric(
                ClientInvariantResourceRuntime.Get(1345573248),
                ClientTextResourceRuntime.GetSourceText(456782915),
                ClientInvariantResourceRuntime.Get(1570828565),
                Average(
                    samples.Select(sample => sample.Sample.GpuUsagePercent)
                        .Where(value => value > 0))),
            CreateMetric(
                ClientInvariantResourceRuntime.Get(1481575766),
                ClientTextResourceRuntime.GetSourceText(463187643),
                ClientInvariantResourceRuntime.Get(1570828565),
                Max(
                    samples.Select(sample => sample.Sample.GpuUsagePercent)
                        .Where(value => value > 0))),
            CreateMetric(
                ClientInvariantResourceRuntime.Get(1689398058),
                ClientTextResourceRuntime.GetSourceText(485338142),
                ClientInvariantResourceRuntime.Get(1429789112),
                Average(
                    samples.Select(sample => sample.Sample.GpuFreqKhz)
                        .Where(value => value > 0)
                        .Select(value => value / 1000.0))),
            CreateMetric(
                ClientInvariantResourceRuntime.Get(1405613452),
                ClientTextResourceRuntime.GetSourceText(319504342),
                ClientInvariantResourceRuntime.Get(1429789112),
                Max(
                    samples.Select(sample => sample.Sample.GpuFreqKhz)
                        .Where(value => value > 0)
                        .Select(value => value / 1000.0))),
            CreateMetric(
                ClientInvariantResourceRuntime.Get(1564112348),
                matchesGpuBackend
                    ? ClientTextResourceRuntime.GetSourceText(278021875)
                    : ClientTextResourceRuntime.GetSourceText(224896953),
                ClientInvariantResourceRuntime.Get(1422053041),
                Average(
                    samples.Select(sample => sample.Sample.MemoryPssKb)
                        .Where(value => value > 0)
                        .Select(KilobytesToMegabytes))),
            CreateMetric(
                ClientInvariantResourceRuntime.Get(1623145970),
                matchesGpuBackend
                    ? ClientTextResourceRuntime.GetSourceText(495124496)
                    : ClientTextResourceRuntime.GetSourceText(133203489),
                ClientInvariantResourceRuntime.Get(1422053041),
                Max(
                    samples.Select(sample => sample.Sample.MemoryPssKb)
                        .Where(value => value > 0)
                        .Select(KilobytesToMegabytes))),
            CreateMetric(
                ClientInvariantResourceRuntime.Get(1452934639),
                ClientTextResourceRuntime.GetSourceText(197130598),
                ClientInvariantResourceRuntime.Get(1422053041),
                Average(
                    samples.Select(sample => sample.Sample.MemoryUssKb)
                        .Where(value => value > 0)
                        .Select(KilobytesToMegabytes))),
            CreateMetric(
                ClientInvariantResourceRuntime.Get(1300243385),
                ClientTextResourceRuntime.GetSourceText(143432756),
                ClientInvariantResourceRuntime.Get(1422053041),
                Max(
                    samples.Select(sample => sample.Sample.MemoryUssKb)
                        .Where(value => value > 0)
                        .Select(KilobytesToMegabytes))),
            CreateMetric(
                ClientInvariantResourceRuntime.Get(1482937779),
                ClientTextResourceRuntime.GetSourceText(217621363),
                ClientInvariantResourceRuntime.Get(1422053041),
                Average(
                    samples.Select(sample => sample.Sample.MemorySwapKb)
                        .Where(value => value > 0)
                        .Select(KilobytesToMegabytes))),
            CreateMetric(
                ClientInvariantResourceRuntime.Get(1318286031),
                ClientTextResourceRuntime.GetSourceText(146488205),
                ClientInvariantResourceRuntime.Get(1422053041),
                Max(
                    samples.Select(sample => sample.Sample.MemoryVirtualKb)
                        .Where(value => value > 0)
                        .Select(KilobytesToMegabytes))),
            CreateMetric(
                ClientInvariantResourceRuntime.Get(1568102522),
                ClientTextResourceRuntime.GetSourceText(340571258),
                ClientInvariantResourceRuntime.Get(1657642057),
                Average(samples.Select(sample => sample.Sample.NetworkSendKbPerSecond)
                    .Where(value => value > 0)) * 600.0),
            CreateMetric(
                ClientInvariantResourceRuntime.Get(1370194516),
                ClientTextResourceRuntime.GetSourceText(114071956),
                ClientInvariantResourceRuntime.Get(1657642057),
                Average(samples.Select(sample => sample.Sample.NetworkReceiveKbPerSecond)
                    .Where(value => value > 0)) * 600.0),
            CreateMetric(
                ClientInvariantResourceRuntime.Get(1592423290),
                ClientTextResourceRuntime.GetSourceText(259549347),
                ClientInvariantResourceRuntime.Get(1369530778),
                WeightedTotal(samples, sample => sample.NetworkSendKbPerSecond)),
            CreateMetric(
                ClientInvariantResourceRuntime.Get(1533840936),
                ClientTextResourceRuntime.GetSourceText(486208280),
                ClientInvariantResourceRuntime.Get(1369530778),
                WeightedTotal(samples, sample => sample.NetworkReceiveKbPerSecond)),
            CreateMetric(
                ClientInvariantResourceRuntime.Get(1676815666),
                ClientTextResourceRuntime.GetSourceText(351655963),
                ClientInvariantResourceRuntime.Get(1541451857),
                null),
            CreateMetric(
                ClientInvariantResourceRuntime.Get(1491457424),
                ClientTextResourceRuntime.GetSourceText(135383268),
                ClientInvariantResourceRuntime.Get(1396155000),
                null),
            CreateMetric(
                ClientInvariantResourceRuntime.Get(1656600513),
                ClientTextResourceRuntime.GetSourceText(480435653),
                ClientInvariantResourceRuntime.Get(1661916369),
                null),
            CreateMetric(
                ClientInvariantResourceRuntime.Get(1441276333),
                ClientTextResourceRuntime.GetSourceText(206529198),
                ClientInvariantResourceRuntime.Get(1482361590),
                null)
        };

        // The fallback runs after every metric is built so it can see which ones ended up null.
        return new MetricSet(ApplyGpuCounterFallback(metrics, samples));
    }

    /// <summary>
    /// Fills null metrics from the per-sample counter dictionaries; metrics that already have a
    /// value are passed through unchanged.
    /// </summary>
    private static IReadOnlyList<Metric> ApplyGpuCounterFallback(
        IReadOnlyList<Metric> metrics,
        IReadOnlyList<SessionSamplePoint> samples)
    {
        var values = BuildGpuCounterValues(samples);
        var cpuCorePeaks = BuildCpuCorePeaks(samples);
        // With no usable counter values and no category-matched core peaks nothing could be
        // resolved, so the original list is returned as the same instance.
        if (values.Count == 0 && cpuCorePeaks.Count == 0)
        {
            return metrics;
        }

        // Each null metric is replaced through a record copy. A resolved NaN or infinity is turned
        // back into null, and keys the resolver does not know stay null.
        return metrics
            .Select(metric => metric.Value is not null
                ? metric
                : metric with { Value = FiniteOrNull(ResolveGpuMetricValue(metric.Key, values, cpuCorePeaks, samples)) })
            .ToArray();
    }

    /// <summary>
    /// Maps a metric key to a reduction over named counter series. When one call lists several
    /// names, their values are pooled as if they were one series, and an unknown key yields null.
    /// </summary>
    private static double? ResolveGpuMetricValue(
        string key,
        IReadOnlyDictionary<string, IReadOnlyList<double>> values,
        IReadOnlyList<double> cpuCorePeaks,
        IReadOnlyList<SessionSamplePoint> samples)
    {
        // Cases are tested in order by string equality against string-table keys. The Average *
        // 600 and weighted-total cases follow the same shapes used in Build, but read counter
        // series instead of fixed sample fields.
        return key switch
        {
            _ when key == StringTable.ResourceString473() => Average(Values(
                values,
                ClientInvariantResourceRuntime.Get(1691983762))),
            _ when key == StringTable.ResourceString474() => Max(Values(
                values,
                ClientInvariantResourceRuntime.Get(1691008876),
                ClientInvariantResourceRuntime.Get(1389974300),
                ClientInvariantResourceRuntime.Get(1473109179))),
            _ when key == StringTable.ResourceString475() => PercentWhere(
                Values(values, ClientInvariantResourceRuntime.Get(1691983762)),
                value => value >= 25),
            _ when key == StringTable.ResourceString476() => PercentWhere(
                Values(values, ClientInvariantResourceRuntime.Get(1691983762)),
                value => value >= 18),
            _ when key == StringTable.ResourceString477() => PercentWhere(
                Values(values, ClientInvariantResourceRuntime.Get(1691983762)),
                value => value <= 10),
            _ when key == StringTable.ResourceString478() => Max(Values(
                values,
                ClientInvariantResourceRuntime.Get(1658748882))),
            _ when key == StringTable.ResourceString479() => WeightedCounterTotal(
                samples,
                ClientInvariantResourceRuntime.Get(1683645692),
                ClientInvariantResourceRuntime.Get(1356065960)),
            _ when key == StringTable.ResourceString480() => Average(Values(
                values,
                ClientInvariantResourceRuntime.Get(1687763861),
                ClientInvariantResourceRuntime.Get(1682286847),
                ClientInvariantResourceRuntime.Get(1581997448))),
            _ when key == StringTable.ResourceString481() => Average(Values(
                values,
                ClientInvariantResourceRuntime.Get(1635519978),
                ClientInvariantResourceRuntime.Get(1517011758),
                ClientInvariantResourceRuntime.Get(1468440259))),
            _ when key == StringTable.ResourceString482() => Max(cpuCorePeaks),
            _ when key == StringTable.ResourceString483() => PercentWhere(cpuCorePeaks, value => value < 90),
            _ when key == StringTable.ResourceString484() => Average(Values(
                values,
                ClientInvariantResourceRuntime.Get(1413807649))),
            _ when key == StringTable.ResourceString485() => Average(Values(
                values,
                ClientInvariantResourceRuntime.Get(1396788917),
                ClientInvariantResourceRuntime.Get(1432944969),
                ClientInvariantResourceRuntime.Get(1512893601))),
            _ when key == StringTable.ResourceString486() => Max(Values(
                values,
                ClientInvariantResourceRuntime.Get(1396788917),
                ClientInvariantResourceRuntime.Get(1432944969),
                ClientInvariantResourceRuntime.Get(1512893601))),
            _ when key == StringTable.ResourceString487() => Average(Values(
                values,
                ClientInvariantResourceRuntime.Get(1658748882))),
            _ when key == StringTable.ResourceString488() => Average(Values(
                values,
                ClientInvariantResourceRuntime.Get(1320039838),
                ClientInvariantResourceRuntime.Get(1493645765),
                ClientInvariantResourceRuntime.Get(1399808326))),
            _ when key == StringTable.ResourceString489() => Average(Values(
                values,
                ClientInvariantResourceRuntime.Get(1458165950),
                ClientInvariantResourceRuntime.Get(1537972267),
                ClientInvariantResourceRuntime.Get(1333982630))),
            _ when key == StringTable.ResourceString490() => Max(Values(
                values,
                ClientInvariantResourceRuntime.Get(1320039838),
                ClientInvariantResourceRuntime.Get(1493645765),
                ClientInvariantResourceRuntime.Get(1399808326))),
            _ when key == StringTable.ResourceString491() => Max(Values(
                values,
                ClientInvariantResourceRuntime.Get(1458165950),
                ClientInvariantResourceRuntime.Get(1537972267),
                ClientInvariantResourceRuntime.Get(1333982630))),
            _ when key == StringTable.ResourceString492() => Average(Values(
                values,
                ClientInvariantResourceRuntime.Get(1587395753),
                ClientInvariantResourceRuntime.Get(1449106750),
                ClientInvariantResourceRuntime.Get(1679984553))),
            _ when key == StringTable.ResourceString493() => Average(Values(
                values,
                ClientInvariantResourceRuntime.Get(1655615181),
                ClientInvariantResourceRuntime.Get(1513325511))) * 600.0,
            _ when key == StringTable.ResourceString494() => Average(Values(
                values,
                ClientInvariantResourceRuntime.Get(1683645692),
                ClientInvariantResourceRuntime.Get(1356065960))) * 600.0,
            _ when key == StringTable.ResourceString495() => WeightedCounterTotal(
                samples,
                ClientInvariantResourceRuntime.Get(1655615181),
                ClientInvariantResourceRuntime.Get(1513325511)),
            _ => null
        };
    }

    /// <summary>
    /// For each sample, takes the largest positive finite counter whose parsed category matches one
    /// resource name, ignoring case. Samples without such a counter add no entry, so the list can
    /// be shorter than the sample list.
    /// </summary>
    private static IReadOnlyList<double> BuildCpuCorePeaks(IReadOnlyList<SessionSamplePoint> samples)
    {
        List<double> peaks = [];
        foreach (SessionSamplePoint sample in samples)
        {
            // A sample with no counter dictionary is treated as an empty one rather than needing a
            // separate branch.
            double[] counterValues = (sample.Sample.GpuCounters ?? new Dictionary<string, double>(StringComparer.Ordinal))
                .Where(entry =>
                {
                    (string Category, string Canonical)? path = TryParse(entry.Key);
                    return path is not null &&
                        string.Equals(path.Value.Category, ClientInvariantResourceRuntime.Get(1333873494), StringComparison.OrdinalIgnoreCase) &&
                        IsFinite(entry.Value) &&
                        entry.Value > 0;
                })
                .Select(entry => entry.Value)
                .ToArray();
            // Max is only taken on a non-empty array, since Enumerable.Max throws on an empty
            // sequence.
            if (counterValues.Length != 0)
            {
                peaks.Add(counterValues.Max());
            }
        }

        return peaks;
    }

    private static IReadOnlyDictionary<string, IReadOnlyList<double>> BuildGpuCounterValues(
        IReadOnlyList<SessionSamplePoint> samples)
    {
        // Series are keyed by the canonical (third) path segment alone, ignoring case, so the same
        // name under different categories or prefixes is merged into one list.
        Dictionary<string, List<double>> values = new(StringComparer.OrdinalIgnoreCase);
        foreach (SessionSamplePoint sample in samples)
        {
            foreach (KeyValuePair<string, double> entry in sample.Sample.GpuCounters ?? new Dictionary<string, double>(StringComparer.Ordinal))
            {
                (string Category, string Canonical)? path = TryParse(entry.Key);
                // Unparseable paths and zero, negative or non-finite values are skipped, so every
                // stored value is positive and finite.
                if (path is null ||
                    !IsFinite(entry.Value) ||
                    entry.Value <= 0)
                {
                    continue;
                }

                // The first value for a name creates its list; later values append in sample
                // order.
                if (!values.TryGetValue(path.Value.Canonical, out List<double>? valueList))
                {
                    valueList = [];
                    values[path.Value.Canonical] = valueList;
                }

                valueList.Add(entry.Value);
            }
        }

        // Copies into a read-only view with the same case-insensitive comparer, so lookups by name
        // stay case-insensitive.
        return values.ToDictionary(
            entry => entry.Key,
            entry => (IReadOnlyList<double>)entry.Value,
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Accepts only a key with exactly three non-blank segments and returns the second and third,
    /// discarding the first. For a, b and c joined by the separator the result is (b, c); four
    /// segments or a blank one gives null.
    /// </summary>
    private static (string Category, string Canonical)? TryParse(string path)
    {
        string[] segments = path.Split(ClientInvariantResourceRuntime.Get(1678063559), StringSplitOptions.None);
        if (segments.Length != 3 ||
            !segments.All(segment => !string.IsNullOrWhiteSpace(segment)))
        {
            return null;
        }

        return (segments[1], segments[2]);
    }

    /// <summary>
    /// Gathers every stored series whose name equals any requested name, ignoring case, and
    /// concatenates them. No match gives an empty list, which Average, Max and PercentWhere turn
    /// into null.
    /// </summary>
    private static IReadOnlyList<double> Values(
        IReadOnlyDictionary<string, IReadOnlyList<double>> values,
        params string[] names)
    {
        return values
            .Where(entry => names.Any(name => string.Equals(entry.Key, name, StringComparison.OrdinalIgnoreCase)))
            .SelectMany(entry => entry.Value)
            .ToArray();
    }

    /// <summary>
    /// Time-weighted sum of one counter per sample, the counter counterpart of WeightedTotal;
    /// returns null when no sample contributes.
    /// </summary>
    private static double? WeightedCounterTotal(
        IReadOnlyList<SessionSamplePoint> samples,
        params string[] names)
    {
        if (samples.Count == 0)
        {
            return null;
        }

        var weightedValue = 0.0;
        var hasValue = false;
        for (var index = 0; index < samples.Count; index += 1)
        {
            // Uses the first matching entry in the dictionary's enumeration. If that entry is zero
            // or negative, the sample is skipped even when another listed name holds a positive
            // value.
            var counterValue = FindCounterValue(samples[index], names);
            if (counterValue is not { } value || value <= 0 || !IsFinite(value))
            {
                continue;
            }

            // A zero gap, as with two samples at the same time, drops the sample from the sum.
            var weight = SampleWeightSeconds(samples, index);
            if (weight <= 0)
            {
                continue;
            }

            weightedValue += value * weight;
            hasValue = true;
        }

        return hasValue ? weightedValue : null;
    }

    /// <summary>
    /// Returns the raw value of the first counter whose canonical segment matches a name, with no
    /// sign or finiteness check; the caller filters.
    /// </summary>
    private static double? FindCounterValue(SessionSamplePoint sample, params string[] names)
    {
        foreach (KeyValuePair<string, double> entry in sample.Sample.GpuCounters ?? new Dictionary<string, double>(StringComparer.Ordinal))
        {
            (string Category, string Canonical)? path = TryParse(entry.Key);
            if (path is not null &&
                names.Any(name => string.Equals(path.Value.Canonical, name, StringComparison.OrdinalIgnoreCase)))
            {
                return entry.Value;
            }
        }

        return null;
    }

    /// <summary>
    /// Case-insensitive prefix test of the backend text against one resource string.
    /// </summary>
    private static bool MatchesGpuBackend(SessionSamplePoint sample)
    {
        return sample.Sample.GpuBackend.StartsWith(
            ClientInvariantResourceRuntime.Get(1469059260),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Non-finite inputs are dropped before averaging, and an empty result gives null instead of
    /// the exception Enumerable.Average would throw.
    /// </summary>
    private static double? Average(IEnumerable<double> values)
    {
        double[] finiteValues = values.Where(IsFinite).ToArray();
        return finiteValues.Length == 0 ? null : finiteValues.Average();
    }

    /// <summary>
    /// Same filtering as Average; null on empty avoids Enumerable.Max throwing on an empty
    /// sequence.
    /// </summary>
    private static double? Max(IEnumerable<double> values)
    {
        double[] finiteValues = values.Where(IsFinite).ToArray();
        return finiteValues.Length == 0 ? null : finiteValues.Max();
    }

    /// <summary>
    /// Share, in percent, of finite values meeting the predicate; for example core peaks 95, 80, 70
    /// and 60 with value &lt; 90 give 3 * 100 / 4 = 75. Null when no finite value remains.
    /// </summary>
    private static double? PercentWhere(IReadOnlyList<double> values, Func<double, bool> predicate)
    {
        double[] finiteValues = values.Where(IsFinite).ToArray();
        return finiteValues.Length == 0 ? null : finiteValues.Count(predicate) * 100.0 / finiteValues.Length;
    }

    /// <summary>
    /// Integrates a per-second rate over time: each positive finite value is multiplied by its
    /// sample's weight in seconds. For rates 10, 20 and 30 at 0, 2 and 5 seconds the weights are 2,
    /// 3 and 3, and the total is 20 + 60 + 90 = 170.
    /// </summary>
    private static double? WeightedTotal(
        IReadOnlyList<SessionSamplePoint> samples,
        Func<SampleNotification, double> selector)
    {
        if (samples.Count == 0)
        {
            return null;
        }

        var weightedValue = 0.0;
        var hasValue = false;
        for (var index = 0; index < samples.Count; index += 1)
        {
            var value = selector(samples[index].Sample);
            if (value <= 0 || !IsFinite(value))
            {
                continue;
            }

            var weight = SampleWeightSeconds(samples, index);
            if (weight <= 0)
            {
                continue;
            }

            weightedValue += value * weight;
            hasValue = true;
        }

        // Null rather than zero when nothing contributed, which keeps missing data distinct from a
        // real total of zero.
        return hasValue ? weightedValue : null;
    }

    /// <summary>
    /// A sample stands for the time until the next sample, and the last sample reuses the gap
    /// before it. A lone sample counts as one second, and negative gaps are clamped to zero.
    /// </summary>
    private static double SampleWeightSeconds(IReadOnlyList<SessionSamplePoint> samples, int index)
    {
        if (index + 1 < samples.Count)
        {
            return Math.Max(0, samples[index + 1].RelativeSeconds - samples[index].RelativeSeconds);
        }

        if (index > 0)
        {
            return Math.Max(0, samples[index].RelativeSeconds - samples[index - 1].RelativeSeconds);
        }

        return 1.0;
    }

    /// <summary>
    /// Takes the larger of the last sample's offset and the first-to-last span, so a timeline
    /// starting after zero still counts from zero: samples at 5 and 35 give max(35, 30) = 35. A
    /// single sample gives at least 1.0; no samples give 0.
    /// </summary>
    private static double DurationSeconds(IReadOnlyList<SessionSamplePoint> samples)
    {
        if (samples.Count == 0)
        {
            return 0;
        }

        return Math.Max(
            samples[^1].RelativeSeconds,
            samples.Count == 1 ? 1.0 : samples[^1].RelativeSeconds - samples[0].RelativeSeconds);
    }

    /// <summary>
    /// Scans every frame time in order, keeping a window of the last three valid frames; a frame is
    /// a spike when it exceeds twice that window's average.
    /// </summary>
    private static JankStats AnalyzeFrameStability(
        IReadOnlyList<SessionSamplePoint> samples,
        double samplingSeconds)
    {
        // The queue is created once, outside the sample loop, so the window carries over from one
        // sample's frames to the next.
        var recentFrameMs = new Queue<double>(RollingFrameWindow);
        var jankCount = 0;
        var bigJankCount = 0;
        var totalJankFrameMs = 0.0;

        foreach (var sample in samples)
        {
            // Frame times arrive in tenths of a millisecond; a value of 1000 becomes 100.0 ms.
            var frameTimesMsX10 = sample.Sample.FrameTimesMsX10;
            if (frameTimesMsX10 is null || frameTimesMsX10.Count == 0)
            {
                continue;
            }

            foreach (var frameTimeMsX10 in frameTimesMsX10)
            {
                var frameTimeMs = frameTimeMsX10 / 10.0;
                if (frameTimeMs <= 0 || !IsFinite(frameTimeMs))
                {
                    continue;
                }

                // For example, a window of 30, 35 and 40 ms averages 35, so a 100 ms frame is a
                // spike (over 70) and jank (over the 83.33 floor) but not big jank.
                if (recentFrameMs.Count == RollingFrameWindow)
                {
                    var recentAverageMs = recentFrameMs.Average();
                    if (recentAverageMs > 0 && frameTimeMs > recentAverageMs * 2.0)
                    {
                        if (frameTimeMs > JankFrameThresholdMs)
                        {
                            jankCount++;
                            totalJankFrameMs += frameTimeMs;
                        }

                        // Big jank is checked separately but only inside the spike test, so it
                        // needs both the doubled average and the higher floor.
                        if (frameTimeMs > BigJankFrameThresholdMs)
                        {
                            bigJankCount++;
                        }
                    }
                }

                // Every valid frame, including a spike, joins the window, so a spike raises the
                // average used to judge the next three frames.
                recentFrameMs.Enqueue(frameTimeMs);
                if (recentFrameMs.Count > RollingFrameWindow)
                {
                    recentFrameMs.Dequeue();
                }
            }
        }

        // The jank rate is jank frame time as a share of the sampling duration: 100 ms of jank
        // over 10 seconds gives 100 / 10000 * 100 = 1 percent. A zero duration gives 0.
        var totalFrameTimeMs = Math.Max(0, samplingSeconds) * 1000.0;
        var jankRatePercent = totalFrameTimeMs <= 0
            ? 0
            : totalJankFrameMs / totalFrameTimeMs * 100.0;

        return new JankStats(jankCount, bigJankCount, jankRatePercent);
    }

    /// <summary>
    /// Integer kilobytes to fractional megabytes: 2048 becomes 2.0.
    /// </summary>
    private static double KilobytesToMegabytes(int kilobytes) => kilobytes / 1024.0;

    /// <summary>
    /// Keeps a value only when it is present and finite; NaN or infinity becomes null.
    /// </summary>
    private static double? FiniteOrNull(double? value)
    {
        return value is { } finiteValue && IsFinite(finiteValue) ? value : null;
    }

    private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

    /// <summary>
    /// Every metric built in Build is normalized here, so no NaN or infinity reaches the MetricSet
    /// from the first pass.
    /// </summary>
    private static Metric CreateMetric(
        string key,
        string label,
        string unit,
        double? value)
    {
        return new Metric(key, label, unit, FiniteOrNull(value));
    }

    /// <summary>
    /// Totals from AnalyzeFrameStability; that method always sets the rate, even though the type
    /// allows null.
    /// </summary>
    private sealed record JankStats(
        int TotalJankCount,
        int TotalBigJankCount,
        double? JankRatePercent);
}
