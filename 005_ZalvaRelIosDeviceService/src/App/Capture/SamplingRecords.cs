/*
 * Records that carry one iOS sampling pass from provider selection to its result, plus small
 * helpers. The helpers give the counter keys each provider reports under and the descriptors that
 * tell the selector which capabilities a provider serves. They also check a snapshot for real
 * frame data and write length-prefixed frames.
 */
using System.Buffers.Binary;
using ZalvaRel.IosDeviceService.Localization;
using ZalvaRel.IosDeviceService.Sampling;

namespace App.Capture;

/// <summary>The outcome of one sampling pass: resolved capabilities and the snapshot of each provider that ran.</summary>
internal sealed record ExecutionRecord(
    SampleMetadata? Metadata,
    DeviceMetrics Diagnostics,
    IReadOnlyDictionary<TunnelProtocol, ProviderResolution> ResolvedCapabilities,
    IReadOnlyDictionary<string, ProviderExecution> ExecutedProviders);

internal sealed record ProviderExecution(IosMetricSnapshot Snapshot, string? ErrorDetail);

internal sealed record SampleMetadata(IReadOnlyDictionary<string, double> Counters, IReadOnlyDictionary<string, double> Diagnostics)
{
    /// <summary>
    /// Each call returns new, empty ordinal maps.
    /// </summary>
    public static SampleMetadata Empty() => new(new Dictionary<string, double>(StringComparer.Ordinal), new Dictionary<string, double>(StringComparer.Ordinal));
}

internal sealed record DeviceMetrics(
    IReadOnlyDictionary<string, double>? Counters = null,
    IReadOnlyDictionary<string, double>? Diagnostics = null,
    double? BatteryTemperatureCelsius = null,
    int? ThermalStatus = null);

internal sealed record ProviderDescriptor(string ProviderName, IReadOnlyCollection<TunnelProtocol> Capabilities, bool PreferOnHotPath, bool IsDedicatedGraphicsProvider);

internal sealed record ProviderRequest(IEnumerable<TunnelProtocol> RequestedCapabilities, SamplingPhase ResolutionPolicy);

/// <summary>The counter keys a provider reports under, all below "ios.&lt;provider&gt;".</summary>
internal sealed record ProviderKeys(string BackendName, string CounterPrefix, string ProviderAvailabilityKey, string CollectorAvailabilityKey, string ErrorKindKey)
{
    public static ProviderKeys Create(string providerName)
    {
        var prefix = "ios." + providerName;
        // For a provider named "x" this gives prefix "ios.x", availability key "ios.x.available",
        // collector key "ios.x.collector_available" and error key "ios.x.error_kind".
        return new ProviderKeys(StringTable.Text201(), prefix, prefix + ".available", prefix + ".collector_available", prefix + ".error_kind");
    }
}

internal static class IosSampleProviderCatalog
{
    /// <summary>Sysmontap-style providers serve the process capability (Tcp) and stand in for graphics (Udp); the graphics provider is the dedicated Udp one.</summary>
    public static IReadOnlyList<ProviderDescriptor> CreateRuntimeDescriptors(IReadOnlyList<IIosRuntimeMetricsProvider> providers)
    {
        // Only a provider whose name matches that one string table entry becomes the Udp-only
        // dedicated graphics provider, kept off the hot path. Every other provider serves both Tcp
        // and Udp and is preferred on the hot path.
        return providers
            .Select(provider => provider.ProviderName == StringTable.Text105()
                ? new ProviderDescriptor(provider.ProviderName, [TunnelProtocol.Udp], false, true)
                : new ProviderDescriptor(provider.ProviderName, [TunnelProtocol.Tcp, TunnelProtocol.Udp], true, false))
            .ToArray();
    }
}

internal static class SnapshotValidity
{
    /// <summary>
    /// A positive FPS, a positive frame time or a non-empty frame-time list is enough on its own; a
    /// null list counts as no data.
    /// </summary>
    public static bool HasActualFps(IosMetricSnapshot snapshot)
        => snapshot.Fps > 0 || snapshot.FrameTimeMs > 0 || snapshot.FrameTimesMsX10 is { Count: > 0 };
}

/// <summary>Writes one frame: a 4-byte big-endian length, then the bytes.</summary>
internal static class FrameWriter
{
    public static void WriteFrame(Stream stream, ReadOnlySpan<byte> payload)
    {
        Span<byte> length = stackalloc byte[4];
        // For example, a 300-byte payload is preceded by the bytes 00 00 01 2C.
        BinaryPrimitives.WriteInt32BigEndian(length, payload.Length);
        stream.Write(length);
        stream.Write(payload);
    }
}
