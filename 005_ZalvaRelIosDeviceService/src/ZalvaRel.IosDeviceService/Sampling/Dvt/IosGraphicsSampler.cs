/*
 * Reads frame rate and GPU counters from a device's graphics.opengl DTX channel.
 * GraphicsChannel.Open tries several service names through ServiceOpener, performs the handshake
 * and starts a background reader that keeps only the newest numeric sample under a lock.
 * ReadSample returns that sample or rethrows the reader's failure. IosGraphicsSampler and
 * GpuSampler each own one channel, reused through the static ReadSample while the UDID stays the
 * same and reopened after a failure or a UDID change, and turn its values into snapshot fields or
 * counters.
 */
using ZalvaRel.Contracts.Resources;
using ZalvaRel.IosDeviceService.Localization;
using ZalvaRel.IosDeviceService.Sampling;

namespace Adapters;

/// <summary>
/// The instruments graphics.opengl channel of a device, opened as the other DTX clients open theirs (capabilities
/// exchange, channel request and its reply) and kept open: each sample is one dictionary of frame rate and GPU
/// utilization values that the device sends on it at its own pace. A reader keeps the latest one, as the sysmontap
/// session's worker does, so that a sample is never read from a backlog.
/// </summary>
internal sealed class GraphicsChannel : IDisposable
{
    /// <summary>
    /// Channel code used for the channel request and both sampling invocations.
    /// </summary>
    private const int ChannelCode = 1;
    /// <summary>
    /// Bounds stream reads and writes while the stream allows timeouts, and the wait for the first
    /// sample.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Tried in order; the first service that opens and completes the handshake is used.
    /// </summary>
    private static readonly string[] ServiceNames =
    [
        ClientInvariantResourceRuntime.Get(1608786122),
        ClientInvariantResourceRuntime.Get(1446800456),
        ClientInvariantResourceRuntime.Get(1460844079)
    ];
    private static readonly IReadOnlyDictionary<string, object?> Capabilities = new Dictionary<string, object?>(StringComparer.Ordinal)
    {
        [ClientInvariantResourceRuntime.Get(1312170938)] = 0L,
        [ClientInvariantResourceRuntime.Get(1570150207)] = 1L,
        [ClientInvariantResourceRuntime.Get(1632666516)] = 1L
    };
    private readonly Stream _stream;
    private readonly IDisposable? _service;
    /// <summary>
    /// Guards _latest and _failure, which the reader thread writes and ReadSample waits on.
    /// </summary>
    private readonly object _gate = new();
    private IReadOnlyDictionary<string, double>? _latest;
    private Exception? _failure;

    private GraphicsChannel(string udid, Stream stream, IDisposable? service)
    {
        Udid = udid;
        _stream = stream;
        _service = service;
        // The reader starts at once, so the stream must already be past the handshake when the
        // constructor runs.
        _ = Task.Run(ReadSamples);
    }

    public string Udid { get; }

    /// <summary>Reads a sample on the device's open channel, opening it first; a failed channel is closed so that the next sample opens it again.</summary>
    public static IReadOnlyDictionary<string, double> ReadSample(ref GraphicsChannel? channel, string udid, ServiceOpener opener)
    {
        try
        {
            // A null channel also takes this branch, since null?.Udid is null. The field is
            // cleared before Open, so if Open throws, the catch does not dispose the old channel a
            // second time.
            if (channel?.Udid != udid)
            {
                channel?.Dispose();
                channel = null;
                channel = Open(udid, opener);
            }

            return channel.ReadSample();
        }
        catch
        {
            // A failed channel is dropped, so the next call opens a fresh one; the exception still
            // reaches the caller.
            channel?.Dispose();
            channel = null;
            throw;
        }
    }

    public static GraphicsChannel Open(string udid, ServiceOpener opener)
    {
        Exception? lastFailure = null;
        foreach (var serviceName in ServiceNames)
        {
            ServiceOpener.OpenedService? service = null;
            try
            {
                service = opener.OpenService(udid, serviceName, Timeout);
                // On success the channel takes ownership of the service; on failure the service is
                // disposed and the next name is tried. If every name fails, the last error is
                // wrapped.
                return Open(udid, service.Stream, service);
            }
            catch (Exception exception)
            {
                service?.Dispose();
                lastFailure = exception;
            }
        }

        throw new InvalidOperationException($"graphics.opengl unavailable for {udid}: {lastFailure?.Message}", lastFailure);
    }

    internal static GraphicsChannel Open(string udid, Stream stream, IDisposable? service = null)
    {
        // These timeouts remain on the stream, so they also apply to the reader thread's later
        // reads.
        if (stream.CanTimeout)
        {
            stream.ReadTimeout = stream.WriteTimeout = (int)Timeout.TotalMilliseconds;
        }

        // Request 1 sends the capabilities; every packet until one with the expected selector is
        // discarded.
        Send(stream, PacketBuilder.CreateCapabilitiesRequest(1, Capabilities));
        while (!SelectorParser.TryParse(PacketReader.ReadPacket(stream), out string selector) || selector != ClientInvariantResourceRuntime.Get(1398861651))
        {
        }

        Send(stream, PacketBuilder.CreateTextRequest(2, ChannelCode, StringTable.Text195()));
        // Waits for the reply to request 2: identifier 2 with a non-zero conversation index.
        while (PacketReader.ReadPacket(stream).Header is not { Identifier: 2, ConversationIndex: not 0 })
        {
        }

        // Requests 3 and 4 set a sampling rate of 5.0 and start sampling at interval 0.0. No reply
        // is awaited; ReadNextSample later skips any reply that is not a dictionary.
        Send(stream, PacketBuilder.CreateNamedRequest(3, ChannelCode, "setSamplingRate:", [DtxArgument.A(ObjectEncoder.SerializeDocument(5.0))]));
        Send(stream, PacketBuilder.CreateNamedRequest(4, ChannelCode, "startSamplingAtTimeInterval:", [DtxArgument.A(ObjectEncoder.SerializeDocument(0.0))]));
        return new GraphicsChannel(udid, stream, service);
    }

    /// <summary>The latest sample the device has sent on the channel (waiting for the first); throws once the channel has failed.</summary>
    public IReadOnlyDictionary<string, double> ReadSample()
    {
        lock (_gate)
        {
            // Waits at most once, for up to Timeout; a failure outranks any held sample. With
            // still no sample, the result is a TimeoutException, and until the device sends a new
            // one the same dictionary is returned again.
            if (_latest is null && _failure is null)
            {
                Monitor.Wait(_gate, Timeout);
            }

            if (_failure is not null)
            {
                throw new IOException(_failure.Message, _failure);
            }

            return _latest ?? throw new TimeoutException($"graphics.opengl sent no sample for {Udid}");
        }
    }

    private void ReadSamples()
    {
        try
        {
            // Each sample replaces the previous one and wakes every waiter; any exception ends the
            // loop and is stored as the channel's failure.
            while (true)
            {
                var sample = ReadNextSample();
                lock (_gate)
                {
                    _latest = sample;
                    Monitor.PulseAll(_gate);
                }
            }
        }
        catch (Exception exception)
        {
            lock (_gate)
            {
                _failure = exception;
                Monitor.PulseAll(_gate);
            }
        }
    }

    private IReadOnlyDictionary<string, double> ReadNextSample()
    {
        while (true)
        {
            var packet = PacketReader.ReadPacket(_stream);
            // Packets on channel code 0 and packets without a parsable payload are skipped.
            if (packet.Header.ChannelCode == 0 || !SelectorParser.TryParse(packet, out IReadOnlyList<object> payloads))
            {
                continue;
            }

            if (payloads[0] is IReadOnlyDictionary<string, object?> values)
            {
                // Only numeric values survive, converted to double: {"Device Utilization %": 42L,
                // "name": "x"} becomes {"Device Utilization %": 42.0}.
                return values
                    .Where(pair => pair.Value is long or double or int)
                    .ToDictionary(pair => pair.Key, pair => Convert.ToDouble(pair.Value, System.Globalization.CultureInfo.InvariantCulture), StringComparer.Ordinal);
            }
        }
    }

    /// <summary>
    /// Releases only the owning service; a channel opened on a bare stream without a service
    /// releases nothing here.
    /// </summary>
    public void Dispose() => _service?.Dispose();

    private static void Send(Stream stream, DtxRequest request)
    {
        var bytes = PacketBuilder.Serialize(request);
        stream.Write(bytes, 0, bytes.Length);
        // Each request is flushed so the device receives it before the handshake waits for a
        // reply.
        stream.Flush();
    }
}

/// <summary>Frame rate and GPU utilization of the device from the graphics.opengl channel.</summary>
internal sealed class IosGraphicsSampler
{
    private readonly bool _includeRawCounters;
    private readonly ServiceOpener _opener = new();
    /// <summary>
    /// Kept across calls so the same device's channel, and its latest sample, is reused.
    /// </summary>
    private GraphicsChannel? _channel;

    public IosGraphicsSampler(bool includeRawCounters)
    {
        _includeRawCounters = includeRawCounters;
    }

    public IosMetricSnapshot Sample(IosSamplingContext context)
    {
        // Errors from opening or reading the channel propagate to the caller.
        var values = GraphicsChannel.ReadSample(ref _channel, context.Udid, _opener);
        var keys = App.Capture.ProviderKeys.Create(StringTable.Text105());
        var counters = new Dictionary<string, double>(StringComparer.Ordinal) { [keys.ProviderAvailabilityKey] = 1 };
        if (_includeRawCounters)
        {
            foreach (var pair in values)
            {
                // Raw values are stored as the provider's counter prefix, a dot, then the device's
                // name.
                counters[keys.CounterPrefix + "." + pair.Key] = pair.Value;
            }
        }

        double? fps = values.TryGetValue("CoreAnimationFramesPerSecond", out var framesPerSecond) ? framesPerSecond : null;
        return IosMetricSnapshot.Unavailable(StringTable.Text201()) with
        {
            Fps = fps,
            FrameTimeMs = fps > 0 ? 1000d / fps : null,
            GpuUsagePercent = values.TryGetValue("Device Utilization %", out var utilization) ? utilization : null,
            SampleTimestampUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            GpuCounters = counters,
            Diagnostics = new Dictionary<string, double>(StringComparer.Ordinal) { [keys.CollectorAvailabilityKey] = 1 }
        };
    }
}

/// <summary>The raw GPU counters of the graphics.opengl channel, as "ios.gpu.dtx.&lt;name&gt;".</summary>
internal sealed class GpuSampler
{
    private readonly ServiceOpener _opener = new();
    private GraphicsChannel? _channel;

    public IosMetricSnapshot Sample(IosSamplingContext context)
    {
        var counters = GraphicsChannel.ReadSample(ref _channel, context.Udid, _opener)
            .ToDictionary(pair => "ios.gpu.dtx." + pair.Key, pair => pair.Value, StringComparer.Ordinal);
        // Set after the copy, so it overrides a device counter named "enabled".
        counters["ios.gpu.dtx.enabled"] = 1;
        return IosMetricSnapshot.Unavailable(StringTable.Text201()) with { GpuCounters = counters };
    }
}
