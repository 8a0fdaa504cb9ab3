/*
 * Computes semantic GPU metrics on Windows by loading a native metrics library and feeding it
 * counter values that were sampled elsewhere. The outer resolver keeps one warm native session per
 * normalized GPU name under a lock, and replaces it when a different GPU is requested.
 * NativeMetricsLibrary opens that session, builds a catalog of metrics that pass a probe
 * evaluation, and reads each metric's input records into unmanaged memory. Resolve writes the
 * caller's normalized counter values into those records, works out the calculation period, asks
 * the library for the value, and replaces non-finite results with 0. Every public entry point
 * swallows exceptions and returns an empty result.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using App.Counters;
using App.Sampling;
using ZalvaRel.Contracts.Messages;
using ZalvaRel.Contracts.Resources;

namespace ZalvaRel.Infrastructure.Android.GpuCounters.PerfSemantic;

public sealed class WindowsMetricsApiDynamicSemanticResolver : IAdrenoDynamicSemanticResolver, IDisposable
{
    /// <summary>
    /// Size in bytes of one input record returned by the native query call. ReadMetricRecords
    /// allocates count times this and walks entries at this step, so it must match the library's
    /// record layout.
    /// </summary>
    private const int AdrenoSubCounterStride = 72;

    /// <summary>
    /// Guards _warmSession and _warmedGpuName, and serializes every native call made through the
    /// session, since all public methods reach the session inside this lock.
    /// </summary>
    private readonly object _gate = new();
    private readonly PerfSemanticRuntime _runtime;

    /// <summary>
    /// The single cached native session, paired with _warmedGpuName. Both are replaced together in
    /// GetSessionLocked and cleared together in Dispose.
    /// </summary>
    private NativeMetricsLibrary? _warmSession;
    private string? _warmedGpuName;

    public WindowsMetricsApiDynamicSemanticResolver(PerfSemanticRuntime runtime)
    {
        _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
    }

    /// <summary>
    /// True only on Windows when the runtime reports the native library as available. Every query
    /// method returns an empty result while this is false.
    /// </summary>
    public bool IsEnabled => OperatingSystem.IsWindows() && _runtime.IsAvailable;

    /// <summary>
    /// Optional sink for skip and substitution messages from Resolve. It is read once per Resolve
    /// call and passed into ResolveSession.
    /// </summary>
    public Action<string>? DiagnosticTrace
    {
        get;
        set;
    }

    /// <summary>
    /// Reports whether a session for this GPU already has its metric catalog built. A session that
    /// opened but has not yet enumerated metrics counts as not warm.
    /// </summary>
    public bool HasSession(string? gpuName)
    {
        if (!IsEnabled)
            return false;

        var normalizedGpu = AdrenoGpuIdentityResolver.Normalize(gpuName);

        lock (_gate)
        {
            return _warmSession is not null
                && _warmSession.IsWarm
                && string.Equals(_warmedGpuName, normalizedGpu, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Building the catalog through GetSupportedMetrics is what makes the session warm, so
    /// HasSession returns true after this succeeds.
    /// </summary>
    public void Warmup(string? gpuName)
    {
        GetSupportedMetrics(gpuName);
    }

    /// <summary>
    /// Returns the probe-filtered catalog as counters with value 0. It is used to advertise which
    /// metrics exist before any samples are taken.
    /// </summary>
    public IReadOnlyList<GpuSemanticCounter> GetSupportedMetrics(string? gpuName)
    {
        if (!IsEnabled)
            return [];

        try
        {
            lock (_gate)
            {
                var session = GetSessionLocked(gpuName);
                return session is null
                    ? []
                    : session.EnumerateMetrics()
                        .Select(metric => new GpuSemanticCounter(
                            metric.Category,
                            metric.DisplayName,
                            Value: 0,
                            metric.Unit,
                            metric.MetricKey,
                            metric.RawCounter,
                            ClientInvariantResourceRuntime.Get(MessageIds.SemanticSourceSnapdragonProfiler)))
                        .ToArray();
            }
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Returns the sorted, de-duplicated request specs for every input coordinate of every metric
    /// the library reports as existing. Unlike the catalog, this list is not filtered by the probe
    /// evaluation.
    /// </summary>
    public IReadOnlyList<string> GetRequiredCounterRequestSpecs(string? gpuName)
    {
        if (!IsEnabled)
            return [];

        try
        {
            lock (_gate)
            {
                var session = GetSessionLocked(gpuName);
                return session?.ListCounterNames() ?? [];
            }
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Maps each cataloged metric key to its own sorted, distinct request specs. Only metrics that
    /// passed the probe appear, because the map is built from EnumerateMetrics.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyList<string>> GetMetricRequestSpecs(string? gpuName)
    {
        if (!IsEnabled)
            return new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);

        try
        {
            lock (_gate)
            {
                var session = GetSessionLocked(gpuName);
                return session?.MapMetricSpecs()
                    ?? new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
            }
        }
        catch
        {
            return new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Evaluates every cataloged metric from one sampling interval. normalizedCounters is keyed by
    /// coordinate strings in the form ReadMetricRecords produces.
    /// </summary>
    public IReadOnlyList<GpuSemanticCounter> Resolve(
        string? gpuName,
        IReadOnlyDictionary<string, double> normalizedCounters,
        double elapsedSeconds)
    {
        ArgumentNullException.ThrowIfNull(normalizedCounters);

        // An empty counter set or a non-positive interval gives nothing to evaluate, so the native
        // session is not even created.
        if (!IsEnabled || normalizedCounters.Count is 0 || elapsedSeconds <= 0)
            return [];

        try
        {
            lock (_gate)
            {
                var session = GetSessionLocked(gpuName);
                return session is null
                    ? []
                    : ResolveSession(
                        session,
                        normalizedCounters,
                        elapsedSeconds,
                        DiagnosticTrace);
            }
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Must be called with _gate held. It returns the cached session when the normalized GPU name
    /// matches exactly, and otherwise disposes it and creates a new one.
    /// </summary>
    private NativeMetricsLibrary? GetSessionLocked(string? gpuName)
    {
        var normalizedGpu = AdrenoGpuIdentityResolver.Normalize(gpuName);

        if (_warmSession is not null
            && string.Equals(_warmedGpuName, normalizedGpu, StringComparison.Ordinal))
        {
            return _warmSession;
        }

        _warmSession?.Dispose();
        _warmSession = NativeMetricsLibrary.Create(_runtime.DllPath, normalizedGpu);
        // When creation fails the name is cleared as well, so the next call tries to create the
        // session again instead of returning null from the cache.
        _warmedGpuName = _warmSession is null ? null : normalizedGpu;
        return _warmSession;
    }

    /// <summary>
    /// Processes each metric in its own freshly read record buffer, so values written for one
    /// metric never leak into another. A metric is skipped when an input is missing, the period is
    /// invalid, or the library returns no value.
    /// </summary>
    private static IReadOnlyList<GpuSemanticCounter> ResolveSession(
        NativeMetricsLibrary session,
        IReadOnlyDictionary<string, double> normalizedCounters,
        double elapsedSeconds,
        Action<string>? diagnosticTrace)
    {
        var results = new List<GpuSemanticCounter>();
        // Caps trace output at 24 messages per call. The post-decrement test lets exactly the
        // first 24 skip or substitution messages through and silences the rest.
        var remainingDiagnostics = 24;

        foreach (var metric in session.EnumerateMetrics())
        {
            // Each metric gets its own unmanaged buffer, which must be disposed on every path
            // below once it has been used.
            var buffer = session.ReadMetricRecords(metric.MetricKey);
            if (buffer.Count == 0)
                continue;

            var complete = true;
            List<string>? missingCoordinates = null;

            using (var enumerator = buffer.GetRecordEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    var record = enumerator.Current;
                    if (!normalizedCounters.TryGetValue(record.Coordinate, out var counterValue))
                    {
                        complete = false;
                        (missingCoordinates ??= []).Add(record.Coordinate);
                        // Evaluation stops at the first missing coordinate, so missingCoordinates
                        // never holds more than one entry.
                        break;
                    }

                    // Stores the sampled value as raw double bits in the first 8 bytes of the
                    // record entry, where the native compute call expects its input.
                    Marshal.WriteInt64(
                        record.Buffer,
                        0,
                        BitConverter.DoubleToInt64Bits(counterValue));
                }
            }

            if (!complete)
            {
                if (diagnosticTrace is not null && remainingDiagnostics-- > 0)
                {
                    diagnosticTrace(string.Format(
                        CultureInfo.CurrentCulture,
                        ClientInvariantResourceRuntime.Get(MessageIds.SemanticSkippedMissingInputFormat),
                        metric.MetricKey,
                        SamplePreview(missingCoordinates)));
                }

                buffer.Dispose();
                continue;
            }

            // The period is elapsedSeconds for ordinary metrics and is scaled by a cycle count for
            // the current-clock-frequency metric. TryGetCalculationDuration explains the scaling.
            if (!TryGetCalculationDuration(
                metric.MetricKey,
                normalizedCounters,
                elapsedSeconds,
                out var calculationDurationSeconds))
            {
                if (diagnosticTrace is not null && remainingDiagnostics-- > 0)
                {
                    diagnosticTrace(string.Format(
                        CultureInfo.CurrentCulture,
                        ClientInvariantResourceRuntime.Get(MessageIds.SemanticSkippedInvalidDurationFormat),
                        metric.MetricKey,
                        elapsedSeconds));
                }

                buffer.Dispose();
                continue;
            }

            var value = session.ComputeMetricValue(metric.MetricKey, buffer, calculationDurationSeconds);
            // The buffer is released immediately after evaluation, since nothing after this point
            // reads the record memory.
            buffer.Dispose();

            if (!value.HasValue)
            {
                if (diagnosticTrace is not null && remainingDiagnostics-- > 0)
                {
                    diagnosticTrace(string.Format(
                        CultureInfo.CurrentCulture,
                        ClientInvariantResourceRuntime.Get(MessageIds.SemanticSkippedApiReturnedNoValueFormat),
                        metric.MetricKey,
                        calculationDurationSeconds));
                }

                continue;
            }

            var metricValue = value.Value;
            // Non-finite results are still reported, but as 0 with a trace, so consumers always
            // get a finite number for every metric that produced a value.
            if (double.IsNaN(metricValue) || double.IsInfinity(metricValue))
            {
                if (diagnosticTrace is not null && remainingDiagnostics-- > 0)
                {
                    var category = double.IsNaN(metricValue)
                        ? ClientInvariantResourceRuntime.Get(MessageIds.SemanticNanCategory)
                        : ClientInvariantResourceRuntime.Get(MessageIds.SemanticInfinityCategory);

                    diagnosticTrace(string.Format(
                        CultureInfo.CurrentCulture,
                        ClientInvariantResourceRuntime.Get(MessageIds.SemanticSubstitutedNonFiniteValueFormat),
                        metric.MetricKey,
                        category,
                        calculationDurationSeconds));
                }

                metricValue = 0;
            }

            results.Add(new GpuSemanticCounter(
                metric.Category,
                metric.DisplayName,
                metricValue,
                metric.Unit,
                metric.MetricKey,
                metric.RawCounter,
                ClientInvariantResourceRuntime.Get(MessageIds.SemanticSourceSnapdragonProfiler)));

            // A metric whose key ends with the per-sample suffix is added a second time under the
            // key with the suffix removed. Both entries carry the same value, so lookups by either
            // key succeed.
            if (metric.MetricKey.EndsWith(
                    ClientInvariantResourceRuntime.Get(MessageIds.SemanticPerSampleSuffix),
                    StringComparison.Ordinal))
            {
                results.Add(new GpuSemanticCounter(
                    metric.Category,
                    metric.DisplayName,
                    metricValue,
                    metric.Unit,
                    metric.MetricKey[..^ClientInvariantResourceRuntime.Get(MessageIds.SemanticPerSampleSuffix).Length],
                    metric.RawCounter,
                    ClientInvariantResourceRuntime.Get(MessageIds.SemanticSourceSnapdragonProfiler)));
            }
        }

        return results;
    }

    /// <summary>
    /// Formats missing coordinates for a trace message, joined with the resource separator. Any
    /// coordinate that has a mapped raw counter name is shown paired with that name.
    /// </summary>
    private static string SamplePreview(IReadOnlyList<string>? coordinates)
    {
        if (coordinates is null || coordinates.Count is 0)
            return ClientInvariantResourceRuntime.Get(MessageIds.SemanticMissingCoordinateFallback);

        return string.Join(
            ClientInvariantResourceRuntime.Get(MessageIds.SemanticCoordinateSeparator),
            coordinates.Select(
                coordinate => AdrenoCounterNames.TryGetMappedName(coordinate, out var raw)
                    ? string.Format(
                          CultureInfo.CurrentCulture,
                          ClientInvariantResourceRuntime.Get(MessageIds.SemanticRawPeriodicCounterPairFormat),
                          coordinate,
                          raw)
                    : coordinate));
    }

    /// <summary>
    /// Works out the period passed to the native compute call. Ordinary metrics use elapsedSeconds
    /// unchanged. The current-clock-frequency metric uses cycles × 1000 × elapsedSeconds; for
    /// example, 2,000,000 cycles over 0.5 s gives 1,000,000,000. It returns false, with 0 as the
    /// duration, when the interval or the cycle count is not positive.
    /// </summary>
    internal static bool TryGetCalculationDuration(
        string metricKey,
        IReadOnlyDictionary<string, double> normalizedCounters,
        double elapsedSeconds,
        out double calculationDurationSeconds)
    {
        // This is set first so the ordinary-metric path can return directly with the duration
        // already assigned.
        calculationDurationSeconds = elapsedSeconds;

        if (!string.Equals(
                metricKey,
                ClientInvariantResourceRuntime.Get(MessageIds.AdrenoSemanticCurrentClockFrequencyKey),
                StringComparison.Ordinal))
        {
            return elapsedSeconds > 0;
        }

        if (elapsedSeconds <= 0)
        {
            calculationDurationSeconds = 0;
            return false;
        }

        var intervalLength = ResolveCurrentClockDivisor(normalizedCounters);
        if (intervalLength is null or <= 0)
        {
            calculationDurationSeconds = 0;
            return false;
        }

        calculationDurationSeconds =
            intervalLength.Value * 1000d * elapsedSeconds;
        return calculationDurationSeconds > 0;
    }

    /// <summary>
    /// Returns the cycle count used to scale the clock-frequency period. The hardware cycles
    /// counter takes precedence over the total cycles counter, and null means neither is present
    /// with a positive value.
    /// </summary>
    private static double? ResolveCurrentClockDivisor(
        IReadOnlyDictionary<string, double> normalizedCounters)
    {
        // Use the hardware interval only when its element has measured cycles.
        if (normalizedCounters.TryGetValue(
                ClientInvariantResourceRuntime.Get(MessageIds.AdrenoCounterNameCyclesHw),
                out var hardwareCycles)
            && hardwareCycles > 0)
            return hardwareCycles;

        // Falls back to the total cycles counter when the hardware counter is absent or not
        // positive.
        if (normalizedCounters.TryGetValue(
                ClientInvariantResourceRuntime.Get(MessageIds.AdrenoCounterNameCycles),
                out var totalCycles)
            && totalCycles > 0)
            return totalCycles;

        return null;
    }

    /// <summary>
    /// Releases the cached session under the lock, so it cannot be disposed while another thread is
    /// calling into it.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            _warmSession?.Dispose();
            _warmSession = null;
            _warmedGpuName = null;
        }
    }

    /// <summary>
    /// Resource ids that ClientInvariantResourceRuntime.Get turns into strings at runtime. These
    /// include native export names, session-name and request-spec formats, counter names, and trace
    /// message formats.
    /// </summary>
    private static class MessageIds
    {
        public const int SemanticSourceSnapdragonProfiler = 1411717185;
        public const int SemanticSkippedMissingInputFormat = 1345091621;
        public const int SemanticSkippedInvalidDurationFormat = 1564636232;
        public const int SemanticSkippedApiReturnedNoValueFormat = 1376605519;
        public const int SemanticNanCategory = 1635736785;
        public const int SemanticInfinityCategory = 1620847989;
        public const int SemanticSubstitutedNonFiniteValueFormat = 1498096495;
        public const int SemanticPerSampleSuffix = 1493559371;
        public const int SemanticMissingCoordinateFallback = 1566581133;
        public const int SemanticCoordinateSeparator = 1303886568;
        public const int SemanticRawPeriodicCounterPairFormat = 1655162245;
        public const int AdrenoSemanticCurrentClockFrequencyKey = 1435373406;
        public const int AdrenoCounterNameCyclesHw = 1600027035;
        public const int AdrenoCounterNameCycles = 1535368158;
        public const int MetricsOpenSessionExport = 1542279193;
        public const int MetricsCloseSessionExport = 1526503914;
        public const int MetricsMetricExistsExport = 1665591892;
        public const int MetricsQueryRecordsExport = 1627806203;
        public const int MetricsGetCoordinateIndexExport = 1639059578;
        public const int MetricsComputeMetricExport = 1560998524;
        public const int SemanticCoordinateTypeFormat = 1477828337;
        public const int AdrenoNamePrefix = 1349420109;
        public const int AdrenoGpuSessionNameFormat = 1327246166;
        public const int AdrenoModernGpuSessionNameFormat = 1636713941;
        public const int RequestSpecCoordinatePrefix = 1344971856;
        public const int RequestSpecFallbackFormat = 1526997500;
        public const int RequestSpecSeparator = 1309229043;
        public const int RequestSpecFormat = 1408918931;
    }

    /// <summary>
    /// Owns a loaded native library handle together with one open session handle. It binds the six
    /// exports it calls and frees both handles in Dispose.
    /// </summary>
    private sealed class NativeMetricsLibrary : IDisposable
    {
        /// <summary>
        /// Offsets inside one record entry: an int byte offset at 8 and a pointer to coordinate
        /// data at 40. The first 8 bytes of the entry receive the input value.
        /// </summary>
        private const int ByteOffsetFieldOffset = 8;
        private const int CoordinatePointerFieldOffset = 40;
        private const int HResultSuccess = 0;

        private readonly nint _library;
        private readonly string _libraryPath;
        private readonly OpenSessionDelegate _openSession;
        private readonly CloseSessionDelegate _closeSession;
        private readonly MetricExistsDelegate _metricExists;
        private readonly QueryRecordsDelegate _queryRecords;
        private readonly GetCoordinateIndexDelegate _getCoordinateIndex;
        private readonly ComputeMetricDelegate _computeMetric;

        /// <summary>
        /// The metric catalog, built once by EnumerateMetrics. Its being non-null is what IsWarm
        /// reports.
        /// </summary>
        private IReadOnlyList<MetricDefinition>? _catalog;
        private nint _handle;

        private NativeMetricsLibrary(nint library, string libraryPath)
        {
            _library = library;
            _libraryPath = libraryPath;

            // NativeLibrary.GetExport throws when an export is missing. Create catches that and
            // frees the library, so a session object is never returned with partially bound
            // delegates.
            _openSession = GetExport<OpenSessionDelegate>(library, ClientInvariantResourceRuntime.Get(MessageIds.MetricsOpenSessionExport));
            _closeSession = GetExport<CloseSessionDelegate>(library, ClientInvariantResourceRuntime.Get(MessageIds.MetricsCloseSessionExport));
            _metricExists = GetExport<MetricExistsDelegate>(library, ClientInvariantResourceRuntime.Get(MessageIds.MetricsMetricExistsExport));
            _queryRecords = GetExport<QueryRecordsDelegate>(library, ClientInvariantResourceRuntime.Get(MessageIds.MetricsQueryRecordsExport));
            _getCoordinateIndex = GetExport<GetCoordinateIndexDelegate>(library, ClientInvariantResourceRuntime.Get(MessageIds.MetricsGetCoordinateIndexExport));
            _computeMetric = GetExport<ComputeMetricDelegate>(library, ClientInvariantResourceRuntime.Get(MessageIds.MetricsComputeMetricExport));
        }

        /// <summary>
        /// Returns a session only if the library loads, every export binds, and a session opens for
        /// the GPU name. On a failed open, Fail disposes the object, which also frees the library.
        /// </summary>
        public static NativeMetricsLibrary? Create(string libraryPath, string gpuName)
        {
            if (!OperatingSystem.IsWindows() || !NativeLibrary.TryLoad(libraryPath, out var library))
                return null;

            try
            {
                var session = new NativeMetricsLibrary(library, libraryPath);
                return session.TryWarm(gpuName) ? session : Fail(session);
            }
            catch
            {
                NativeLibrary.Free(library);
                return null;
            }
        }

        /// <summary>
        /// Uses the two-call pattern. The first query passes a null buffer to learn the record
        /// count, and the second fills count × 72 bytes. Entries that have no coordinate pointer or
        /// an unknown coordinate index are skipped, but they are still counted in the returned
        /// Count.
        /// </summary>
        public RecordBuffer ReadMetricRecords(string metricKey)
        {
            var requestType = 0;
            _queryRecords(
                _handle,
                metricKey,
                nint.Zero,
                ref requestType);

            // A count of zero or less means the metric has no inputs. The shared Empty instance is
            // returned, and disposing it does nothing.
            if (requestType <= 0)
                return RecordBuffer.Empty;

            var byteLength = requestType * AdrenoSubCounterStride;
            var buffer = Marshal.AllocHGlobal(byteLength);

            try
            {
                var actualType = requestType;
                _queryRecords(
                    _handle,
                    metricKey,
                    buffer,
                    ref actualType);

                var records = new List<CounterRecord>();

                for (var index = 0; index < actualType; index++)
                {
                    var entry = nint.Add(buffer, index * AdrenoSubCounterStride);
                    var reportedByteOffset = Marshal.ReadInt32(entry, ByteOffsetFieldOffset);
                    var coordinatePointer = Marshal.ReadIntPtr(entry, CoordinatePointerFieldOffset);

                    if (coordinatePointer == nint.Zero)
                        continue;

                    var coordinateKey = Marshal.ReadInt32(coordinatePointer, 0);
                    if (_getCoordinateIndex(
                            _handle,
                            coordinateKey,
                            out var coordinateType) != HResultSuccess
                        || coordinateType < 0)
                    {
                        continue;
                    }

                    // The entry pointer is kept so that callers can later write input values
                    // straight into this record. The coordinate string combines the coordinate
                    // type index with the reported byte offset, and normalizedCounters must use
                    // the same keys.
                    records.Add(new CounterRecord(
                        entry,
                        string.Format(
                            CultureInfo.CurrentCulture,
                            ClientInvariantResourceRuntime.Get(MessageIds.SemanticCoordinateTypeFormat),
                            coordinateType,
                            reportedByteOffset)));
                }

                // When no usable records remain, the allocation is still wrapped with a count of 0
                // so that its owner can free it. Callers treat Count 0 as "no inputs".
                return records.Count is 0
                    ? RecordBuffer.FromBuffer(buffer)
                    : new RecordBuffer(buffer, actualType, records);
            }
            catch
            {
                // On any failure the allocation is freed here and the exception is rethrown, so it
                // never escapes without an owner.
                Marshal.FreeHGlobal(buffer);
                throw;
            }
        }

        /// <summary>
        /// Passes the whole record buffer, including any skipped entries, to the native compute
        /// export with operation 1 and no status pointer. The double it returns may be NaN or
        /// infinite.
        /// </summary>
        public double? ComputeMetricValue(string metricKey, RecordBuffer request, double elapsedSeconds)
        {
            if (request.Count <= 0 || request.Buffer == nint.Zero)
                return null;

            return _computeMetric(
                _handle,
                metricKey,
                elapsedSeconds,
                request.Buffer,
                request.Count,
                1,
                nint.Zero);
        }

        /// <summary>
        /// Builds the catalog once and caches it. Each candidate name from CounterFactory must
        /// exist in the session, have input records, and pass CanEvaluateMetric. Its coordinates
        /// are mapped to raw counter names where known and de-duplicated, and the result is sorted
        /// by category and then display name.
        /// </summary>
        public IReadOnlyList<MetricDefinition> EnumerateMetrics()
        {
            if (_catalog is not null)
                return _catalog;

            var metrics = new List<MetricDefinition>();

            foreach (var metricName in CounterFactory.GetCounterNames(_libraryPath))
            {
                if (_metricExists(_handle, metricName) <= 0)
                    continue;

                using var records = ReadMetricRecords(metricName);
                if (records.Count is 0)
                    continue;

                // Keep only metrics the API can actually evaluate on this GPU.
                if (!CanEvaluateMetric(metricName, records))
                    continue;

                var coordinates = records.Records
                    .Select(record => AdrenoCounterNames.TryGetMappedName(record.Coordinate, out var raw)
                        ? raw
                        : record.Coordinate)
                    .Distinct(StringComparer.Ordinal)
                    .ToArray();

                metrics.Add(CounterFactory.GetDefinition(metricName, coordinates));
            }

            // Caching the result, even an empty list, marks the session warm, and later calls skip
            // all native queries.
            _catalog = metrics
                .OrderBy(metric => metric.Category, StringComparer.Ordinal)
                .ThenBy(metric => metric.DisplayName, StringComparer.Ordinal)
                .ToArray();

            return _catalog;
        }

        /// <summary>
        /// The results are collected in an ordinal HashSet, so a coordinate shared by several
        /// metrics yields one spec.
        /// </summary>
        public IReadOnlyList<string> ListCounterNames()
        {
            var coordinates = new HashSet<string>(StringComparer.Ordinal);

            foreach (var metricName in CounterFactory.GetCounterNames(_libraryPath))
            {
                if (_metricExists(_handle, metricName) <= 0)
                    continue;

                using var records = ReadMetricRecords(metricName);
                if (records.Count is 0)
                    continue;

                foreach (var record in records.Records)
                    coordinates.Add(ToRequestSpec(record.Coordinate));
            }

            return coordinates.Order(StringComparer.Ordinal).ToArray();
        }

        public IReadOnlyDictionary<string, IReadOnlyList<string>> MapMetricSpecs()
        {
            var specsByMetric = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);

            foreach (var metric in EnumerateMetrics())
            {
                using var request = ReadMetricRecords(metric.MetricKey);
                if (request.Count is 0)
                    continue;

                specsByMetric[metric.MetricKey] = request.Records
                    .Select(record => ToRequestSpec(record.Coordinate))
                    .Distinct(StringComparer.Ordinal)
                    .Order(StringComparer.Ordinal)
                    .ToArray();
            }

            return specsByMetric;
        }

        // Probe the real API instead of assuming every metric is valid for this library.
        private bool CanEvaluateMetric(string metricName, RecordBuffer records)
        {
            var rawValuesByCoordinate = records.Records
                .Select(record => record.Coordinate)
                .Distinct(StringComparer.Ordinal)
                .ToDictionary(
                    coordinate => coordinate,
                    _ => 1d,
                    StringComparer.Ordinal);

            rawValuesByCoordinate[ClientInvariantResourceRuntime.Get(MessageIds.AdrenoCounterNameCycles)]
                = 1_000_000;

            if (!TryGetCalculationDuration(
                    metricName,
                    rawValuesByCoordinate,
                    1,
                    out var calculationDurationSeconds))
            {
                return false;
            }

            foreach (var record in records.Records)
            {
                // This value is only representative for validation.
                Marshal.WriteInt64(
                    record.Buffer,
                    0,
                    BitConverter.DoubleToInt64Bits(1));
            }

            var probeValue = ComputeMetricValue(
                metricName,
                records,
                calculationDurationSeconds);

            // The metric is accepted only when the library returns a finite number for the probe
            // input.
            return probeValue is not (null or double.NaN or double.PositiveInfinity or double.NegativeInfinity);
        }

        /// <summary>
        /// True once EnumerateMetrics has completed at least once on this session.
        /// </summary>
        public bool IsWarm => _catalog is not null;

        /// <summary>
        /// Closes the native session before freeing the library, since the close export lives in
        /// that library. Zeroing the handle prevents a second close.
        /// </summary>
        public void Dispose()
        {
            if (_handle != nint.Zero)
            {
                _closeSession(_handle);
                _handle = nint.Zero;
            }

            NativeLibrary.Free(_library);
        }

        /// <summary>
        /// Opens a session for the given group name. If a handle is already held it returns true at
        /// once, so in TryWarm the second format is tried only when the first open failed.
        /// </summary>
        private bool TryQueryGroup(string group)
        {
            if (_handle != nint.Zero)
                return true;

            var requestInfo = 0;
            // Success requires both a zero result code and a non-zero handle.
            return _openSession(group, ref requestInfo, 1, 0, out _handle) == HResultSuccess
                && _handle != nint.Zero;
        }

        /// <summary>
        /// The GPU name, normalized and with its name prefix removed, must be exactly three
        /// characters. The first session-name format is tried, and then the modern one.
        /// </summary>
        private bool TryWarm(string gpuName)
        {
            var normalized = AdrenoGpuIdentityResolver.Normalize(gpuName).Replace(ClientInvariantResourceRuntime.Get(MessageIds.AdrenoNamePrefix), string.Empty, StringComparison.Ordinal);
            return normalized.Length is 3
                && (TryQueryGroup(string.Format(
                    CultureInfo.CurrentCulture,
                    ClientInvariantResourceRuntime.Get(MessageIds.AdrenoGpuSessionNameFormat),
                    normalized))
                    || TryQueryGroup(string.Format(
                    CultureInfo.CurrentCulture,
                    ClientInvariantResourceRuntime.Get(MessageIds.AdrenoModernGpuSessionNameFormat),
                    normalized)));
        }

        private static NativeMetricsLibrary? Fail(NativeMetricsLibrary session)
        {
            session.Dispose();
            return null;
        }

        /// <summary>
        /// Turns a coordinate into a request spec. Coordinates without the expected prefix, or
        /// whose first '.' is at index 5 or earlier, use the fallback format. Otherwise the group
        /// is the text between index 5 and the '.': for example, with the '.' at index 8 the group
        /// is characters 5 to 7. The counter is the text after the separator.
        /// </summary>
        private static string ToRequestSpec(string coordinate)
        {
            var separatorIndex = coordinate.IndexOf('.');
            if (separatorIndex <= 5
                || !coordinate.StartsWith(
                    ClientInvariantResourceRuntime.Get(MessageIds.RequestSpecCoordinatePrefix),
                    StringComparison.Ordinal))
            {
                return string.Format(
                    CultureInfo.CurrentCulture,
                    ClientInvariantResourceRuntime.Get(MessageIds.RequestSpecFallbackFormat),
                    coordinate);
            }

            var group = coordinate.Substring(5, separatorIndex - 5);
            var counterStart = separatorIndex + ClientInvariantResourceRuntime.Get(MessageIds.RequestSpecSeparator).Length;
            var counter = coordinate.Substring(counterStart);

            return string.Format(
                CultureInfo.CurrentCulture,
                ClientInvariantResourceRuntime.Get(MessageIds.RequestSpecFormat),
                group,
                counter);
        }

        private static T GetExport<T>(nint library, string name)
            where T : Delegate
            => Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(library, name));

        /// <summary>
        /// The export signatures below use the cdecl calling convention, and those that take
        /// strings marshal them as ANSI. Each must match the native export exactly or the calls
        /// will corrupt the stack.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private delegate int OpenSessionDelegate(
            string sessionName,
            ref int requestInfo,
            int stride,
            int flags,
            out nint handle);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private delegate int MetricExistsDelegate(
            nint handle,
            string metricName);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int GetCoordinateIndexDelegate(
            nint handle,
            int counterKey,
            out int counterType);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void CloseSessionDelegate(nint handle);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private delegate int QueryRecordsDelegate(
            nint handle,
            string metricName,
            nint buffer,
            ref int items);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private delegate double ComputeMetricDelegate(
            nint handle,
            string metricName,
            double period,
            nint data,
            int count,
            int operation,
            nint status);
    }

    /// <summary>
    /// Owns one unmanaged allocation of record entries. Count is the number of entries the library
    /// reported, while Records lists only the entries that resolved to a coordinate.
    /// </summary>
    private sealed class RecordBuffer : IDisposable
    {
        /// <summary>
        /// Cleared after the first free, so disposing twice does not free the same memory twice.
        /// </summary>
        private bool _ownsBuffer = true;

        public RecordBuffer(nint buffer, int count, IReadOnlyList<CounterRecord> records)
        {
            Buffer = buffer;
            Count = count;
            Records = records;
        }

        public nint Buffer { get; }

        public int Count { get; }

        public IReadOnlyList<CounterRecord> Records { get; }

        public IEnumerator<CounterRecord> GetRecordEnumerator()
            => Records.GetEnumerator();

        public static RecordBuffer FromBuffer(nint buffer)
            => new(buffer, 0, []);

        public void Dispose()
        {
            // Buffers with a zero pointer, such as Empty, never free anything, which lets the
            // shared instance be disposed safely.
            if (!_ownsBuffer || Buffer == nint.Zero)
                return;

            Marshal.FreeHGlobal(Buffer);
            _ownsBuffer = false;
        }

        /// <summary>
        /// A shared instance with no memory. Because Dispose skips a zero pointer, it can be
        /// returned and disposed any number of times.
        /// </summary>
        public static readonly RecordBuffer Empty = new(
            nint.Zero,
            0,
            []);
    }

    /// <summary>
    /// Buffer points at one entry inside the RecordBuffer allocation and does not own it. It is
    /// only valid until that RecordBuffer is disposed.
    /// </summary>
    private sealed record CounterRecord(nint Buffer, string Coordinate);
}
