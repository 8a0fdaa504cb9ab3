/*
 * Turns recorded session samples into chart sections and per-second chart series. Raw samples are
 * grouped into whole-second buckets, and each bucket is averaged, counted or summed. The
 * frame-based builders place each frame by its own present timestamp, using the session-wide
 * offset from ComputeTimelineOrigin to line frames up with the sample timeline, and use the
 * sample's own second when that is not possible. When a sample has no usable frame data, builders
 * fall back to reported values. The Try readers adapt SampleMetricReader getters to one out-double
 * shape, converting kilobyte readings to mebibytes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Media;
using App.Resources;
using JsonContexts;
using ZalvaRel.Application.Sessions;
using ZalvaRel.Contracts.Resources;
using ZalvaRel.Contracts.Devices;
using ZalvaRel.Contracts.Messages;

namespace ZalvaRel.Desktop;

public sealed partial class MetricChartViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Concatenates the primary sections, the three generated section sets and, on Android only,
    /// the alternate set. It then drops sections with no charts and merges sections that share a
    /// title (ordinal, case-sensitive) into one. GroupBy keeps the order in which each title first
    /// appears and the source order inside each group, so charts from primarySections come first
    /// within a merged section.
    /// </summary>
    private static IReadOnlyList<MetricChartSectionViewModel> MergeChartSections(
        IReadOnlyList<SessionSamplePoint> samples,
        double timelineSeconds,
        IReadOnlyList<MetricChartSectionViewModel> primarySections,
        DevicePlatform platform,
        IReadOnlyList<SemanticMetricGroup> additionalSemanticGroups)
    {
        var mutableGroups = primarySections
            .Concat(EnumerateChartSections(samples, timelineSeconds))
            .Concat(EnumerateCpuChartSections(samples, timelineSeconds))
            .Concat(EnumerateChartSectionsWithGroups(samples, timelineSeconds, additionalSemanticGroups));

        // Non-Android platforms add an empty collection, so the alternate sections never appear
        // for them.
        var platformGroups = platform == DevicePlatform.Android
            ? EnumerateChartSectionsAlternate(samples, timelineSeconds)
            : [];

        var sections = mutableGroups
            .Concat(platformGroups)
            .Where(section => section.Charts.Count > 0)
            .GroupBy(section => section.Title, StringComparer.Ordinal)
            .Select(group => new MetricChartSectionViewModel(
                group.Key,
                group.SelectMany(section => section.Charts).ToArray()))
            .ToArray();

        return sections;
    }

    /// <summary>
    /// Finds the offset, in Unix milliseconds, that maps session second 0 onto the device's
    /// frame-present clock. For each sample it takes the largest positive present timestamp and
    /// subtracts the sample's relative time. Example: a max present of 90,000 at 5.2 s gives 90,000
    /// − 5,200 = 84,800. The largest offset across samples wins. Returns null when no sample has a
    /// positive timestamp, which makes every frame fall back to its sample's second.
    /// </summary>
    private static long? ComputeTimelineOrigin(IReadOnlyList<SessionSamplePoint> samples)
    {
        long? latestOffset = null;
        foreach (var sample in samples)
        {
            var presents = sample.Sample.FramePresentUnixMs;
            if (presents is null)
                continue;

            // Starting at 0 means zero or negative timestamps never count; a list holding only
            // such values is skipped below.
            var maxPresent = 0L;
            foreach (var value in presents)
            {
                if (value > maxPresent)
                    maxPresent = value;
            }

            if (maxPresent <= 0)
                continue;

            // Relative seconds are rounded to whole milliseconds before subtracting.
            var offset = maxPresent - (long)Math.Round(sample.RelativeSeconds * 1000d);
            if (!latestOffset.HasValue || offset > latestOffset.Value)
                latestOffset = offset;
        }

        return latestOffset;
    }

    /// <summary>
    /// Maps one frame to a whole session second. It falls back to the sample's bucket when there is
    /// no origin, no timestamp list, no timestamp at this index (the list can be shorter than the
    /// frame-time list) or a non-positive timestamp. Example: present 87,350 with origin 84,800
    /// gives 2.55 s, which lands in second 2. Results before the origin clamp to 0.
    /// </summary>
    private static int FrameSecondIndex(
        SessionSamplePoint sample,
        IReadOnlyList<long> framePresentUnixMs,
        int frameIndex,
        long? presentationOffsetMs,
        int fallbackSecond)
    {
        if (!presentationOffsetMs.HasValue || framePresentUnixMs is null || frameIndex >= framePresentUnixMs.Count)
            return fallbackSecond;

        var presentMs = framePresentUnixMs[frameIndex];
        if (presentMs <= 0)
            return fallbackSecond;

        var secondValue = (presentMs - presentationOffsetMs.Value) / 1000d;
        return Math.Max(0, (int)Math.Floor(secondValue));
    }

    /// <summary>
    /// Floors each point's time to a whole second and clamps negative times into second 0. It keeps
    /// a running sum and count per second, then emits one mean per second in ascending order.
    /// Example: (1.2 s, 10) and (1.9 s, 20) become (1, 15). An empty input yields an empty array.
    /// </summary>
    private static MetricPoint[] AverageBySecond(IEnumerable<MetricPoint> points)
    {
        var buckets = new SortedDictionary<int, double>();
        var countBySecond = new SortedDictionary<int, int>();

        foreach (var point in points)
        {
            var second = Math.Max(0, (int)Math.Floor(point.TimeSeconds));
            buckets.TryGetValue(second, out var sumValue);
            buckets[second] = sumValue + point.Value;
            countBySecond.TryGetValue(second, out var existingCount);
            countBySecond[second] = existingCount + 1;
        }

        return buckets.Select(pair => new MetricPoint(pair.Key, pair.Value / countBySecond[pair.Key])).ToArray();
    }

    /// <summary>
    /// Every sample contributes a point, zero values included.
    /// </summary>
    private static MetricSeriesViewModel CreateMemorySeries(string name, Color color, IReadOnlyList<SessionSamplePoint> samples, Func<SessionSamplePoint, double> selector, string unit = "")
        => new(name, color, AverageBySecond(samples.Select(sample => new MetricPoint(sample.RelativeSeconds, selector(sample)))), unit);

    /// <summary>
    /// Values whose magnitude is not above double.Epsilon are dropped before averaging. A second
    /// that holds only zero readings therefore disappears from the series instead of plotting 0.
    /// </summary>
    private static MetricSeriesViewModel CreateNonZeroMetricSeries(string name, Color color, IReadOnlyList<SessionSamplePoint> samples, Func<SessionSamplePoint, double> selector, string unit = "")
        => new(
            name,
            color,
            AverageBySecond(
                samples
                    .Select(sample => new MetricPoint(sample.RelativeSeconds, selector(sample)))
                    .Where(point => Math.Abs(point.Value) > double.Epsilon)),
            unit);

    /// <summary>
    /// Counts frame spikes per second. A frame is a spike when it runs longer than twice the mean
    /// of the three valid frames before it. It is major above 1000/12 ≈ 83.33 ms and severe above
    /// 125 ms, and a major spike adds its duration as a percentage of one second to impact.
    /// Example: after 16, 16 and 17 ms the baseline is 16.33. A 90 ms frame is then major and adds
    /// 9 to impact but is not severe. A 130 ms frame is both and adds 13.
    /// </summary>
    private static (MetricSeriesViewModel Major, MetricSeriesViewModel Severe, MetricSeriesViewModel Impact) CreateFrameStatSeries(
        IReadOnlyList<SessionSamplePoint> samples)
    {
        var recentFrames = new Queue<double>(3);
        var majorByBucket = new SortedDictionary<int, int>();
        var severeByBucket = new SortedDictionary<int, int>();
        var impactByBucket = new SortedDictionary<int, double>();
        var presentedFrameCount = 0;
        var measuredFrameCount = 0;
        var estimatedSampleCount = 0;
        var presentedSamplesByBucket = new SortedDictionary<int, int>();
        var estimatedSamplesByBucket = new SortedDictionary<int, int>();
        var presentationOffsetMs = ComputeTimelineOrigin(samples);

        // Samples are sorted by time because the three-frame window carries across sample
        // boundaries and must see frames in order.
        foreach (var sample in samples.OrderBy(sample => sample.RelativeSeconds))
        {
            presentedFrameCount++;
            var frameTimes = sample.Sample.FrameTimesMsX10;
            // Samples without frame times feed neither the window nor any plotted bucket.
            if (frameTimes is null || frameTimes.Count == 0)
            {
                estimatedSampleCount++;
                var bucket = Math.Max(0, (int)Math.Floor(sample.RelativeSeconds));
                presentedSamplesByBucket.TryGetValue(bucket, out var existingPresentedSamples);
                presentedSamplesByBucket[bucket] = existingPresentedSamples + 1;
                continue;
            }

            measuredFrameCount++;
            var framePresentUnixMs = sample.Sample.FramePresentUnixMs;
            var bucketIndex = Math.Max(0, (int)Math.Floor(sample.RelativeSeconds));
            estimatedSamplesByBucket.TryGetValue(bucketIndex, out var existingMeasuredSamples);
            estimatedSamplesByBucket[bucketIndex] = existingMeasuredSamples + 1;

            for (var index = 0; index < frameTimes.Count; index++)
            {
                // Frame times are stored in tenths of a millisecond, so 167 becomes 16.7 ms.
                var frameMs = frameTimes[index] / 10d;
                if (frameMs <= 0 || double.IsNaN(frameMs) || double.IsInfinity(frameMs))
                    continue;

                var frameRelativeSecond = FrameSecondIndex(
                    sample,
                    framePresentUnixMs,
                    index,
                    presentationOffsetMs,
                    bucketIndex);

                // Each valid frame makes sure its second exists with zero, so seconds that have
                // frames but no spikes plot 0 instead of leaving a gap.
                majorByBucket.TryAdd(frameRelativeSecond, 0);
                severeByBucket.TryAdd(frameRelativeSecond, 0);
                impactByBucket.TryAdd(frameRelativeSecond, 0);

                // The baseline needs three earlier valid frames, so the first three valid frames
                // of the session can never count as spikes.
                if (recentFrames.Count == 3)
                {
                    var baseline = recentFrames.Average();
                    if (baseline > 0 && frameMs > baseline * 2)
                    {
                        if (frameMs > 1000d / 12d)
                        {
                            majorByBucket[frameRelativeSecond]++;
                            impactByBucket[frameRelativeSecond] += frameMs / 1000d * 100d;
                        }

                        if (frameMs > 1000d / 8d)
                            severeByBucket[frameRelativeSecond]++;
                    }
                }

                // The frame enters the window only after it has been tested, so it is never part
                // of its own baseline. Spike frames enter too and raise the baseline for the next
                // three frames.
                recentFrames.Enqueue(frameMs);
                if (recentFrames.Count > 3)
                    recentFrames.Dequeue();
            }
        }

        // The first two series plot spike counts per second and the third plots the summed impact
        // percentage. Names and units come from resource lookups.
        return (
            new MetricSeriesViewModel(
                ClientTextResourceRuntime.GetSourceText(368077290),
                Color.FromRgb(225, 129, 88),
                majorByBucket.Select(pair => new MetricPoint(pair.Key, pair.Value)).ToArray(),
                StringTable.ResourceString377()),
            new MetricSeriesViewModel(
                ClientTextResourceRuntime.GetSourceText(135428863),
                Color.FromRgb(209, 27, 34),
                severeByBucket.Select(pair => new MetricPoint(pair.Key, pair.Value)).ToArray(),
                StringTable.ResourceString377()),
            new MetricSeriesViewModel(
                ClientTextResourceRuntime.GetSourceText(276719336),
                Color.FromRgb(245, 188, 83),
                impactByBucket.Select(pair => new MetricPoint(pair.Key, pair.Value)).ToArray(),
                ClientInvariantResourceRuntime.Get(1570828565)));
    }

    /// <summary>
    /// Joins "key, value" entries formatted in the current culture, using a resource separator. An
    /// empty dictionary returns a resource placeholder instead of an empty join.
    /// </summary>
    private static string FormatCountSummary(IReadOnlyDictionary<int, int> counts)
    {
        if (counts.Count == 0)
            return ClientInvariantResourceRuntime.Get(1566581133);

        return string.Join(ClientInvariantResourceRuntime.Get(1541534600), counts.Select(entry => string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1392159952), entry.Key, entry.Value)));
    }

    /// <summary>
    /// A sample is kept when the reader succeeds, or when the metric's flag is off, in which case
    /// fallbackSelector supplies the value. A sample whose flag is on but whose reader fails is
    /// dropped, leaving a gap instead of a fallback value. The reader runs twice for each kept
    /// sample, once to filter and once to read.
    /// </summary>
    private static MetricSeriesViewModel CreateSeriesWithFallback(
        string name,
        Color color,
        IReadOnlyList<SessionSamplePoint> samples,
        SampleValueReader tryReadValue,
        Func<SessionSamplePoint, double> fallbackSelector,
        string unit = "")
        => new(
            name,
            color,
            AverageBySecond(
                samples
                    .Where(sample => tryReadValue(sample.Sample, out _) || !IsFlagEnabled(sample.Sample, name))
                    .Select(sample => !tryReadValue(sample.Sample, out var actualValue)
                        ? new MetricPoint(sample.RelativeSeconds, fallbackSelector(sample))
                        : new MetricPoint(sample.RelativeSeconds, actualValue))),
            unit);

    /// <summary>
    /// Averages per-frame durations by the second in which each frame was presented. Example: 16.6
    /// ms and 33.4 ms frames in second 3 give 25 ms. A sample with no valid frames, including one
    /// whose list holds only invalid entries, contributes its reported frame time at its own second
    /// instead.
    /// </summary>
    private static MetricSeriesViewModel CreateFrameTimeSeries(string name, Color color, IReadOnlyList<SessionSamplePoint> samples, string unit)
    {
        var frameMsByBucket = new SortedDictionary<int, double>();
        var countBySecond = new SortedDictionary<int, int>();
        var presentationOffsetMs = ComputeTimelineOrigin(samples);

        foreach (var sample in samples)
        {
            var second = Math.Max(0, (int)Math.Floor(sample.RelativeSeconds));
            var frameTimes = sample.Sample.FrameTimesMsX10;
            var framePresentUnixMs = sample.Sample.FramePresentUnixMs;
            var hasMeasuredFrames = false;

            if (frameTimes is not null && frameTimes.Count > 0)
            {
                for (var index = 0; index < frameTimes.Count; index++)
                {
                    var frameMs = frameTimes[index] / 10d;
                    if (frameMs <= 0 || double.IsNaN(frameMs) || double.IsInfinity(frameMs))
                        continue;

                    var frameRelativeSecond = FrameSecondIndex(
                        sample,
                        framePresentUnixMs,
                        index,
                        presentationOffsetMs,
                        second);
                    frameMsByBucket.TryGetValue(frameRelativeSecond, out var currentFrameMs);
                    frameMsByBucket[frameRelativeSecond] = currentFrameMs + frameMs;
                    countBySecond.TryGetValue(frameRelativeSecond, out var currentCount);
                    countBySecond[frameRelativeSecond] = currentCount + 1;
                    hasMeasuredFrames = true;
                }
            }

            if (!hasMeasuredFrames && SampleMetricReader.TryGetFrameTimeMs(sample.Sample, out var reportedFrameMs))
            {
                frameMsByBucket.TryGetValue(second, out var currentFrameMs);
                frameMsByBucket[second] = currentFrameMs + reportedFrameMs;
                countBySecond.TryGetValue(second, out var currentCount);
                countBySecond[second] = currentCount + 1;
            }
        }

        // Both dictionaries are always updated together, so every bucket key has a non-zero count.
        var bucketPoints = frameMsByBucket.Select(pair => new MetricPoint(pair.Key, pair.Value / countBySecond[pair.Key])).ToArray();
        return new MetricSeriesViewModel(name, color, bucketPoints, unit);
    }

    /// <summary>
    /// Derives frames per second for each second as 1000 divided by the mean frame duration
    /// presented in that second. Example: frames of 20, 20 and 25 ms average 21.67 ms, giving about
    /// 46.15. For samples with no valid frames it averages the reported fps per second, or the
    /// sample's Fps property when the reader fails and the metric flag is off.
    /// </summary>
    private static MetricSeriesViewModel CreateFpsSeries(string name, Color color, IReadOnlyList<SessionSamplePoint> samples, string unit)
    {
        var impactByBucket = new SortedDictionary<int, double>();
        var measuredFrameCountByBucket = new SortedDictionary<int, int>();
        var fallbackImpactByBucket = new SortedDictionary<int, (double ImpactMs, int SampleCount)>();
        var presentationOffsetMs = ComputeTimelineOrigin(samples);

        foreach (var sample in samples)
        {
            var second = Math.Max(0, (int)Math.Floor(sample.RelativeSeconds));
            var frameTimes = sample.Sample.FrameTimesMsX10;
            var framePresentUnixMs = sample.Sample.FramePresentUnixMs;
            var hasMeasuredFrames = false;

            if (frameTimes is not null && frameTimes.Count > 0)
            {
                for (var index = 0; index < frameTimes.Count; index++)
                {
                    var frameMs = frameTimes[index] / 10d;
                    if (frameMs <= 0 || double.IsNaN(frameMs) || double.IsInfinity(frameMs))
                        continue;

                    var frameRelativeSecond = FrameSecondIndex(
                        sample,
                        framePresentUnixMs,
                        index,
                        presentationOffsetMs,
                        second);
                    impactByBucket.TryGetValue(frameRelativeSecond, out var currentImpactMs);
                    impactByBucket[frameRelativeSecond] = currentImpactMs + frameMs;
                    measuredFrameCountByBucket.TryGetValue(frameRelativeSecond, out var currentMeasuredFrameCount);
                    measuredFrameCountByBucket[frameRelativeSecond] = currentMeasuredFrameCount + 1;
                    hasMeasuredFrames = true;
                }
            }

            // A sample with measured frames never adds to the fallback averages, even when those
            // frames fall in different seconds.
            if (hasMeasuredFrames)
                continue;

            if (SampleMetricReader.TryGetFps(sample.Sample, out var actualFps))
            {
                var existing = fallbackImpactByBucket.GetValueOrDefault(second);
                fallbackImpactByBucket[second] = (existing.ImpactMs + actualFps, existing.SampleCount + 1);
            }
            else if (!IsFlagEnabled(sample.Sample, name))
            {
                var existing = fallbackImpactByBucket.GetValueOrDefault(second);
                fallbackImpactByBucket[second] = (existing.ImpactMs + sample.Fps, existing.SampleCount + 1);
            }
        }

        var estimatedFrameMsByBucket = new SortedDictionary<int, double>();
        foreach (var pair in impactByBucket)
        {
            var count = measuredFrameCountByBucket[pair.Key];
            var averageImpactMs = pair.Value / count;
            // Guards the division; only positive frame durations are summed, so a bucket with a
            // count has a positive mean.
            if (averageImpactMs > 0)
                estimatedFrameMsByBucket[pair.Key] = 1000d / averageImpactMs;
        }

        foreach (var pair in fallbackImpactByBucket)
        {
            // Seconds that have measured frames take precedence, and fallback means only fill
            // seconds left empty.
            if (!estimatedFrameMsByBucket.ContainsKey(pair.Key))
                estimatedFrameMsByBucket[pair.Key] = pair.Value.ImpactMs / pair.Value.SampleCount;
        }

        var bucketPoints = estimatedFrameMsByBucket.Select(pair => new MetricPoint(pair.Key, pair.Value)).ToArray();
        return new MetricSeriesViewModel(name, color, bucketPoints, unit);
    }

    /// <summary>
    /// Builds one series per CPU core index up to the longest core list seen, or none when there
    /// are no samples. Colors cycle through seriesPalette by index modulo its length. A sample
    /// whose list is too short for an index is skipped for that core. Series that end up with no
    /// points are dropped.
    /// </summary>
    private static IReadOnlyList<MetricSeriesViewModel> CreateCpuCoreSeries(IReadOnlyList<SessionSamplePoint> sessionSamples)
    {
        var samples = sessionSamples;
        var coreCount = samples.Select(sample => sample.Sample.CpuCorePercents?.Count ?? 0).DefaultIfEmpty(0).Max();
        return Enumerable.Range(0, coreCount)
            .Select(index => new MetricSeriesViewModel(
                string.Format(CultureInfo.CurrentCulture, ClientTextResourceRuntime.GetSourceText(191889645), index),
                seriesPalette[index % seriesPalette.Length],
                AverageBySecond(samples
                    .Where(sample => sample.Sample.CpuCorePercents is not null && sample.Sample.CpuCorePercents.Count > index)
                    .Select(sample => new MetricPoint(sample.RelativeSeconds, sample.Sample.CpuCorePercents![index]))),
                ClientInvariantResourceRuntime.Get(1570828565)))
            .Where(series => series.Points.Count > 0)
            .ToArray();
    }

    /// <summary>
    /// Looks up a state key for known metric names by comparing against resource strings, and
    /// treats any non-zero state as enabled. Unknown names return false, so fallback values are
    /// always allowed for them.
    /// </summary>
    private static bool IsFlagEnabled(SampleNotification sample, string metricName)
        => metricName switch
        {
            _ when metricName == StringTable.ResourceString231() => MetricStateResolver.GetState(sample, ClientInvariantResourceRuntime.Get(1317578963)) != 0,
            _ when metricName == StringTable.ResourceString409() => MetricStateResolver.GetState(sample, ClientInvariantResourceRuntime.Get(1380049119)) != 0,
            _ when metricName == StringTable.ResourceString411() => MetricStateResolver.GetState(sample, ClientInvariantResourceRuntime.Get(1323672238)) != 0,
            _ when metricName == StringTable.ResourceString412() => MetricStateResolver.GetState(sample, ClientInvariantResourceRuntime.Get(1663307312)) != 0,
            _ when metricName == StringTable.ResourceString410() => MetricStateResolver.GetState(sample, ClientInvariantResourceRuntime.Get(1566906471)) != 0,
            _ when metricName == StringTable.ResourceString413() => MetricStateResolver.GetState(sample, ClientInvariantResourceRuntime.Get(1451300796)) != 0,
            _ when metricName == StringTable.ResourceString414() => MetricStateResolver.GetState(sample, ClientInvariantResourceRuntime.Get(1445777957)) != 0,
            _ when metricName == StringTable.ResourceString415() => MetricStateResolver.GetState(sample, ClientInvariantResourceRuntime.Get(1342441348)) != 0,
            _ when metricName == StringTable.ResourceString416() => MetricStateResolver.GetState(sample, ClientInvariantResourceRuntime.Get(1448507555)) != 0,
            _ when metricName == StringTable.ResourceString417() => MetricStateResolver.GetState(sample, ClientInvariantResourceRuntime.Get(1347367909)) != 0,
            _ when metricName == StringTable.ResourceString418() => MetricStateResolver.GetState(sample, ClientInvariantResourceRuntime.Get(1589345843)) != 0,
            _ when metricName == StringTable.ResourceString419() => MetricStateResolver.GetState(sample, ClientInvariantResourceRuntime.Get(1619968830)) != 0,
            _ => false
        };

    /// <summary>
    /// Adapts a long-valued getter to the SampleValueReader shape by widening to double. On failure
    /// it reports 0 and false, so callers must check the return value and not trust the 0.
    /// </summary>
    private static bool TryReadLongValue(SampleNotification sample, out double value)
    {
        if (SampleMetricReader.TryGetWakeups(sample, out long rawValue))
        {
            value = rawValue;
            return true;
        }

        value = 0;
        return false;
    }

    private static bool TryReadLongSecondary(SampleNotification sample, out double value)
    {
        if (SampleMetricReader.TryGetContextSwitches(sample, out long rawValue))
        {
            value = rawValue;
            return true;
        }

        value = 0;
        return false;
    }

    /// <summary>
    /// The integer status is widened to double; failure yields 0 and false, as in the other
    /// readers.
    /// </summary>
    private static bool TryReadIntValue(SampleNotification sample, out double value)
    {
        if (SampleMetricReader.TryGetThermalStatus(sample, out var rawValue))
        {
            value = rawValue;
            return true;
        }

        value = 0;
        return false;
    }

    /// <summary>
    /// Converts kilobytes to mebibytes by dividing by 1024, so 524,288 KB becomes 512. The B to F
    /// variants below follow the same conversion for the other memory getters.
    /// </summary>
    private static bool TryReadIntAsMebibytes(SampleNotification sample, out double value)
    {
        if (SampleMetricReader.TryGetMemoryNativeKb(sample, out var rawValue))
        {
            value = rawValue / 1024d;
            return true;
        }

        value = 0;
        return false;
    }

    private static bool TryReadIntAsMebibytesB(SampleNotification sample, out double value)
    {
        if (SampleMetricReader.TryGetMemoryPssKb(sample, out var rawValue))
        {
            value = rawValue / 1024d;
            return true;
        }

        value = 0;
        return false;
    }

    private static bool TryReadIntAsMebibytesC(SampleNotification sample, out double value)
    {
        if (SampleMetricReader.TryGetMemoryRssKb(sample, out var rawValue))
        {
            value = rawValue / 1024d;
            return true;
        }

        value = 0;
        return false;
    }

    private static bool TryReadIntAsMebibytesD(SampleNotification sample, out double value)
    {
        if (SampleMetricReader.TryGetMemorySwapKb(sample, out var rawValue))
        {
            value = rawValue / 1024d;
            return true;
        }

        value = 0;
        return false;
    }

    private static bool TryReadIntAsMebibytesE(SampleNotification sample, out double value)
    {
        if (SampleMetricReader.TryGetMemoryVirtualKb(sample, out var rawValue))
        {
            value = rawValue / 1024d;
            return true;
        }

        value = 0;
        return false;
    }

    private static bool TryReadIntAsMebibytesF(SampleNotification sample, out double value)
    {
        if (SampleMetricReader.TryGetMemoryUssKb(sample, out var rawValue))
        {
            value = rawValue / 1024d;
            return true;
        }

        value = 0;
        return false;
    }
}
