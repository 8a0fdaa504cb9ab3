/*
 * Holds one sample of iOS device and app metrics as an immutable record of nullable values, where
 * null means that metric was not captured. BuildProviderDiagnostics derives per-group presence
 * flags from those values, starting from the zeroed provider keys that CreateProviderDiagnostics
 * builds over ProviderNames. BuildMergedCounters layers the GPU counters, the computed flags and
 * the explicit Diagnostics into one map. IsProviderAvailable and IsKnownFullyUnavailable answer
 * availability questions from these maps. Unavailable builds an empty snapshot whose Diagnostics
 * carry every provider key at zero.
 */
using System.Globalization;
using ZalvaRel.Contracts.Messages;
using ZalvaRel.Contracts.Resources;

namespace ZalvaRel.IosDeviceService.Sampling;

public sealed record IosMetricSnapshot
{
    /// <summary>
    /// Resolved once when the type is initialized; the order and count of these eight names set
    /// which keys CreateProviderDiagnostics seeds and which IsKnownFullyUnavailable checks.
    /// </summary>
    private static readonly string[] ProviderNames =
    {
        ClientInvariantResourceRuntime.Get(1317578963),
        ClientInvariantResourceRuntime.Get(1698545048),
        ClientInvariantResourceRuntime.Get(1399259776),
        ClientInvariantResourceRuntime.Get(1606094270),
        ClientInvariantResourceRuntime.Get(1602455670),
        ClientInvariantResourceRuntime.Get(1497102155),
        ClientInvariantResourceRuntime.Get(1322357524),
        ClientInvariantResourceRuntime.Get(1412250635)
    };

    /// <summary>
    /// Every metric defaults to null, so callers set only what they sampled. GpuBackend and
    /// GpuModel are the only non-nullable values and fall back to fixed defaults.
    /// </summary>
    public IosMetricSnapshot(
        int? AppPid = null,
        double? Fps = null,
        double? FrameTimeMs = null,
        IReadOnlyList<short>? FrameTimesMsX10 = null,
        IReadOnlyList<long>? FramePresentUnixMs = null,
        double? CpuProcessPercent = null,
        double? CpuTotalPercent = null,
        IReadOnlyList<double>? CpuCorePercents = null,
        IReadOnlyList<long>? CpuCoreFreqKhz = null,
        string GpuBackend = "ios_native",
        string GpuModel = "Apple GPU",
        double? GpuUsagePercent = null,
        long? GpuFreqKhz = null,
        int? MemoryPssKb = null,
        int? MemoryJavaKb = null,
        int? MemoryNativeKb = null,
        int? MemoryRssKb = null,
        int? MemorySwapKb = null,
        int? MemoryUssKb = null,
        int? MemoryVirtualKb = null,
        double? CpuTemperatureCelsius = null,
        double? GpuTemperatureCelsius = null,
        double? NetworkSendKbPerSecond = null,
        double? NetworkReceiveKbPerSecond = null,
        double? DiskReadBytesPerSecond = null,
        double? DiskWriteBytesPerSecond = null,
        double? CpuEnergy = null,
        double? GpuEnergy = null,
        double? NetworkEnergy = null,
        double? LocationEnergy = null,
        double? DisplayEnergy = null,
        double? OverheadEnergy = null,
        long? Wakeups = null,
        long? ContextSwitches = null,
        int? ThermalStatus = null,
        double? BatteryTemperatureCelsius = null,
        long? SampleTimestampUnixMs = null,
        string? ActivityTraceFaultText = null,
        string? BridgeStderrPreviewText = null,
        IReadOnlyDictionary<string, double>? GpuCounters = null,
        IReadOnlyList<GpuSemanticCounter>? GpuSemanticCounters = null,
        IReadOnlyDictionary<string, double>? Diagnostics = null,
        IReadOnlyDictionary<string, IosMetricFieldState>? FieldStates = null)
    {
        // Lists and dictionaries are stored as given, not copied, so a caller that later mutates
        // its own collection changes what this snapshot reports.
        this.AppPid = AppPid;
        this.Fps = Fps;
        this.FrameTimeMs = FrameTimeMs;
        this.FrameTimesMsX10 = FrameTimesMsX10;
        this.FramePresentUnixMs = FramePresentUnixMs;
        this.CpuProcessPercent = CpuProcessPercent;
        this.CpuTotalPercent = CpuTotalPercent;
        this.CpuCorePercents = CpuCorePercents;
        this.CpuCoreFreqKhz = CpuCoreFreqKhz;
        this.GpuBackend = GpuBackend;
        this.GpuModel = GpuModel;
        this.GpuUsagePercent = GpuUsagePercent;
        this.GpuFreqKhz = GpuFreqKhz;
        this.MemoryPssKb = MemoryPssKb;
        this.MemoryJavaKb = MemoryJavaKb;
        this.MemoryNativeKb = MemoryNativeKb;
        this.MemoryRssKb = MemoryRssKb;
        this.MemorySwapKb = MemorySwapKb;
        this.MemoryUssKb = MemoryUssKb;
        this.MemoryVirtualKb = MemoryVirtualKb;
        this.CpuTemperatureCelsius = CpuTemperatureCelsius;
        this.GpuTemperatureCelsius = GpuTemperatureCelsius;
        this.NetworkSendKbPerSecond = NetworkSendKbPerSecond;
        this.NetworkReceiveKbPerSecond = NetworkReceiveKbPerSecond;
        this.DiskReadBytesPerSecond = DiskReadBytesPerSecond;
        this.DiskWriteBytesPerSecond = DiskWriteBytesPerSecond;
        this.CpuEnergy = CpuEnergy;
        this.GpuEnergy = GpuEnergy;
        this.NetworkEnergy = NetworkEnergy;
        this.LocationEnergy = LocationEnergy;
        this.DisplayEnergy = DisplayEnergy;
        this.OverheadEnergy = OverheadEnergy;
        this.Wakeups = Wakeups;
        this.ContextSwitches = ContextSwitches;
        this.ThermalStatus = ThermalStatus;
        this.BatteryTemperatureCelsius = BatteryTemperatureCelsius;
        this.SampleTimestampUnixMs = SampleTimestampUnixMs;
        this.ActivityTraceFaultText = ActivityTraceFaultText;
        this.BridgeStderrPreviewText = BridgeStderrPreviewText;
        this.GpuCounters = GpuCounters;
        this.GpuSemanticCounters = GpuSemanticCounters;
        this.Diagnostics = Diagnostics;
        this.FieldStates = FieldStates;
    }

    public int? AppPid { get; init; }
    public double? Fps { get; init; }
    public double? FrameTimeMs { get; init; }
    public IReadOnlyList<short>? FrameTimesMsX10 { get; init; }
    public IReadOnlyList<long>? FramePresentUnixMs { get; init; }
    public double? CpuProcessPercent { get; init; }
    public double? CpuTotalPercent { get; init; }
    public IReadOnlyList<double>? CpuCorePercents { get; init; }
    public IReadOnlyList<long>? CpuCoreFreqKhz { get; init; }
    public string GpuBackend { get; init; }
    public string GpuModel { get; init; }
    public double? GpuUsagePercent { get; init; }
    public long? GpuFreqKhz { get; init; }
    public int? MemoryPssKb { get; init; }
    public int? MemoryJavaKb { get; init; }
    public int? MemoryNativeKb { get; init; }
    public int? MemoryRssKb { get; init; }
    public int? MemorySwapKb { get; init; }
    public int? MemoryUssKb { get; init; }
    public int? MemoryVirtualKb { get; init; }
    public double? CpuTemperatureCelsius { get; init; }
    public double? GpuTemperatureCelsius { get; init; }
    public double? NetworkSendKbPerSecond { get; init; }
    public double? NetworkReceiveKbPerSecond { get; init; }
    public double? DiskReadBytesPerSecond { get; init; }
    public double? DiskWriteBytesPerSecond { get; init; }
    public double? CpuEnergy { get; init; }
    public double? GpuEnergy { get; init; }
    public double? NetworkEnergy { get; init; }
    public double? LocationEnergy { get; init; }
    public double? DisplayEnergy { get; init; }
    public double? OverheadEnergy { get; init; }
    public long? Wakeups { get; init; }
    public long? ContextSwitches { get; init; }
    public int? ThermalStatus { get; init; }
    public double? BatteryTemperatureCelsius { get; init; }
    public long? SampleTimestampUnixMs { get; init; }
    public string? ActivityTraceFaultText { get; init; }
    public string? BridgeStderrPreviewText { get; init; }
    public IReadOnlyDictionary<string, double>? GpuCounters { get; init; }
    public IReadOnlyList<GpuSemanticCounter>? GpuSemanticCounters { get; init; }
    public IReadOnlyDictionary<string, double>? Diagnostics { get; init; }
    public IReadOnlyDictionary<string, IosMetricFieldState>? FieldStates { get; init; }

    /// <summary>
    /// Every metric stays null, and Diagnostics holds each provider key at 0.0, so consumers see an
    /// explicit zero for each provider rather than a missing key.
    /// </summary>
    public static IosMetricSnapshot Unavailable(
        string gpuBackend = "ios_native",
        string gpuModel = "Apple GPU") =>
        new(
            GpuBackend: gpuBackend,
            GpuModel: gpuModel,
            Diagnostics: CreateProviderDiagnostics());

    /// <summary>
    /// Returns a fresh dictionary on each call, so callers may treat it as their own without
    /// touching this snapshot.
    /// </summary>
    public IReadOnlyDictionary<string, double> BuildMergedCounters()
    {
        // Copying rather than wrapping GpuCounters keeps the caller's map unmodified; the Ordinal
        // comparer is applied even if the source used another comparer.
        var gpu = GpuCounters is null
            ? new Dictionary<string, double>(StringComparer.Ordinal)
            : new Dictionary<string, double>(GpuCounters, StringComparer.Ordinal);

        // Computed presence flags overwrite any GpuCounters entry with the same key.
        foreach (var kvp in BuildProviderDiagnostics())
        {
            gpu[kvp.Key] = kvp.Value;
        }

        // Explicit Diagnostics are written last and win. For example, if GpuCounters has key k =
        // 5, the computed flag sets k = 1.0 and Diagnostics has k = 0, the result holds k = 0.
        if (Diagnostics is not null)
        {
            foreach (var kvp in Diagnostics)
            {
                gpu[kvp.Key] = kvp.Value;
            }
        }
        return gpu;
    }

    /// <summary>
    /// Returns true if the named metric provider produced non-zero data in this snapshot.
    /// </summary>
    public bool IsProviderAvailable(string providerName)
    {
        // Null, empty or whitespace names throw before any lookup.
        ArgumentException.ThrowIfNullOrWhiteSpace(providerName);

        // The key uses its own format pattern and is looked up only in the stored Diagnostics and
        // GpuCounters maps, never in the flags computed from the metric values.
        var key = string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1371488534), providerName);
        // Only a strictly positive value counts. Zero, negative and NaN values fall through to the
        // next check.
        if (Diagnostics is not null &&
            Diagnostics.TryGetValue(key, out var val) &&
            val > 0)
        {
            return true;
        }

        // Fall back to GpuCounters
        if (GpuCounters is not null &&
            GpuCounters.TryGetValue(key, out var gpuVal) &&
            gpuVal > 0)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns true when all known metric providers report no data.
    /// </summary>
    public bool IsKnownFullyUnavailable()
    {
        // Recomputed on every call from the current metric values; stored Diagnostics and
        // GpuCounters play no part here.
        var diag = BuildProviderDiagnostics();
        // The seeded keys always exist, so each lookup succeeds. The result is true only when
        // every provider's value is zero or less, and a single positive flag makes it false.
        return ProviderNames.All(metricName =>
            diag.TryGetValue(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1542725186), metricName), out var val) && val <= 0.0);
    }

    /// <summary>
    /// Writes 1.0 for a metric group when any of its values is present and 0.0 otherwise, on top of
    /// the zeroed provider keys.
    /// </summary>
    private IReadOnlyDictionary<string, double> BuildProviderDiagnostics()
    {
        var diagnostics = CreateProviderDiagnostics();
        // A list with Count 0 counts as absent, the same as null. So a snapshot with only an empty
        // frame-time list still yields 0.0.
        diagnostics[ClientInvariantResourceRuntime.Get(1326866203)] = Fps.HasValue || FrameTimeMs.HasValue || FrameTimesMsX10 is { Count: > 0 } ? 1.0 : 0.0;
        diagnostics[ClientInvariantResourceRuntime.Get(1538473828)] =
            CpuProcessPercent.HasValue ||
            CpuTotalPercent.HasValue ||
            CpuCorePercents is { Count: > 0 } ||
            CpuCoreFreqKhz is { Count: > 0 }
                ? 1.0
                : 0.0;
        // MemoryJavaKb is not among the fields tested here, so a snapshot holding only that value
        // yields 0.0 for this key.
        diagnostics[ClientInvariantResourceRuntime.Get(1541581033)] =
            MemoryPssKb.HasValue ||
            MemoryNativeKb.HasValue ||
            MemoryRssKb.HasValue ||
            MemorySwapKb.HasValue ||
            MemoryUssKb.HasValue ||
            MemoryVirtualKb.HasValue
                ? 1.0
                : 0.0;
        // Only GpuSemanticCounters is tested; entries in the GpuCounters dictionary do not raise
        // this flag.
        diagnostics[ClientInvariantResourceRuntime.Get(1698786405)] = GpuUsagePercent.HasValue || GpuFreqKhz.HasValue || GpuSemanticCounters is { Count: > 0 } ? 1.0 : 0.0;
        diagnostics[ClientInvariantResourceRuntime.Get(1507233305)] = CpuEnergy.HasValue || GpuEnergy.HasValue || NetworkEnergy.HasValue || LocationEnergy.HasValue || DisplayEnergy.HasValue || OverheadEnergy.HasValue ? 1.0 : 0.0;
        diagnostics[ClientInvariantResourceRuntime.Get(1577241063)] = NetworkSendKbPerSecond.HasValue || NetworkReceiveKbPerSecond.HasValue ? 1.0 : 0.0;
        diagnostics[ClientInvariantResourceRuntime.Get(1496230196)] = DiskReadBytesPerSecond.HasValue || DiskWriteBytesPerSecond.HasValue ? 1.0 : 0.0;
        // ThermalStatus counts as presence for this flag along with the three temperatures, even
        // when it is the only value set.
        diagnostics[ClientInvariantResourceRuntime.Get(1554273227)] = CpuTemperatureCelsius.HasValue || GpuTemperatureCelsius.HasValue || BatteryTemperatureCelsius.HasValue || ThermalStatus.HasValue ? 1.0 : 0.0;
        return diagnostics;
    }

    /// <summary>
    /// Returns a new mutable Dictionary on every call, so BuildProviderDiagnostics can add flags
    /// and Unavailable can store it without sharing state between snapshots.
    /// </summary>
    private static Dictionary<string, double> CreateProviderDiagnostics()
    {
        var dict = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var name in ProviderNames)
        {
            // The format argument is a plain string, so CurrentCulture does not change the key; a
            // name repeated in ProviderNames would collapse into one entry.
            dict[string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1542725186), name)] = 0.0;
        }
        return dict;
    }
}
