/*
 * Turns a loosely typed sample payload of nested string-keyed dictionaries into an
 * IosMetricSnapshot, reading numbers defensively so that missing keys or unexpected types become
 * null instead of throwing. Both entry points read a total CPU reading, its CPU time and its
 * interval from one container entry. They scale the reading with NormalizeCpuPercent, pick a
 * per-core list through ReadCpuUsage's ordered fallbacks, and record raw values and lookup flags
 * into a string-to-double counter map. BuildSnapshot then adds one process entry's memory, wakeup
 * and switch counts when the process key resolves. TryBuildSnapshot instead reports failure when
 * no total CPU value could be scaled.
 */
using System.Text.RegularExpressions;
using ZalvaRel.Contracts.Resources;
using ZalvaRel.IosDeviceService.Sampling;

namespace Adapters;

internal static class IosMetricSnapshotBuilder
{
    /// <summary>
    /// Throws on a null payload or on a null, empty or whitespace process key. Other gaps in the
    /// payload yield nulls or skipped entries. The exceptions are the checked casts of the process
    /// id and of memory sizes, which throw OverflowException for values beyond int range.
    /// </summary>
    public static IosMetricSnapshot BuildSnapshot(IReadOnlyDictionary<string, object?> payload, string processKey)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentException.ThrowIfNullOrWhiteSpace(processKey);

        // Both maps compare keys ordinally. The first map collects raw CPU readings, lookup flags
        // and memory values; the second only ever receives a single marker entry.
        var gpuCounters = new Dictionary<string, double>(StringComparer.Ordinal);
        var diagnostics = new Dictionary<string, double>(StringComparer.Ordinal);
        // The total CPU reading, its CPU time and its interval all come from the same container
        // entry; only the interval falls back to a top-level key of the same name.
        var processTotalCpu = ReadCpuPercent(payload, ClientInvariantResourceRuntime.Get(1461540909), ClientInvariantResourceRuntime.Get(1540337291));
        var processCpuTimeNs = ReadInt64(payload, ClientInvariantResourceRuntime.Get(1461540909), ClientInvariantResourceRuntime.Get(1566021850));
        var processCpuIntervalNs = ReadInt64(payload, ClientInvariantResourceRuntime.Get(1461540909), ClientInvariantResourceRuntime.Get(1332931368))
            ?? ReadInt64(payload, ClientInvariantResourceRuntime.Get(1332931368));
        // The interval is the preferred divisor and the CPU time is the fallback; when neither is
        // positive, the effective total stays null.
        var effectiveProcessTotalCpu = NormalizeProcessTotalCpuPercent(processTotalCpu, processCpuTimeNs, processCpuIntervalNs);
        var cpu = ReadCpuUsage(payload);
        var cpuCorePercents = cpu.Values;
        // Raw inputs are recorded before the process lookup, so they reach the snapshot even when
        // the process entry is missing.
        AddKnownProcessDiagnostics(gpuCounters, processTotalCpu, processCpuTimeNs, processCpuIntervalNs, effectiveProcessTotalCpu);
        AddCpuUsageDiagnostics(gpuCounters, cpu);

        // A missing processes entry, a missing key or a non-dictionary value all take the early
        // path. That path returns only the total CPU and the counters gathered so far;
        // CpuCorePercents is not passed there, so it ends up null.
        var process = ResolveProcess(payload, processKey);
        if (process is null)
        {
            AddDiagnostics(payload, gpuCounters);
            return CreateSnapshot(gpuCounters, diagnostics, effectiveProcessTotalCpu);
        }

        var processPid = ReadInt64(process, ClientInvariantResourceRuntime.Get(1408999307));
        var processCpu = ReadDouble(process, ClientInvariantResourceRuntime.Get(1548745191));
        // Per-process CPU is scaled with the same interval and time values as the total, so both
        // readings share one divisor.
        var effectiveProcessCpu = NormalizeCpuPercent(processCpu, processCpuIntervalNs, processCpuTimeNs);
        // Memory values are read as bytes and converted to whole kilobytes.
        var residentKb = ReadMemoryKb(process, ClientInvariantResourceRuntime.Get(1618671747));
        var roleFootprintKb = ReadMemoryKb(process, ClientInvariantResourceRuntime.Get(1454503201));
        var peakFootprintKb = ReadMemoryKb(process, ClientInvariantResourceRuntime.Get(1687398335));
        var nativePrivateKb = ReadMemoryKb(process, ClientInvariantResourceRuntime.Get(1635976779));
        var physicalFootprintKb = ReadMemoryKb(process, ClientInvariantResourceRuntime.Get(1659296326));
        var wakeups = ReadInt64(process, ClientInvariantResourceRuntime.Get(1425050005));
        var contextSwitches = ReadInt64(process, ClientInvariantResourceRuntime.Get(1656968748));
        // These marker entries are set to 1 in both maps, the same pair that CreateSnapshot writes
        // on the other paths.
        gpuCounters[ClientInvariantResourceRuntime.Get(1472148945)] = 1;
        diagnostics[ClientInvariantResourceRuntime.Get(1636831618)] = 1;
        AddDiagnostics(payload, gpuCounters);
        // This overload takes the process entry and copies up to ten byte-valued memory fields
        // into the counters as kilobytes.
        AddKnownProcessDiagnostics(process, gpuCounters);
        AddExtraProcessDiagnostics(process, gpuCounters);
        if (residentKb.HasValue)
        {
            gpuCounters[ClientInvariantResourceRuntime.Get(1672504003)] = residentKb.Value;
        }
        // The scaled per-process CPU is stored only when both the reading and a positive divisor
        // exist.
        if (effectiveProcessCpu.HasValue)
        {
            gpuCounters[ClientInvariantResourceRuntime.Get(1491071466)] = effectiveProcessCpu.Value;
        }

        // Starts from what IosMetricSnapshot.Unavailable returns for two resource strings and
        // overrides fields with a with-expression. Unlike CreateSnapshot, this hands over the
        // local maps directly rather than copying them.
        return IosMetricSnapshot.Unavailable(
            ClientInvariantResourceRuntime.Get(1320353040),
            ClientInvariantResourceRuntime.Get(1547593216)) with
        {
            AppPid = processPid is null ? null : checked((int)processPid.Value),
            CpuProcessPercent = effectiveProcessCpu,
            CpuTotalPercent = effectiveProcessTotalCpu,
            CpuCorePercents = cpuCorePercents,
            MemoryPssKb = residentKb,
            MemoryNativeKb = residentKb,
            MemoryRssKb = roleFootprintKb,
            MemorySwapKb = physicalFootprintKb,
            MemoryUssKb = nativePrivateKb,
            MemoryVirtualKb = peakFootprintKb,
            Wakeups = wakeups,
            ContextSwitches = contextSwitches,
            GpuCounters = gpuCounters,
            Diagnostics = diagnostics
        };
    }

    /// <summary>
    /// Builds a snapshot from total CPU data alone, without any process entry. Returns false with a
    /// null snapshot when the total reading is absent or when neither the interval nor the CPU time
    /// is positive.
    /// </summary>
    public static bool TryBuildSnapshot(
        IReadOnlyDictionary<string, object?> payload,
        out IosMetricSnapshot? snapshot)
    {
        ArgumentNullException.ThrowIfNull(payload);

        var gpuCounters = new Dictionary<string, double>(StringComparer.Ordinal);
        var diagnostics = new Dictionary<string, double>(StringComparer.Ordinal);
        var processTotalCpu = ReadCpuPercent(payload, ClientInvariantResourceRuntime.Get(1461540909), ClientInvariantResourceRuntime.Get(1540337291));
        // Here both the CPU time and the interval fall back to top-level keys when the container
        // lacks them.
        var processCpuTimeNs = ReadInt64(payload, ClientInvariantResourceRuntime.Get(1461540909), ClientInvariantResourceRuntime.Get(1566021850))
            ?? ReadInt64(payload, ClientInvariantResourceRuntime.Get(1566021850));
        var processCpuIntervalNs = ReadInt64(payload, ClientInvariantResourceRuntime.Get(1461540909), ClientInvariantResourceRuntime.Get(1332931368))
            ?? ReadInt64(payload, ClientInvariantResourceRuntime.Get(1332931368));
        var effectiveProcessTotalCpu = NormalizeProcessTotalCpuPercent(processTotalCpu, processCpuTimeNs, processCpuIntervalNs);
        var cpu = ReadCpuUsage(payload);
        var cpuCorePercents = cpu.Values;
        AddKnownProcessDiagnostics(gpuCounters, processTotalCpu, processCpuTimeNs, processCpuIntervalNs, effectiveProcessTotalCpu);
        AddCpuUsageDiagnostics(gpuCounters, cpu);
        // Counters are filled before the null check; on failure they are discarded.
        AddDiagnostics(payload, gpuCounters);

        if (effectiveProcessTotalCpu is null)
        {
            snapshot = null;
            return false;
        }

        // Per-core values are passed here, so this path can carry CpuCorePercents.
        snapshot = CreateSnapshot(gpuCounters, diagnostics, effectiveProcessTotalCpu, cpuCorePercents);
        return true;
    }

    /// <summary>
    /// Looks up processKey inside the nested processes entry, using that dictionary's own comparer.
    /// A processes value or process value that is not a dictionary is treated the same as a missing
    /// one.
    /// </summary>
    private static IReadOnlyDictionary<string, object?>? ResolveProcess(
        IReadOnlyDictionary<string, object?> payload,
        string processKey)
    {
        if (!payload.TryGetValue(ClientInvariantResourceRuntime.Get(1697933401), out var processesValue) ||
            processesValue is not IReadOnlyDictionary<string, object?> processes)
        {
            return null;
        }

        return processes.TryGetValue(processKey, out var value)
            ? value as IReadOnlyDictionary<string, object?>
            : null;
    }

    /// <summary>
    /// Thin wrapper that fixes the argument order: the interval is the preferred divisor and the
    /// CPU time is the fallback.
    /// </summary>
    private static double? NormalizeProcessTotalCpuPercent(
        double? reportedProcessCpuPercent,
        long? cpuTimeNs,
        long? cpuIntervalNs)
    {
        return NormalizeCpuPercent(reportedProcessCpuPercent, cpuIntervalNs, cpuTimeNs);
    }

    /// <summary>
    /// Divides the reading by the first positive nanosecond count after capping the reading at
    /// count × 100, so a positive result never exceeds 100. Example: reading 250 with preferred 2
    /// gives min(250, 200) / 2 = 100. Reading 50 with preferred 0 and fallback 10 gives 50 / 10 =
    /// 5.
    /// </summary>
    private static double? NormalizeCpuPercent(
        double? reportedCpuPercent,
        long? preferredNs,
        long? fallbackNs)
    {
        if (reportedCpuPercent is null)
        {
            return null;
        }

        // The pattern "is > 0" is false for null, so null and non-positive counts both move on to
        // the next candidate.
        var intervalNs = preferredNs is > 0 ? preferredNs.Value : fallbackNs is > 0 ? fallbackNs.Value : 0L;
        if (intervalNs <= 0)
        {
            return null;
        }

        return Math.Min(reportedCpuPercent.Value, intervalNs * 100.0) / intervalNs;
    }

    /// <summary>
    /// Records the raw total-CPU inputs and two derived ratios. Each entry is written only when its
    /// inputs exist, so absent values stay absent rather than becoming 0.
    /// </summary>
    private static void AddKnownProcessDiagnostics(
        IDictionary<string, double> diagnostics,
        double? processCpuPercent,
        long? processCpuTimeNs,
        long? processCpuIntervalNs,
        double? processTotalCpuPercent)
    {
        if (processCpuPercent.HasValue)
        {
            diagnostics[ClientInvariantResourceRuntime.Get(1630723052)] = processCpuPercent.Value;
        }

        if (processCpuTimeNs.HasValue)
        {
            diagnostics[ClientInvariantResourceRuntime.Get(1622465884)] = processCpuTimeNs.Value;
        }

        if (processCpuIntervalNs.HasValue)
        {
            diagnostics[ClientInvariantResourceRuntime.Get(1656427044)] = processCpuIntervalNs.Value;
        }

        // Each ratio needs a denominator above 1, so counts of 0 and 1 are skipped. Example: a
        // reading of 40 with a CPU time of 8 gives 5.
        if (processCpuPercent.HasValue &&
            processCpuTimeNs.HasValue &&
            processCpuTimeNs.Value > 1)
        {
            diagnostics[ClientInvariantResourceRuntime.Get(1435936435)] = processCpuPercent.Value / processCpuTimeNs.Value;
        }

        if (processCpuPercent.HasValue &&
            processCpuIntervalNs.HasValue &&
            processCpuIntervalNs.Value > 1)
        {
            diagnostics[ClientInvariantResourceRuntime.Get(1481064047)] = processCpuPercent.Value / processCpuIntervalNs.Value;
        }

        if (processTotalCpuPercent.HasValue)
        {
            diagnostics[ClientInvariantResourceRuntime.Get(1327254790)] = processTotalCpuPercent.Value;
        }
    }

    /// <summary>
    /// Always writes all eight entries, even when no CPU list was found. Booleans become 1 or 0, a
    /// missing list gives a count of 0, and Source is ReadCpuUsage's code: 0 none, 1 or 2 top-level
    /// keys, 3 a nested list, 4 nested index-named keys.
    /// </summary>
    private static void AddCpuUsageDiagnostics(IDictionary<string, double> diagnostics, CpuSampleSet cpu)
    {
        diagnostics[ClientInvariantResourceRuntime.Get(1651448891)] = cpu.Values is { Count: > 0 } ? 1 : 0;
        diagnostics[ClientInvariantResourceRuntime.Get(1533897058)] = cpu.Values?.Count ?? 0;
        diagnostics[ClientInvariantResourceRuntime.Get(1678048883)] = cpu.Source;
        diagnostics[ClientInvariantResourceRuntime.Get(1475806530)] = cpu.TopLevelCpuCorePercentsPresent ? 1 : 0;
        diagnostics[ClientInvariantResourceRuntime.Get(1654875502)] = cpu.TopLevelPerCpuUsagePresent ? 1 : 0;
        diagnostics[ClientInvariantResourceRuntime.Get(1465156005)] = cpu.SystemCpuUsagePresent ? 1 : 0;
        diagnostics[ClientInvariantResourceRuntime.Get(1379606117)] = cpu.SystemPerCpuUsagePresent ? 1 : 0;
        diagnostics[ClientInvariantResourceRuntime.Get(1445325083)] = cpu.SystemCoreKeyCount;
    }

    /// <summary>
    /// Integer division truncates, so 1,500,000 bytes gives 1,464 KB. The checked cast throws
    /// OverflowException past int.MaxValue kilobytes, and non-integral values read as null.
    /// </summary>
    private static int? ReadMemoryKb(
        IReadOnlyDictionary<string, object?> values,
        string key)
    {
        var bytes = ReadInt64(values, key);
        return bytes is null ? null : checked((int)(bytes.Value / 1024L));
    }

    /// <summary>
    /// Maps ten byte-valued source keys of the process entry to kilobyte counter keys. Sources that
    /// are missing or not integral are skipped.
    /// </summary>
    private static void AddKnownProcessDiagnostics(
        IReadOnlyDictionary<string, object?> process,
        IDictionary<string, double> diagnostics)
    {
        AddMemoryKbDiagnostic(process, diagnostics, ClientInvariantResourceRuntime.Get(1618671747), ClientInvariantResourceRuntime.Get(1672504003));
        AddMemoryKbDiagnostic(process, diagnostics, ClientInvariantResourceRuntime.Get(1454503201), ClientInvariantResourceRuntime.Get(1639662786));
        AddMemoryKbDiagnostic(process, diagnostics, ClientInvariantResourceRuntime.Get(1687398335), ClientInvariantResourceRuntime.Get(1378888509));
        AddMemoryKbDiagnostic(process, diagnostics, ClientInvariantResourceRuntime.Get(1635976779), ClientInvariantResourceRuntime.Get(1542116073));
        AddMemoryKbDiagnostic(process, diagnostics, ClientInvariantResourceRuntime.Get(1659296326), ClientInvariantResourceRuntime.Get(1485289923));
        AddMemoryKbDiagnostic(process, diagnostics, ClientInvariantResourceRuntime.Get(1433981534), ClientInvariantResourceRuntime.Get(1413654863));
        AddMemoryKbDiagnostic(process, diagnostics, ClientInvariantResourceRuntime.Get(1622310165), ClientInvariantResourceRuntime.Get(1608357077));
        AddMemoryKbDiagnostic(process, diagnostics, ClientInvariantResourceRuntime.Get(1405709767), ClientInvariantResourceRuntime.Get(1663322295));
        AddMemoryKbDiagnostic(process, diagnostics, ClientInvariantResourceRuntime.Get(1582777744), ClientInvariantResourceRuntime.Get(1474516498));
        AddMemoryKbDiagnostic(process, diagnostics, ClientInvariantResourceRuntime.Get(1606000721), ClientInvariantResourceRuntime.Get(1364980215));
    }

    /// <summary>
    /// When the nested diagnostics entry is missing or is not a dictionary, nothing is added.
    /// Otherwise one byte value, two page counts and two plain integers are copied.
    /// </summary>
    private static void AddDiagnostics(
        IReadOnlyDictionary<string, object?> payload,
        IDictionary<string, double> diagnostics)
    {
        if (!payload.TryGetValue(ClientInvariantResourceRuntime.Get(1334263105), out var diagnosticsValue) ||
            diagnosticsValue is not IReadOnlyDictionary<string, object?> nested)
        {
            return;
        }

        AddMemoryKbDiagnostic(nested, diagnostics, ClientInvariantResourceRuntime.Get(1550004940), ClientInvariantResourceRuntime.Get(1341320363));
        AddPageKbDiagnostic(nested, diagnostics, ClientInvariantResourceRuntime.Get(1437539587), ClientInvariantResourceRuntime.Get(1362137474));
        AddPageKbDiagnostic(nested, diagnostics, ClientInvariantResourceRuntime.Get(1491937969), ClientInvariantResourceRuntime.Get(1367571481));
        AddNumericDiagnostic(nested, diagnostics, ClientInvariantResourceRuntime.Get(1694162608), ClientInvariantResourceRuntime.Get(1361597448));
        AddNumericDiagnostic(nested, diagnostics, ClientInvariantResourceRuntime.Get(1610659883), ClientInvariantResourceRuntime.Get(1626769366));
    }

    /// <summary>
    /// These three fields go through ReadDouble, so fractional values survive.
    /// </summary>
    private static void AddExtraProcessDiagnostics(
        IReadOnlyDictionary<string, object?> process,
        IDictionary<string, double> diagnostics)
    {
        AddNumberDiagnostic(process, diagnostics, ClientInvariantResourceRuntime.Get(1336039004), ClientInvariantResourceRuntime.Get(1359508431));
        AddNumberDiagnostic(process, diagnostics, ClientInvariantResourceRuntime.Get(1492016761), ClientInvariantResourceRuntime.Get(1422488336));
        AddNumberDiagnostic(process, diagnostics, ClientInvariantResourceRuntime.Get(1599176932), ClientInvariantResourceRuntime.Get(1477946234));
    }

    /// <summary>
    /// A missing value leaves any existing entry under targetKey untouched.
    /// </summary>
    private static void AddMemoryKbDiagnostic(
        IReadOnlyDictionary<string, object?> values,
        IDictionary<string, double> diagnostics,
        string sourceKey,
        string targetKey)
    {
        var kilobytes = ReadMemoryKb(values, sourceKey);
        if (kilobytes is not null)
        {
            diagnostics[targetKey] = kilobytes.Value;
        }
    }

    /// <summary>
    /// Treats the source as a count of 16384-byte pages: 10 pages give 163,840 bytes, that is 160
    /// KB. The multiplication is checked and throws OverflowException if it overflows long.
    /// </summary>
    private static void AddPageKbDiagnostic(
        IReadOnlyDictionary<string, object?> values,
        IDictionary<string, double> diagnostics,
        string sourceKey,
        string targetKey)
    {
        var pages = ReadInt64(values, sourceKey);
        if (pages is not null)
        {
            diagnostics[targetKey] = checked(pages.Value * 16384L) / 1024d;
        }
    }

    /// <summary>
    /// Goes through ReadInt64, so a floating-point source is skipped rather than truncated.
    /// </summary>
    private static void AddNumericDiagnostic(
        IReadOnlyDictionary<string, object?> values,
        IDictionary<string, double> diagnostics,
        string sourceKey,
        string targetKey)
    {
        var value = ReadInt64(values, sourceKey);
        if (value is not null)
        {
            diagnostics[targetKey] = value.Value;
        }
    }

    /// <summary>
    /// Same as AddNumericDiagnostic, but it accepts every type from byte through decimal.
    /// </summary>
    private static void AddNumberDiagnostic(
        IReadOnlyDictionary<string, object?> values,
        IDictionary<string, double> diagnostics,
        string sourceKey,
        string targetKey)
    {
        var value = ReadDouble(values, sourceKey);
        if (value is not null)
        {
            diagnostics[targetKey] = value.Value;
        }
    }

    /// <summary>
    /// Looks one level down; the container must itself be a string-keyed read-only dictionary,
    /// otherwise the result is null.
    /// </summary>
    private static double? ReadCpuPercent(
        IReadOnlyDictionary<string, object?> values,
        string containerKey,
        string key)
    {
        return values.TryGetValue(containerKey, out var containerValue) &&
            containerValue is IReadOnlyDictionary<string, object?> container
                ? ReadDouble(container, key)
                : null;
    }

    private static long? ReadInt64(
        IReadOnlyDictionary<string, object?> values,
        string containerKey,
        string key)
    {
        return values.TryGetValue(containerKey, out var containerValue) &&
            containerValue is IReadOnlyDictionary<string, object?> container
                ? ReadInt64(container, key)
                : null;
    }

    /// <summary>
    /// Widens the listed numeric types to double. Strings, unsigned integers and other types yield
    /// null and are never parsed. Decimal needs an explicit cast because it has no implicit
    /// conversion to double.
    /// </summary>
    private static double? ReadDouble(
        IReadOnlyDictionary<string, object?> values,
        string key)
    {
        if (!values.TryGetValue(key, out var value) || value is null)
        {
            return null;
        }

        return value switch
        {
            byte typed => typed,
            short typed => typed,
            int typed => typed,
            long typed => typed,
            float typed => typed,
            double typed => typed,
            decimal typed => (double)typed,
            _ => null
        };
    }

    /// <summary>
    /// Accepts only byte, short, int and long, so a boxed double such as 3.0 reads as null here.
    /// </summary>
    private static long? ReadInt64(
        IReadOnlyDictionary<string, object?> values,
        string key)
    {
        if (!values.TryGetValue(key, out var value) || value is null)
        {
            return null;
        }

        return value switch
        {
            byte typed => typed,
            short typed => typed,
            int typed => typed,
            long typed => typed,
            _ => null
        };
    }

    /// <summary>
    /// Stamps the marker entries, then copies both maps into new ordinal dictionaries, so later
    /// changes by the caller do not reach the snapshot.
    /// </summary>
    private static IosMetricSnapshot CreateSnapshot(
        IDictionary<string, double> gpuCounters,
        IDictionary<string, double> diagnostics,
        double? totalCpu,
        IReadOnlyList<double>? cpuCorePercents = null)
    {
        gpuCounters[ClientInvariantResourceRuntime.Get(1472148945)] = 1;
        diagnostics[ClientInvariantResourceRuntime.Get(1636831618)] = 1;
        return IosMetricSnapshot.Unavailable(
            ClientInvariantResourceRuntime.Get(1320353040),
            ClientInvariantResourceRuntime.Get(1547593216)) with
        {
            CpuTotalPercent = totalCpu,
            CpuCorePercents = cpuCorePercents,
            GpuCounters = new Dictionary<string, double>(gpuCounters, StringComparer.Ordinal),
            Diagnostics = new Dictionary<string, double>(diagnostics, StringComparer.Ordinal)
        };
    }

    /// <summary>
    /// Tries CPU list sources in a fixed order and returns the first non-empty one with a code. It
    /// checks six top-level keys (code 1 for the first, 2 for the rest), then five of those keys
    /// inside the container entry (code 3), then that container's index-named keys (code 4).
    /// </summary>
    private static CpuSampleSet ReadCpuUsage(IReadOnlyDictionary<string, object?> payload)
    {
        var hasTopLevelCpuCorePercents = payload.ContainsKey(ClientInvariantResourceRuntime.Get(1354883038));
        var hasTopLevelPerCpuUsage = payload.ContainsKey(ClientInvariantResourceRuntime.Get(1526509881));

        foreach (var (sourceKey, source) in new[]
        {
            (ClientInvariantResourceRuntime.Get(1354883038), 1),
            (ClientInvariantResourceRuntime.Get(1526509881), 2),
            (ClientInvariantResourceRuntime.Get(1655596901), 2),
            (ClientInvariantResourceRuntime.Get(1514931696), 2),
            (ClientInvariantResourceRuntime.Get(1626301392), 2),
            (ClientInvariantResourceRuntime.Get(1605421977), 2)
        })
        {
            // A key holding an empty or wholly non-numeric list is passed over, so a later source
            // can still win.
            if (payload.TryGetValue(sourceKey, out var sourceValue) &&
                ReadNumericArray(sourceValue) is { Count: > 0 } values)
            {
                return new CpuSampleSet(
                    values,
                    source,
                    hasTopLevelCpuCorePercents,
                    hasTopLevelPerCpuUsage,
                    payload.ContainsKey(ClientInvariantResourceRuntime.Get(1461540909)),
                    false,
                    0);
            }
        }

        // This is the same container that holds the total CPU reading; without it the result has
        // no values and source 0.
        if (!payload.TryGetValue(ClientInvariantResourceRuntime.Get(1461540909), out var processValue) ||
            processValue is not IReadOnlyDictionary<string, object?> process)
        {
            return new CpuSampleSet(null, 0, hasTopLevelCpuCorePercents, hasTopLevelPerCpuUsage, false, false, 0);
        }

        var systemCpuUsagePresent = process.ContainsKey(ClientInvariantResourceRuntime.Get(1526509881));

        foreach (var sourceKey in new[]
        {
            ClientInvariantResourceRuntime.Get(1526509881),
            ClientInvariantResourceRuntime.Get(1655596901),
            ClientInvariantResourceRuntime.Get(1514931696),
            ClientInvariantResourceRuntime.Get(1626301392),
            ClientInvariantResourceRuntime.Get(1605421977)
        })
        {
            if (process.TryGetValue(sourceKey, out var sourceValue) &&
                ReadNumericArray(sourceValue) is { Count: > 0 } values)
            {
                return new CpuSampleSet(values, 3, hasTopLevelCpuCorePercents, hasTopLevelPerCpuUsage, true, systemCpuUsagePresent, 0);
            }
        }

        // As a last resort, keys of the container that parse as core indexes are ordered by index,
        // and non-numeric values are dropped. This is the only path where the key count is
        // nonzero.
        var objectKeyPerCpu = process
            .Where(entry => TryParseCpuCoreIndex(entry.Key, out _))
            .OrderBy(entry =>
            {
                _ = TryParseCpuCoreIndex(entry.Key, out var index);
                return index;
            })
            .Select(entry => ReadDouble(entry.Value))
            .Where(value => value.HasValue)
            .Select(value => value!.Value)
            .ToArray();

        return new CpuSampleSet(
            objectKeyPerCpu.Length > 0 ? objectKeyPerCpu : null,
            objectKeyPerCpu.Length > 0 ? 4 : 0,
            hasTopLevelCpuCorePercents,
            hasTopLevelPerCpuUsage,
            true,
            systemCpuUsagePresent,
            objectKeyPerCpu.Length);
    }

    /// <summary>
    /// Elements must be boxed objects. A double[] or List&lt;double&gt; matches no branch, because
    /// variance does not apply to value types, and yields null.
    /// </summary>
    private static IReadOnlyList<double>? ReadNumericArray(object? value)
    {
        if (value is IReadOnlyList<object?> typedList)
        {
            return ReadNumericArray(typedList);
        }

        if (value is IEnumerable<object?> enumerable)
        {
            // Arbitrary sequences are materialized once so the list overload can size its result.
            return ReadNumericArray(enumerable.ToArray());
        }

        if (value is IReadOnlyDictionary<string, object?> typedDictionary)
        {
            return ReadIndexedNumericDictionary(typedDictionary);
        }

        // Types that expose only the mutable dictionary interface are copied into an ordinal
        // Dictionary to reuse the read-only path.
        if (value is IDictionary<string, object?> dictionary)
        {
            return ReadIndexedNumericDictionary(new Dictionary<string, object?>(dictionary, StringComparer.Ordinal));
        }

        return null;
    }

    /// <summary>
    /// Keeps one slot per element, and non-numeric elements become 0 so positions still line up;
    /// for example, [null, 12.5, "x"] gives [0, 12.5, 0]. Returns null when no element is numeric.
    /// </summary>
    private static IReadOnlyList<double>? ReadNumericArray(IReadOnlyList<object?> values)
    {
        var result = new List<double>(values.Count);
        var hasValue = false;

        foreach (var value in values)
        {
            double? valueAsDouble;
            // Dictionary elements are probed under six keys in order, the first being the key used
            // for the total CPU reading, and last through their first index-named numeric entry.
            if (value is IReadOnlyDictionary<string, object?> entry)
            {
                valueAsDouble =
                    ReadDouble(entry, ClientInvariantResourceRuntime.Get(1540337291)) ??
                    ReadDouble(entry, ClientInvariantResourceRuntime.Get(1526171231)) ??
                    ReadDouble(entry, ClientInvariantResourceRuntime.Get(1504590751)) ??
                    ReadDouble(entry, ClientInvariantResourceRuntime.Get(1307221780)) ??
                    ReadDouble(entry, ClientInvariantResourceRuntime.Get(1685679179)) ??
                    ReadDouble(entry, ClientInvariantResourceRuntime.Get(1589016373)) ??
                    ReadFirstCpuCorePercentInDictionary(entry);
            }
            else
            {
                valueAsDouble = ReadDouble(value);
            }

            if (valueAsDouble is not null)
            {
                hasValue = true;
                result.Add(valueAsDouble.Value);
            }
            else
            {
                result.Add(0);
            }
        }

        return hasValue ? result : null;
    }

    /// <summary>
    /// Keeps index-named keys that have numeric values, sorted by parsed index. Gaps close up, so
    /// {"2": 30, "0": 10, "1": "busy"} gives [10, 30]. OrderBy is stable, so keys that parse to the
    /// same index keep their enumeration order.
    /// </summary>
    private static IReadOnlyList<double>? ReadIndexedNumericDictionary(
        IReadOnlyDictionary<string, object?> values)
    {
        var result = values
            .Where(entry => TryParseCpuCoreIndex(entry.Key, out _))
            .OrderBy(entry =>
            {
                _ = TryParseCpuCoreIndex(entry.Key, out var index);
                return index;
            })
            .Select(entry => ReadDouble(entry.Value))
            .Where(value => value.HasValue)
            .Select(value => value!.Value)
            .ToArray();

        return result.Length > 0 ? result : null;
    }

    /// <summary>
    /// Returns the first qualifying entry in the dictionary's enumeration order, which is not
    /// necessarily the lowest index.
    /// </summary>
    private static double? ReadFirstCpuCorePercentInDictionary(
        IReadOnlyDictionary<string, object?> values)
    {
        foreach (var entry in values)
        {
            if (TryParseCpuCoreIndex(entry.Key, out _) &&
                ReadDouble(entry.Value) is { } value)
            {
                return value;
            }
        }

        return null;
    }

    /// <summary>
    /// Tries int.TryParse first, which accepts a sign and surrounding whitespace, so "-1" gives -1.
    /// Otherwise the resource pattern is matched case-insensitively, and its first group must parse
    /// as an integer. On failure, index is 0.
    /// </summary>
    private static bool TryParseCpuCoreIndex(string key, out int index)
    {
        index = 0;
        if (int.TryParse(key, out index))
        {
            return true;
        }

        var match = Regex.Match(key, ClientInvariantResourceRuntime.Get(1593500206), RegexOptions.IgnoreCase);
        return match.Success && int.TryParse(match.Groups[1].Value, out index);
    }

    /// <summary>
    /// Object counterpart of the keyed ReadDouble, used for list elements and dictionary values.
    /// </summary>
    private static double? ReadDouble(object? value)
    {
        return value switch
        {
            byte typed => typed,
            short typed => typed,
            int typed => typed,
            long typed => typed,
            float typed => typed,
            double typed => typed,
            decimal typed => (double)typed,
            _ => null
        };
    }

    /// <summary>
    /// Values is null when nothing numeric was found. The two System flags are filled positionally:
    /// the first records whether the container exists, the second whether it holds the first nested
    /// list key.
    /// </summary>
    private readonly record struct CpuSampleSet(
        IReadOnlyList<double>? Values,
        int Source,
        bool TopLevelCpuCorePercentsPresent,
        bool TopLevelPerCpuUsagePresent,
        bool SystemCpuUsagePresent,
        bool SystemPerCpuUsagePresent,
        int SystemCoreKeyCount);
}
