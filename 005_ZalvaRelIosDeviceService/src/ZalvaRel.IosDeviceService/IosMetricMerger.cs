/*
 * Merges two iOS metric snapshots, `current` and `fresh`, with sample metadata and device metrics
 * into one snapshot, and builds a probe report on the sampling providers. Merge takes CPU, memory,
 * network, disk and energy values from `current`, and takes frame and GPU values from an FPS
 * source picked by the read mode. It layers the counter and diagnostic dictionaries so that later
 * sources overwrite earlier keys, then works out the field states again. BuildProbeReport folds
 * the same dictionaries into one counter map and turns it into three provider statuses through key
 * lookups and numeric fallback codes. All merging rests on one dictionary overlay in which the
 * right-hand side wins.
 */
using ZalvaRel.Contracts.Messages;
using ZalvaRel.Contracts.Resources;
using ZalvaRel.IosDeviceService.Commands;
using ZalvaRel.IosDeviceService.Localization;
using ZalvaRel.IosDeviceService.Sampling;

namespace App.Capture;

internal sealed class IosMetricMerger
{
    public IosMetricSnapshot Merge(SampleMetadata metadata, DeviceMetrics metrics, IosMetricSnapshot current, IosMetricSnapshot fresh, ReadMode mode)
    {
        // In the enum's default mode, the FPS fields come from `current` when it holds actual FPS
        // and from `fresh` otherwise; every other mode always takes `fresh`.
        IosMetricSnapshot activeFps = mode == default(ReadMode) ? ResolveFpsSnapshot(current, fresh) : fresh;
        // Layer order, where later wins: metadata counters, device metric counters, `current`'s
        // counters, then `fresh`'s.
        IReadOnlyDictionary<string, double> counters = MergeGpuCounters(metadata.Counters, metrics.Counters, current, fresh);
        // Same layer order, but each snapshot's diagnostics first lose the keys that
        // MergeInstrumentDiagnostics filters out.
        IReadOnlyDictionary<string, double> diagnostics = MergeDiagnostics(metadata.Diagnostics, metrics.Diagnostics, current, fresh);
        // Starts from an Unavailable snapshot, so any field not assigned below keeps that
        // placeholder's value. GPU frequency and temperature, fault text and stderr preview fall
        // back to `current` when the FPS source has none. Battery temperature and thermal status
        // prefer the device metrics, and GpuBackend comes from the FPS source only when it holds
        // actual FPS.
        IosMetricSnapshot snapshot = IosMetricSnapshot.Unavailable(ClientInvariantResourceRuntime.Get(1523287305), ClientInvariantResourceRuntime.Get(1547593216)) with
        {
            AppPid = current.AppPid,
            Fps = activeFps.Fps,
            FrameTimeMs = activeFps.FrameTimeMs,
            FrameTimesMsX10 = activeFps.FrameTimesMsX10,
            FramePresentUnixMs = activeFps.FramePresentUnixMs,
            CpuProcessPercent = current.CpuProcessPercent,
            CpuTotalPercent = current.CpuTotalPercent,
            CpuCorePercents = current.CpuCorePercents,
            CpuCoreFreqKhz = current.CpuCoreFreqKhz,
            GpuUsagePercent = activeFps.GpuUsagePercent,
            GpuFreqKhz = activeFps.GpuFreqKhz ?? current.GpuFreqKhz,
            MemoryPssKb = current.MemoryPssKb,
            MemoryNativeKb = current.MemoryNativeKb,
            MemoryRssKb = current.MemoryRssKb,
            MemorySwapKb = current.MemorySwapKb,
            MemoryUssKb = current.MemoryUssKb,
            MemoryVirtualKb = current.MemoryVirtualKb,
            CpuTemperatureCelsius = current.CpuTemperatureCelsius,
            GpuTemperatureCelsius = activeFps.GpuTemperatureCelsius ?? current.GpuTemperatureCelsius,
            NetworkSendKbPerSecond = current.NetworkSendKbPerSecond,
            NetworkReceiveKbPerSecond = current.NetworkReceiveKbPerSecond,
            DiskReadBytesPerSecond = current.DiskReadBytesPerSecond,
            DiskWriteBytesPerSecond = current.DiskWriteBytesPerSecond,
            CpuEnergy = current.CpuEnergy,
            GpuEnergy = current.GpuEnergy,
            NetworkEnergy = current.NetworkEnergy,
            LocationEnergy = current.LocationEnergy,
            DisplayEnergy = current.DisplayEnergy,
            OverheadEnergy = current.OverheadEnergy,
            Wakeups = current.Wakeups,
            ContextSwitches = current.ContextSwitches,
            GpuBackend = SnapshotValidity.HasActualFps(activeFps) ? activeFps.GpuBackend : current.GpuBackend,
            BatteryTemperatureCelsius = metrics.BatteryTemperatureCelsius ?? current.BatteryTemperatureCelsius,
            ThermalStatus = metrics.ThermalStatus ?? current.ThermalStatus,
            SampleTimestampUnixMs = current.SampleTimestampUnixMs,
            ActivityTraceFaultText = activeFps.ActivityTraceFaultText ?? current.ActivityTraceFaultText,
            BridgeStderrPreviewText = activeFps.BridgeStderrPreviewText ?? current.BridgeStderrPreviewText,
            GpuCounters = counters,
            GpuSemanticCounters = mode == default(ReadMode)
                ? ResolveSemanticCounters(current.GpuSemanticCounters, fresh.GpuSemanticCounters)
                : fresh.GpuSemanticCounters,
            Diagnostics = diagnostics,
            FieldStates = MergeFieldStates(
                current.FieldStates,
                activeFps.FieldStates)
        };
        // A second pass lays the provider-set field states over the states computed from the
        // merged values, so a provider state wins. For example, a null Fps is computed as
        // Unavailable, but a state that the FPS source set for that key replaces it.
        return snapshot with { FieldStates = MergeFieldStates(ResolveFieldStates(snapshot), snapshot.FieldStates) };
    }

    /// <summary>
    /// Builds a throwaway snapshot whose counters are metric counters overlaid by `current` and
    /// then `fresh`. Its diagnostics are the metric diagnostics overlaid by the filtered
    /// diagnostics of `current` and then `fresh`. BuildMergedCounters then turns this snapshot into
    /// the single map that the statuses read. Null dictionaries are replaced with empty ordinal
    /// ones so the overlay always has a non-null base.
    /// </summary>
    public IosSamplingProbeReport BuildProbeReport(DeviceServiceCommand command, DeviceMetrics metrics, IosMetricSnapshot currentSnapshot, IosMetricSnapshot freshSnapshot, Func<string, string> getProviderErrorDetail)
    {
        IReadOnlyDictionary<string, double> statusCounters = (IosMetricSnapshot.Unavailable(ClientInvariantResourceRuntime.Get(1523287305), ClientInvariantResourceRuntime.Get(1547593216)) with
        {
            GpuCounters = MergeGpuCounters(
                metrics.Counters ?? new Dictionary<string, double>(StringComparer.Ordinal),
                MergeGpuCounters(currentSnapshot.GpuCounters ?? new Dictionary<string, double>(StringComparer.Ordinal), freshSnapshot.GpuCounters)),
            Diagnostics = MergeGpuCounters(
                metrics.Diagnostics ?? new Dictionary<string, double>(StringComparer.Ordinal),
                MergeGpuCounters(MergeInstrumentDiagnostics(currentSnapshot.Diagnostics) ?? new Dictionary<string, double>(StringComparer.Ordinal), MergeInstrumentDiagnostics(freshSnapshot.Diagnostics))),
        }).BuildMergedCounters();

        // Three statuses; only the second and third ask the callback for an error detail, keyed by
        // their provider name, and only the first has a disabled key.
        return new IosSamplingProbeReport(
            command.Udid,
            command.BundleId,
            new[]
            {
                BuildProviderStatus(ClientInvariantResourceRuntime.Get(1664520280), statusCounters, ClientInvariantResourceRuntime.Get(1399114292), ClientInvariantResourceRuntime.Get(1533427724), ClientInvariantResourceRuntime.Get(1651092324)),
                BuildProviderStatus(StringTable.Text104(), statusCounters, ClientInvariantResourceRuntime.Get(1636831618), null, ClientInvariantResourceRuntime.Get(1377716393), getProviderErrorDetail(StringTable.Text104())),
                BuildProviderStatus(StringTable.Text105(), statusCounters, ClientInvariantResourceRuntime.Get(1605523408), null, ClientInvariantResourceRuntime.Get(1544114294), getProviderErrorDetail(StringTable.Text105())),
            },
            null);
    }

    /// <summary>
    /// Right-hand keys overwrite left-hand ones in a new ordinal dictionary. When `right` is null
    /// or empty, `left` is returned as the same instance, not a copy.
    /// </summary>
    private static IReadOnlyDictionary<string, double> MergeGpuCounters(IReadOnlyDictionary<string, double> left, IReadOnlyDictionary<string, double>? right)
    {
        if (right is null || right.Count == 0)
        {
            return left;
        }

        Dictionary<string, double> merged = new(left, StringComparer.Ordinal);
        foreach (var pair in right)
        {
            merged[pair.Key] = pair.Value;
        }

        return merged;
    }

    private static IReadOnlyDictionary<string, double> MergeGpuCounters(
        IReadOnlyDictionary<string, double> leftCounters,
        IReadOnlyDictionary<string, double>? diagnosticsCounters,
        IosMetricSnapshot current,
        IosMetricSnapshot fresh)
    {
        IReadOnlyDictionary<string, double> mergedLeft = MergeGpuCounters(leftCounters, diagnosticsCounters);
        IReadOnlyDictionary<string, double> mergedWithSnapshot = MergeGpuCounters(mergedLeft, current.GpuCounters);
        // When both arguments are the same object, the second overlay would change nothing, so it
        // is skipped.
        if (!ReferenceEquals(current, fresh))
        {
            return MergeGpuCounters(mergedWithSnapshot, fresh.GpuCounters);
        }

        return mergedWithSnapshot;
    }

    private static IReadOnlyDictionary<string, double> MergeDiagnostics(
        IReadOnlyDictionary<string, double> leftDiagnostics,
        IReadOnlyDictionary<string, double>? diagnosticsDiagnostics,
        IosMetricSnapshot current,
        IosMetricSnapshot fresh)
    {
        IReadOnlyDictionary<string, double> merged = MergeGpuCounters(
            MergeGpuCounters(leftDiagnostics, diagnosticsDiagnostics),
            MergeInstrumentDiagnostics(current.Diagnostics));
        if (!ReferenceEquals(current, fresh))
        {
            return MergeGpuCounters(merged, MergeInstrumentDiagnostics(fresh.Diagnostics));
        }

        return merged;
    }

    /// <summary>
    /// Drops every key that starts with a resource prefix. The copy is made only at the first
    /// match, so when nothing matches the original instance, null or empty input included, comes
    /// back. Removing from the copy is allowed while looping because the loop enumerates
    /// `diagnostics`, not `filtered`.
    /// </summary>
    private static IReadOnlyDictionary<string, double>? MergeInstrumentDiagnostics(IReadOnlyDictionary<string, double>? diagnostics)
    {
        if (diagnostics is null || diagnostics.Count == 0)
        {
            return diagnostics;
        }

        Dictionary<string, double>? filtered = null;
        foreach (var pair in diagnostics)
        {
            if (pair.Key.StartsWith(ClientInvariantResourceRuntime.Get(1426996441), StringComparison.Ordinal))
            {
                filtered ??= new Dictionary<string, double>(diagnostics, StringComparer.Ordinal);
                filtered.Remove(pair.Key);
            }
        }

        IReadOnlyDictionary<string, double>? merged = filtered;
        return merged ?? diagnostics;
    }

    private static IosMetricSnapshot ResolveFpsSnapshot(IosMetricSnapshot current, IosMetricSnapshot fresh)
    {
        return SnapshotValidity.HasActualFps(current) ? current : fresh;
    }

    private static IReadOnlyList<GpuSemanticCounter>? ResolveSemanticCounters(
        IReadOnlyList<GpuSemanticCounter>? preferred,
        IReadOnlyList<GpuSemanticCounter>? fallback)
    {
        // A non-empty preferred list wins; an empty or null one gives way to the fallback, which
        // may itself be null.
        return preferred is { Count: > 0 } ? preferred : fallback;
    }

    /// <summary>
    /// The state of each field that the desktop's start gate waits for: Available where the merged snapshot carries it,
    /// Unavailable where the device gave none of it (so the gate skips it); a state a provider set wins.
    /// </summary>
    private static IReadOnlyDictionary<string, IosMetricFieldState> ResolveFieldStates(IosMetricSnapshot snapshot)
    {
        // Field names come from resource IDs, and ToDictionary throws if two IDs resolve to the
        // same name. A list counts as carried only when it has at least one entry.
        return new (int FieldId, bool Carried)[]
        {
            (1317578963, snapshot.Fps.HasValue),
            (1380049119, snapshot.FrameTimeMs.HasValue),
            (1626907378, snapshot.CpuProcessPercent.HasValue),
            (1552028855, snapshot.CpuTotalPercent.HasValue),
            (1354883038, snapshot.CpuCorePercents is { Count: > 0 }),
            (1468508785, snapshot.CpuCoreFreqKhz is { Count: > 0 }),
            (1448507555, snapshot.MemoryPssKb.HasValue),
        }.ToDictionary(
            field => ClientInvariantResourceRuntime.Get(field.FieldId),
            field => field.Carried ? IosMetricFieldState.Available : IosMetricFieldState.Unavailable,
            StringComparer.Ordinal);
    }

    /// <summary>
    /// The second dictionary wins on shared keys. When either side is null or empty, the other side
    /// is returned as the same instance, so the result is null when both are missing.
    /// </summary>
    private static IReadOnlyDictionary<string, IosMetricFieldState>? MergeFieldStates(
        IReadOnlyDictionary<string, IosMetricFieldState>? sysmontapStates,
        IReadOnlyDictionary<string, IosMetricFieldState>? graphicsStates)
    {
        if (sysmontapStates is null || sysmontapStates.Count == 0)
        {
            return graphicsStates;
        }

        if (graphicsStates is null || graphicsStates.Count == 0)
        {
            return sysmontapStates;
        }

        Dictionary<string, IosMetricFieldState> merged = new(sysmontapStates, StringComparer.Ordinal);
        foreach (var pair in graphicsStates)
        {
            merged[pair.Key] = pair.Value;
        }

        return merged;
    }

    /// <summary>
    /// Checks run in order: a positive non-zero key marks the provider enabled, then a positive
    /// disabled key gives a fixed disabled reason. After that comes the fallback code's text, then
    /// the classified error detail, then a generic reason. A missing key counts as 0.
    /// </summary>
    private static IosSamplingProviderStatus BuildProviderStatus(
        string providerName,
        IReadOnlyDictionary<string, double> counters,
        string nonZeroKey,
        string? disabledKey,
        string fallbackKey,
        string? errorDetail = null)
    {
        if (counters.TryGetValue(nonZeroKey, out double nonZeroValue) && nonZeroValue > 0)
        {
            return new IosSamplingProviderStatus(providerName, true, null, null);
        }

        if (disabledKey is not null && counters.TryGetValue(disabledKey, out double disabledValue) && disabledValue > 0)
        {
            return new IosSamplingProviderStatus(providerName, false, ClientInvariantResourceRuntime.Get(1622851758), null);
        }

        string? fallbackReason = FormatFallbackReason(counters.TryGetValue(fallbackKey, out double fallbackValue) ? fallbackValue : 0d);
        return new IosSamplingProviderStatus(providerName, false, fallbackReason ?? ClassifyErrorDetail(errorDetail) ?? ClientInvariantResourceRuntime.Get(1314635477), errorDetail);
    }

    private static string? FormatFallbackReason(double value)
    {
        // Values of 0 or below give null, 1 through 6 give fixed messages, and any other value,
        // such as 7 or 2.5, fills a format string using current-culture number formatting.
        return value switch
        {
            <= 0d => null,
            1d => ClientInvariantResourceRuntime.Get(1673687568),
            2d => ClientInvariantResourceRuntime.Get(1366038548),
            3d => ClientInvariantResourceRuntime.Get(1403263133),
            4d => ClientInvariantResourceRuntime.Get(1444777264),
            5d => ClientInvariantResourceRuntime.Get(1564885866),
            6d => ClientInvariantResourceRuntime.Get(1358451839),
            _ => string.Format(System.Globalization.CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1676281484), value),
        };
    }

    /// <summary>
    /// Case-insensitive substring checks run in order and the first match wins. Three of the
    /// results reuse the messages for fallback codes 3, 2 and 5, so a classified error reads the
    /// same as the matching code.
    /// </summary>
    private static string? ClassifyErrorDetail(string? errorDetail)
    {
        if (string.IsNullOrWhiteSpace(errorDetail))
        {
            return null;
        }

        if (errorDetail.Contains(ClientInvariantResourceRuntime.Get(1419053278), StringComparison.OrdinalIgnoreCase))
        {
            return ClientInvariantResourceRuntime.Get(1403263133);
        }

        if (errorDetail.Contains(ClientInvariantResourceRuntime.Get(1689700320), StringComparison.OrdinalIgnoreCase))
        {
            return ClientInvariantResourceRuntime.Get(1366038548);
        }

        if (errorDetail.Contains(ClientInvariantResourceRuntime.Get(1392964587), StringComparison.OrdinalIgnoreCase)
            || errorDetail.Contains(ClientInvariantResourceRuntime.Get(1644137436), StringComparison.OrdinalIgnoreCase))
        {
            return ClientInvariantResourceRuntime.Get(1392996893);
        }

        if (errorDetail.Contains(ClientInvariantResourceRuntime.Get(1672303812), StringComparison.OrdinalIgnoreCase)
            || errorDetail.Contains(ClientInvariantResourceRuntime.Get(1357624921), StringComparison.OrdinalIgnoreCase))
        {
            return ClientInvariantResourceRuntime.Get(1564885866);
        }

        return null;
    }
}
