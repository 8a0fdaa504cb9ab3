/*
 * Computes where a screenshot falls on the export chart timeline, using recent session samples.
 * ApplyAlignment takes two medians over the last 180 samples: a DeviceHostOffsetMs-style clock
 * offset and an export start time. It shifts the screenshot timestamp by that offset. It then
 * snaps the result to the nearest recorded frame presentation, if one lies within a tolerance
 * derived from recent frame times. The output is a copy of the screenshot with RelativeMs set,
 * plus a diagnostic string. When either estimate is unavailable, the screenshot comes back
 * unchanged with only a diagnostic.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ZalvaRel.Application.Sessions;
using ZalvaRel.Contracts.Messages;

namespace JsonContexts;

internal static class SampleTiming
{
    /// <summary>
    /// Count of most recent samples used for both the offset median and the export-start median.
    /// </summary>
    private const int OffsetWindow = 180;
    /// <summary>
    /// Count of most recent samples scanned for frame presentations and frame times.
    /// </summary>
    private const int PresentationWindow = 48;
    /// <summary>
    /// Only the last 8 frame-time entries of each sample feed the tolerance median.
    /// </summary>
    private const int FrameTimeWindow = 8;
    /// <summary>
    /// Median frame time assumed when no positive frame time exists; after doubling and clamping it
    /// yields a 50 ms tolerance.
    /// </summary>
    private const double FallbackFrameIntervalMs = 16.7;

    public static ScreenshotNotification ApplyAlignment(
        ScreenshotNotification screenshot,
        IReadOnlyList<SessionSamplePoint> samples,
        out string diagnostic)
    {
        ArgumentNullException.ThrowIfNull(screenshot);
        ArgumentNullException.ThrowIfNull(samples);
        // A timestamp of zero or below is treated as missing, the same as an empty sample list.
        if (samples.Count == 0 || screenshot.TimestampUnixMs <= 0)
        {
            diagnostic = ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1438685906);
            return screenshot;
        }

        if (!TryEstimateDeviceHostOffsetMs(samples, out var deviceHostOffsetMs))
        {
            diagnostic = ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1358429081);
            return screenshot;
        }

        // Every early return hands back the original screenshot, so RelativeMs keeps whatever
        // value it already had.
        if (!TryEstimateExportStartUnixMs(samples, out var exportStartUnixMs))
        {
            diagnostic = string.Format(CultureInfo.CurrentCulture, ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1423188804), deviceHostOffsetMs);
            return screenshot;
        }

        // Example: a timestamp of 1,000,000 with an offset of 250 gives 1,000,250, the same time
        // base as the presentation timestamps.
        var coarseCaptureUnixMs = screenshot.TimestampUnixMs + deviceHostOffsetMs;
        var alignedCaptureUnixMs = coarseCaptureUnixMs;
        var maxPresentationGapMs = MaximumObservedFrameTimeMs(samples);
        var presentationUnixMs = NearestPresentationUnixMs(samples, coarseCaptureUnixMs, maxPresentationGapMs);
        var presentationAligned = false;
        // NearestPresentationUnixMs returns 0 when nothing is close enough, in which case the
        // coarse value stands.
        if (presentationUnixMs > 0)
        {
            alignedCaptureUnixMs = presentationUnixMs;
            presentationAligned = true;
        }

        // Captures before the estimated start clamp to 0; for example, aligned 1,000,240 with
        // start 998,000 gives 2,240.
        var chartRelativeMs = Math.Max(0, alignedCaptureUnixMs - exportStartUnixMs);
        diagnostic = string.Format(CultureInfo.CurrentCulture, ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1521722376), deviceHostOffsetMs, exportStartUnixMs) +
            string.Format(CultureInfo.CurrentCulture, ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1485308472), coarseCaptureUnixMs, alignedCaptureUnixMs, chartRelativeMs) +
            string.Format(CultureInfo.CurrentCulture, ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1472706150), presentationAligned, maxPresentationGapMs);
        // The with-expression yields a copy, so the caller's screenshot instance is left
        // unmodified.
        return screenshot with { RelativeMs = chartRelativeMs };
    }

    /// <summary>
    /// Each sample gives one offset, using its explicit DeviceHostOffsetMs when finite and
    /// otherwise its latest presentation minus its own timestamp. Samples with neither are skipped.
    /// Returns false when no sample contributes.
    /// </summary>
    private static bool TryEstimateDeviceHostOffsetMs(IReadOnlyList<SessionSamplePoint> samples, out long offsetMs)
    {
        var measurements = new List<long>();
        foreach (var point in RecentPoints(samples, OffsetWindow))
        {
            if (point.Sample.DeviceHostOffsetMs is { } explicitOffset && !double.IsNaN(explicitOffset) && !double.IsInfinity(explicitOffset))
            {
                measurements.Add((long)Math.Round(explicitOffset));
                continue;
            }

            var presentationUnixMs = MaximumUnixMs(point.Sample.FramePresentUnixMs);
            if (presentationUnixMs > 0 && point.TimestampUnixMs > 0)
            {
                measurements.Add(presentationUnixMs - point.TimestampUnixMs);
            }
        }

        return TryMedian(measurements, out offsetMs);
    }

    /// <summary>
    /// Each sample with a non-negative relative time gives one start estimate: its latest
    /// presentation minus the relative milliseconds, or, lacking presentations, timestamp plus
    /// explicit offset minus relative milliseconds. Example: presentation 1,000,500 at 2.5 s gives
    /// 998,000.
    /// </summary>
    private static bool TryEstimateExportStartUnixMs(IReadOnlyList<SessionSamplePoint> samples, out long exportStartUnixMs)
    {
        var starts = new List<long>();
        foreach (var point in RecentPoints(samples, OffsetWindow))
        {
            var relativeMs = (long)Math.Round(point.RelativeSeconds * 1000.0);
            if (relativeMs < 0)
            {
                continue;
            }

            if (MaximumUnixMs(point.Sample.FramePresentUnixMs) is var presentationUnixMs and > 0)
            {
                starts.Add(presentationUnixMs - relativeMs);
                continue;
            }

            if (point.Sample.DeviceHostOffsetMs is { } explicitOffset && !double.IsNaN(explicitOffset) && !double.IsInfinity(explicitOffset) && point.TimestampUnixMs > 0)
            {
                starts.Add(point.TimestampUnixMs + (long)Math.Round(explicitOffset) - relativeMs);
            }
        }

        return TryMedian(starts, out exportStartUnixMs);
    }

    /// <summary>
    /// Scans every presentation in the last 48 samples for the one closest to the capture time. A
    /// strictly smaller gap is needed to replace the best, so on ties the first one found wins.
    /// Returns 0 if the best gap exceeds the tolerance or nothing positive exists.
    /// </summary>
    private static long NearestPresentationUnixMs(
        IReadOnlyList<SessionSamplePoint> samples,
        long captureUnixMs,
        long maxAcceptedGapMs)
    {
        if (maxAcceptedGapMs <= 0)
        {
            return 0;
        }

        var bestUnixMs = 0L;
        var bestGapMs = long.MaxValue;
        foreach (var point in RecentPoints(samples, PresentationWindow))
        {
            var presentations = point.Sample.FramePresentUnixMs;
            if (presentations is null)
            {
                continue;
            }

            foreach (var presentationUnixMs in presentations)
            {
                if (presentationUnixMs <= 0)
                {
                    continue;
                }

                var gapMs = Math.Abs(presentationUnixMs - captureUnixMs);
                if (gapMs >= bestGapMs)
                {
                    continue;
                }

                bestGapMs = gapMs;
                bestUnixMs = presentationUnixMs;
            }
        }

        return bestGapMs <= maxAcceptedGapMs ? bestUnixMs : 0;
    }

    /// <summary>
    /// The tolerance is twice the median frame time, clamped to 50–250 ms. Stored values are tenths
    /// of a millisecond: 167 means 16.7 ms, doubled to 33.4, then raised to 50; a 40 ms median
    /// gives 80.
    /// </summary>
    private static long MaximumObservedFrameTimeMs(IReadOnlyList<SessionSamplePoint> samples)
    {
        var frameTimes = new List<double>();
        foreach (var point in RecentPoints(samples, PresentationWindow))
        {
            var values = point.Sample.FrameTimesMsX10;
            if (values is null)
            {
                continue;
            }

            for (var index = Math.Max(0, values.Count - FrameTimeWindow); index < values.Count; index++)
            {
                if (values[index] > 0)
                {
                    frameTimes.Add(values[index] / 10.0);
                }
            }
        }

        var medianFrameTimeMs = TryMedian(frameTimes, out var median) ? median : FallbackFrameIntervalMs;
        return (long)Math.Round(Math.Min(250.0, Math.Max(50.0, 2.0 * medianFrameTimeMs)));
    }

    /// <summary>
    /// Returns 0 for a null list, an empty list or a list with no positive values, which callers
    /// read as "no presentation".
    /// </summary>
    private static long MaximumUnixMs(IReadOnlyList<long>? values)
    {
        if (values is null || values.Count == 0)
        {
            return 0;
        }

        var maximum = 0L;
        foreach (var value in values)
        {
            if (value > maximum)
            {
                maximum = value;
            }
        }
        return maximum;
    }

    /// <summary>
    /// Sorts the caller's list in place and takes the upper middle for even counts, so
    /// [10,20,30,40] gives 30; false when empty.
    /// </summary>
    private static bool TryMedian(List<long> values, out long median)
    {
        if (values.Count == 0)
        {
            median = 0;
            return false;
        }

        values.Sort();
        median = values[values.Count / 2];
        return true;
    }

    /// <summary>
    /// Same selection rule as the long overload, applied to frame times.
    /// </summary>
    private static bool TryMedian(List<double> values, out double median)
    {
        if (values.Count == 0)
        {
            median = 0;
            return false;
        }

        values.Sort();
        median = values[values.Count / 2];
        return true;
    }

    /// <summary>
    /// Lazily yields the last maximumCount samples in their original order, or all samples when
    /// there are fewer.
    /// </summary>
    private static IEnumerable<SessionSamplePoint> RecentPoints(
        IReadOnlyList<SessionSamplePoint> samples,
        int maximumCount)
    {
        if (samples.Count == 0 || maximumCount <= 0)
        {
            yield break;
        }

        var start = Math.Max(0, samples.Count - maximumCount);
        for (var index = start; index < samples.Count; index++)
        {
            yield return samples[index];
        }
    }
}
