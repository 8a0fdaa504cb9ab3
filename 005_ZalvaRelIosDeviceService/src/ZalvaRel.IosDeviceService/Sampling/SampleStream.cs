/*
 * Runs the sample command with two concurrent parts that share one writer and one stop source. A
 * pool task reads request frames from the input. Meanwhile the calling thread blocks on each step:
 * it writes the started status, starts the metric sampler and then, every interval, turns a fresh
 * snapshot into a SampleNotification. Each screenshot request gets its own capture task, single or
 * repeating, which writes through the same writer, and any later frame cancels the repeating one.
 * When the input ends or a frame is cut short, the reader cancels the stop source, which ends the
 * sampling loop. Run then waits up to one interval for the reader and returns 0.
 */
using System.Buffers.Binary;
using Adapters;
using App.Capture;
using ZalvaRel.Contracts.Messages;
using ZalvaRel.IosDeviceService.Commands;
using ZalvaRel.IosDeviceService.DeviceQuery;
using Envelope = ZalvaRel.Contracts.iOS.Protocol.Proto.Envelope;

namespace ZalvaRel.IosDeviceService.Sampling;

/// <summary>
/// The Sample command: streams one length-prefixed protobuf Envelope per second (a status first, then samples) on the
/// output, and answers screenshot requests read from the input in the same framing, until the input closes.
/// </summary>
internal static class SampleStream
{
    /// <summary>
    /// Used as the metric sampler's period, as the delay between published samples and as the
    /// longest wait for the reader after the loop ends.
    /// </summary>
    private static readonly TimeSpan SampleInterval = TimeSpan.FromSeconds(1);

    public static int Run(SampleCommand command, IAppleDeviceQuery query, Stream input, Stream output, RuntimeMetricsHub? hub = null, IBinaryChannel? screenshotChannel = null)
    {
        var writer = new IosHelperMessageWriter(output);
        var sink = new ForwardingSink(writer);
        // Only ReadRequests cancels this, when the input closes. The loop delay, the snapshot
        // wait, the metric sampler and every screenshot token observe it.
        using var stop = new CancellationTokenSource();
        var context = IosSamplingContext.ForCollect(command);
        // Origin of RelativeMs for samples and screenshots: with startedMs 1000 and a sample
        // stamped 4500, RelativeMs is 3500.
        var startedMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        using var collector = new AppleMobileDeviceMetricCollector(query, hub);
        var sampler = new IosMetricSampler(new IosMetricMerger(), new SnapshotResolver());
        // Each time the MetricSampler samples, it runs the collector in the Running phase and
        // passes the result to sampler.Sample.
        using var metrics = new MetricSampler(() => sampler.Sample(collector.Execute(context, SamplingPhase.Running)), command.TargetSessionId, SampleInterval, stop.Token);
        using var screenshots = new ScreenshotService(query, null, screenshotChannel, screenshotChannel);
        // Reading starts before the status is written, so a screenshot reply can reach the output
        // ahead of it.
        var requests = Task.Run(() => ReadRequests(input, command, screenshots, writer, startedMs, stop));

        // Blocking on this write puts the status ahead of every sample. The runtime backend it
        // names is read from the configuration in the application's base directory.
        sink.PublishStatus(new IosHelperStatusPayload(IosSamplingConfiguration.Load(AppContext.BaseDirectory).RuntimeBackend, "started", command.TargetBundleId)).Wait();
        metrics.StartAsync().Wait();
        // Wait and Result wrap a cancellation in an AggregateException, so the filter below turns
        // the stop signal into a normal end of the loop. Other failures propagate out of Run
        // unless stop is already cancelled.
        try
        {
            while (!stop.IsCancellationRequested)
            {
                Task.Delay(SampleInterval, stop.Token).Wait();
                var snapshot = metrics.GetFreshSnapshotAsync(stop.Token).Result;
                sink.PublishSample(ToSampleNotification(snapshot, command, startedMs)).Wait();
            }
        }
        catch (AggregateException exception) when (exception.InnerException is OperationCanceledException || stop.IsCancellationRequested)
        {
        }

        // With a timeout, Task.Wait returns false rather than throwing when the reader is still
        // busy after one interval. It does rethrow if the reader task failed, for example on a
        // frame that is not a valid Envelope.
        requests.Wait(SampleInterval);
        return 0;
    }

    internal static SampleNotification ToSampleNotification(IosMetricSnapshot snapshot, SampleCommand command, long startedMs)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // A snapshot without its own timestamp is stamped with the conversion time.
        var timestamp = snapshot.SampleTimestampUnixMs ?? now;
        // Every nullable number becomes 0, so a missing reading and a measured zero look alike
        // here. List, dictionary and text fields pass through unchanged, null included. A snapshot
        // timestamp earlier than startedMs gives a negative RelativeMs.
        return new SampleNotification(
            command.TargetSessionId, command.TargetUdid, snapshot.AppPid ?? 0, snapshot.Fps ?? 0, snapshot.FrameTimeMs ?? 0,
            snapshot.CpuProcessPercent ?? 0, snapshot.CpuTotalPercent ?? 0, snapshot.GpuBackend, snapshot.MemoryPssKb ?? 0,
            snapshot.MemoryJavaKb ?? 0, snapshot.MemoryNativeKb ?? 0,
            CpuCorePercents: snapshot.CpuCorePercents, CpuCoreFreqKhz: snapshot.CpuCoreFreqKhz,
            GpuUsagePercent: snapshot.GpuUsagePercent ?? 0, GpuFreqKhz: snapshot.GpuFreqKhz ?? 0,
            GpuCounters: BuildCounters(snapshot), GpuSemanticCounters: snapshot.GpuSemanticCounters, GpuModel: snapshot.GpuModel,
            CpuTemperatureCelsius: snapshot.CpuTemperatureCelsius ?? 0, GpuTemperatureCelsius: snapshot.GpuTemperatureCelsius ?? 0,
            MemoryRssKb: snapshot.MemoryRssKb ?? 0, MemorySwapKb: snapshot.MemorySwapKb ?? 0, MemoryUssKb: snapshot.MemoryUssKb ?? 0,
            MemoryVirtualKb: snapshot.MemoryVirtualKb ?? 0, TimestampUnixMs: timestamp, RelativeMs: timestamp - startedMs,
            NetworkSendKbPerSecond: snapshot.NetworkSendKbPerSecond ?? 0, NetworkReceiveKbPerSecond: snapshot.NetworkReceiveKbPerSecond ?? 0,
            DiskReadBytesPerSecond: snapshot.DiskReadBytesPerSecond ?? 0, DiskWriteBytesPerSecond: snapshot.DiskWriteBytesPerSecond ?? 0,
            CpuEnergy: snapshot.CpuEnergy ?? 0, GpuEnergy: snapshot.GpuEnergy ?? 0, NetworkEnergy: snapshot.NetworkEnergy ?? 0,
            LocationEnergy: snapshot.LocationEnergy ?? 0, DisplayEnergy: snapshot.DisplayEnergy ?? 0, OverheadEnergy: snapshot.OverheadEnergy ?? 0,
            Wakeups: snapshot.Wakeups ?? 0, ContextSwitches: snapshot.ContextSwitches ?? 0, ThermalStatus: snapshot.ThermalStatus ?? 0,
            BatteryTemperatureCelsius: snapshot.BatteryTemperatureCelsius ?? 0, FrameTimesMsX10: snapshot.FrameTimesMsX10,
            FramePresentUnixMs: snapshot.FramePresentUnixMs, ActivityTraceFaultText: snapshot.ActivityTraceFaultText,
            BridgeStderrPreviewText: snapshot.BridgeStderrPreviewText);
    }

    /// <summary>The snapshot's counters, with the state of each field as "ios.field.&lt;field&gt;.state" for the desktop's start gate.</summary>
    private static Dictionary<string, double> BuildCounters(IosMetricSnapshot snapshot)
    {
        // The merged counters are copied into a new ordinal dictionary, so the state entries added
        // below go into the copy only.
        var counters = new Dictionary<string, double>(snapshot.BuildMergedCounters(), StringComparer.Ordinal);
        var availability = new IosSampleAvailability();
        // A null FieldStates counts as no states, so the encoder receives an empty availability.
        foreach (var state in snapshot.FieldStates ?? new Dictionary<string, IosMetricFieldState>())
        {
            availability.Set(state.Key, state.Value);
        }

        IosSampleAvailabilityCodec.EncodeInto(availability, counters);
        return counters;
    }

    /// <summary>Reads request frames until the input closes, then stops the stream.</summary>
    private static void ReadRequests(Stream input, SampleCommand command, ScreenshotService screenshots, IosHelperMessageWriter writer, long startedMs, CancellationTokenSource stop)
    {
        CancellationTokenSource? continuous = null;
        try
        {
            // A null frame means end of input or a frame cut short. Either ends this loop and,
            // through finally, the whole stream.
            while (ReadFrame(input) is { } frame)
            {
                // A payload that is not a valid Envelope makes the protobuf parser throw. That
                // leaves the loop, still cancels stop in finally, and faults this task.
                var message = IosProtobufWireMapper.MapProtoEnvelope(Envelope.Parser.ParseFrom(frame));
                // Any incoming frame, not only a new screenshot request, ends the capture loop
                // started by the previous request.
                continuous?.Cancel();
                if (message.ScreenshotRequest is { } request)
                {
                    // Linked to stop, so the end of input also ends a continuous capture.
                    continuous = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
                    var token = continuous.Token;
                    _ = Task.Run(() =>
                    {
                        do
                        {
                            // Single mode captures once, because the do-while checks the mode only
                            // after the first write. In continuous mode WaitOne returns true on
                            // cancellation, which ends the loop. Otherwise it waits the interval,
                            // never less than 100 ms, so an IntervalMs of 30 or 0 still waits 100
                            // ms.
                            writer.WriteScreenshot(Capture(screenshots, command, request, startedMs, token)).Wait();
                        }
                        while (request.Mode == ScreenshotMode.Continuous && !token.WaitHandle.WaitOne(Math.Max(request.IntervalMs, 100)));
                    });
                }
            }
        }
        finally
        {
            continuous?.Cancel();
            stop.Cancel();
        }
    }

    private static ScreenshotNotification Capture(ScreenshotService screenshots, SampleCommand command, ScreenshotRequest request, long startedMs, CancellationToken token)
    {
        // Taken before the capture, so the notification carries the request time rather than the
        // time the image was ready.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        try
        {
            var encoded = ScreenshotEncoder.Encode(screenshots.CaptureImage(command.TargetUdid, token), request);
            return new ScreenshotNotification(command.TargetSessionId, command.TargetUdid, now, now - startedMs, string.Empty, encoded.Format, request.Kind, encoded.MaxLongEdge, ImageBytes: encoded.ImageBytes);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // A failed capture still gets an answer: the error message, with the requested format
            // and size echoed back since no image exists. A cancellation is not caught here and
            // ends the capture task instead.
            return new ScreenshotNotification(command.TargetSessionId, command.TargetUdid, now, now - startedMs, string.Empty, request.Format, request.Kind, request.MaxLongEdge, exception.Message);
        }
    }

    /// <summary>
    /// A frame is a 4-byte big-endian length followed by that many payload bytes. A length of 0
    /// returns an empty array, and a negative length makes the array allocation throw.
    /// </summary>
    private static byte[]? ReadFrame(Stream input)
    {
        var length = new byte[4];
        if (input.ReadAtLeast(length, 4, throwOnEndOfStream: false) < 4)
        {
            return null;
        }

        var frame = new byte[BinaryPrimitives.ReadInt32BigEndian(length)];
        // A payload shorter than its length prefix is treated like end of input, not as an error.
        return input.ReadAtLeast(frame, frame.Length, throwOnEndOfStream: false) == frame.Length ? frame : null;
    }
}
