using ZalvaRel.Contracts.Resources;
using ZalvaRel.IosDeviceService.Localization;
using ZalvaRel.IosDeviceService.Sampling;

namespace Adapters;

/// <summary>
/// Reads one sample of the instruments graphics.opengl channel: a dictionary of frame rate and GPU utilization values.
/// </summary>
internal static class GraphicsChannel
{
    private const int ChannelCode = 1;
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);
    private static readonly string[] ServiceNames =
    [
        ClientInvariantResourceRuntime.Get(1608786122),
        ClientInvariantResourceRuntime.Get(1446800456),
        ClientInvariantResourceRuntime.Get(1460844079)
    ];

    public static IReadOnlyDictionary<string, double> ReadSample(string udid, ServiceOpener opener)
    {
        Exception? lastFailure = null;
        foreach (var serviceName in ServiceNames)
        {
            try
            {
                using var service = opener.OpenService(udid, serviceName, Timeout);
                return ReadSample(service.Stream);
            }
            catch (Exception exception)
            {
                lastFailure = exception;
            }
        }

        throw new InvalidOperationException($"graphics.opengl unavailable for {udid}: {lastFailure?.Message}", lastFailure);
    }

    internal static IReadOnlyDictionary<string, double> ReadSample(Stream stream)
    {
        uint identifier = 1;
        Send(stream, PacketBuilder.CreateTextRequest(identifier++, ChannelCode, StringTable.Text195()));
        Send(stream, PacketBuilder.CreateNamedRequest(identifier++, ChannelCode, "setSamplingRate:", [DtxArgument.A(ObjectEncoder.SerializeDocument(5.0))]));
        Send(stream, PacketBuilder.CreateNamedRequest(identifier++, ChannelCode, "startSamplingAtTimeInterval:", [DtxArgument.A(ObjectEncoder.SerializeDocument(0.0))]));
        while (true)
        {
            var packet = PacketReader.ReadPacket(stream);
            if (packet.Header.ChannelCode == 0 || !SelectorParser.TryParse(packet, out IReadOnlyList<object> payloads))
            {
                continue;
            }

            if (payloads[0] is IReadOnlyDictionary<string, object?> values)
            {
                Send(stream, PacketBuilder.CreateNamedRequest(identifier, ChannelCode, "stopSampling"));
                return values
                    .Where(pair => pair.Value is long or double or int)
                    .ToDictionary(pair => pair.Key, pair => Convert.ToDouble(pair.Value, System.Globalization.CultureInfo.InvariantCulture), StringComparer.Ordinal);
            }
        }
    }

    private static void Send(Stream stream, DtxRequest request)
    {
        var bytes = PacketBuilder.Serialize(request);
        stream.Write(bytes, 0, bytes.Length);
        stream.Flush();
    }
}

/// <summary>Frame rate and GPU utilization of the device from the graphics.opengl channel.</summary>
internal sealed class IosGraphicsSampler
{
    private readonly bool _includeRawCounters;
    private readonly ServiceOpener _opener = new();

    public IosGraphicsSampler(bool includeRawCounters)
    {
        _includeRawCounters = includeRawCounters;
    }

    public IosMetricSnapshot Sample(IosSamplingContext context)
    {
        var values = GraphicsChannel.ReadSample(context.Udid, _opener);
        var keys = App.Capture.ProviderKeys.Create(StringTable.Text105());
        var counters = new Dictionary<string, double>(StringComparer.Ordinal) { [keys.ProviderAvailabilityKey] = 1 };
        if (_includeRawCounters)
        {
            foreach (var pair in values)
            {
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

    public IosMetricSnapshot Sample(IosSamplingContext context)
    {
        var counters = GraphicsChannel.ReadSample(context.Udid, _opener)
            .ToDictionary(pair => "ios.gpu.dtx." + pair.Key, pair => pair.Value, StringComparer.Ordinal);
        counters["ios.gpu.dtx.enabled"] = 1;
        return IosMetricSnapshot.Unavailable(StringTable.Text201()) with { GpuCounters = counters };
    }
}
