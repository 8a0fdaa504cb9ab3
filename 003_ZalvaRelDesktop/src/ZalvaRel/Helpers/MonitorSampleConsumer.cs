/*
 * Annotates each incoming sample with two diagnostic flags and reports whether it is the first
 * sample seen for its session id. It also blanks the sample's frame metrics when the sample
 * already carries a set suppression flag together with frame data or an active frame state. The
 * sample record and its counter dictionary are copied rather than changed. The per-session marker
 * set is shared across calls and supports concurrent use.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using ZalvaRel.Contracts.Messages;
using ZalvaRel.Contracts.Resources;

namespace JsonContexts;

internal sealed class SampleAnnotator
{
    private const string HelperSnapshotReusedCounterName =
        "ios.helper.stream.latest_snapshot_reused";
    private const string FpsStateCounterName =
        "ios.field.fps.state";
    private const string FrameTimeStateCounterName =
        "ios.field.frame_time_ms.state";
    private const string FrameMetricsReuseSuppressedCounterName =
        "sampling.diagnostic.frame_metrics_reuse_suppressed";
    /// <summary>
    /// Holds one entry per session id seen. The byte value is never read, and entries stay for the
    /// life of the annotator.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _sessionFirstSampleMarkers =
        new(StringComparer.Ordinal);

    public AnnotatedSample Annotate(SampleNotification sample, bool isSnapshotReuse, bool suppressFrameMetrics)
    {
        ArgumentNullException.ThrowIfNull(sample);

        // Copies the counters with an ordinal comparer so that the flags written below leave the
        // caller's dictionary unchanged.
        var gpuCounters = sample.GpuCounters is null
            ? new Dictionary<string, double>(StringComparer.Ordinal)
            : new Dictionary<string, double>(sample.GpuCounters, StringComparer.Ordinal);
        gpuCounters[ClientInvariantResourceRuntime.Get(1697039882)] = isSnapshotReuse ? 1d : 0d;
        gpuCounters[ClientInvariantResourceRuntime.Get(1459414978)] = suppressFrameMetrics ? 1d : 0d;
        // This checks the incoming sample's counters, not the copy just written, so the
        // suppressFrameMetrics argument on its own does not trigger blanking here.
        if (ShouldSuppressReusedStartupFrameMetrics(sample))
        {
            gpuCounters[MetricStateResolver.BuildKey("fps")] =
                (double)CounterState.Stopped;
            gpuCounters[MetricStateResolver.BuildKey("frame_time_ms")] =
                (double)CounterState.Stopped;
            gpuCounters[FrameMetricsReuseSuppressedCounterName] = 1d;
            sample = sample with
            {
                Fps = 0d,
                FrameTimeMs = 0d,
                FrameTimesMsX10 = null,
                FramePresentUnixMs = null,
                ActivityTraceFaultText = null,
                BridgeStderrPreviewText = null
            };
        }

        // TryAdd returns true only for the first call with a given session id, even when calls run
        // concurrently.
        var isFirstSample = _sessionFirstSampleMarkers.TryAdd(sample.SessionId, 0);
        return new AnnotatedSample(sample with { GpuCounters = gpuCounters }, isFirstSample);
    }

    private static bool ShouldSuppressReusedStartupFrameMetrics(SampleNotification sample)
    {
        if (sample.GpuCounters is null)
        {
            return false;
        }

        if (!sample.GpuCounters.TryGetValue(
                ClientInvariantResourceRuntime.Get(1459414978),
                out var suppressionFlag) ||
            suppressionFlag < 1d)
        {
            return false;
        }

        var hasCachedFrameSamples =
            sample.FrameTimesMsX10 is { Count: > 0 };
        // Suppression needs a flag value of at least 1 plus some frame evidence: either cached
        // frame times or an Active state for one of the two looked-up fields.
        return hasCachedFrameSamples ||
            MetricStateResolver.GetState(
                sample,
                ClientInvariantResourceRuntime.Get(1317578963)) == CounterState.Active ||
            MetricStateResolver.GetState(
                sample,
                ClientInvariantResourceRuntime.Get(1380049119)) == CounterState.Active;
    }
}

internal sealed record AnnotatedSample(
    SampleNotification Sample,
    bool IsFirstSample);
