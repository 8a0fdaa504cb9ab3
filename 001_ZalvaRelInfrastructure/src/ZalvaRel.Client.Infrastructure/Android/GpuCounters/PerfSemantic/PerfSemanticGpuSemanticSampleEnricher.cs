/*
 * Adds semantic GPU counters to sample notifications, choosing a path by comparing the sample's
 * backend string with two resource strings. On the EnrichAdreno path, raw counters are filtered
 * and turned into per-session deltas by a CounterDeltaTracker. They are then resolved through an
 * optional dynamic resolver plus two static mappers, deduplicated and sorted; on the other path a
 * Mali profile registry builds the counters. Three concurrent dictionaries keep state across
 * calls: warmup claims per normalized GPU name, a per-session count of samples lacking the raw
 * perf counter, and a per-session baseline snapshot. Samples that yield nothing come back
 * unchanged, apart from diagnostic entries on the first two qualifying samples of a session.
 */
using System.Collections.Concurrent;
using System.Linq;
using App.Counters;
using App.Sampling;
using PageText;
using ZalvaRel.Contracts.Messages;
using ZalvaRel.Contracts.Resources;

namespace ZalvaRel.Infrastructure.Android.GpuCounters.PerfSemantic;

public sealed class PerfSemanticGpuSemanticSampleEnricher : IGpuSemanticSampleEnricher
{
    /// <summary>
    /// Default period handed to the delta tracker; the tracker reports the period it actually used
    /// through its out parameter, and that value is what the resolver receives.
    /// </summary>
    private const double SamplingPeriodMs = 0.5;
    private const string HiddenGpuBaselineReason = "sampling.diagnostic.hidden_gpu_baseline";
    /// <summary>
    /// Diagnostics are attached only while a session's ordinal is 1 or 2, so the third sample
    /// lacking the raw perf counter in a session gets none.
    /// </summary>
    private const int DiagnosticSampleLimit = 2;
    private readonly PerfSemanticRuntime _runtime;
    private readonly IAdrenoDynamicSemanticResolver _dynamicResolver;
    /// <summary>
    /// Set of normalized GPU names whose dynamic session has been claimed, used as a run-once
    /// guard; the byte value is ignored and entries are never removed.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _dynamicWarmups = new(StringComparer.Ordinal);
    /// <summary>
    /// Per-session count of samples that lacked the raw perf counter; it keeps growing for the life
    /// of this instance and is never reset.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> _diagnosticSessions = new(StringComparer.Ordinal);
    /// <summary>
    /// Snapshot written when a sample has the raw perf counter but no usable filtered counters, and
    /// read back only when a later sample in the same session gets diagnostics.
    /// </summary>
    private readonly ConcurrentDictionary<string, HiddenGpuBaselineState> _hiddenGpuBaselineStates = new(StringComparer.Ordinal);
    private readonly MaliSemanticProfileRegistry _maliProfileRegistry;
    /// <summary>
    /// Holds the previous counter values per session, so every sample of a session must go through
    /// this single instance for its deltas to line up.
    /// </summary>
    private readonly CounterDeltaTracker _hiddenCounterDeltaTracker;

    public PerfSemanticGpuSemanticSampleEnricher(
        PerfSemanticRuntime runtime,
        IAdrenoDynamicSemanticResolver? dynamicResolver = null,
        Func<long>? clockMilliseconds = null,
        MaliSemanticProfileRegistry? maliProfileRegistry = null)
    {
        _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        // A no-op resolver keeps every dynamic branch reachable without null checks; when
        // IsEnabled is false those branches return empty.
        _dynamicResolver = dynamicResolver ?? NoOpAdrenoDynamicSemanticResolver.Instance;
        // Without an injected registry, profiles are loaded relative to the process working
        // directory at construction time.
        _maliProfileRegistry = maliProfileRegistry ?? MaliSemanticProfileRegistry.Load(Environment.CurrentDirectory);
        // The clock is injectable so delta timing can be driven from tests; it defaults to the
        // monotonic Environment.TickCount64.
        _hiddenCounterDeltaTracker = new CounterDeltaTracker(clockMilliseconds ?? (() => Environment.TickCount64));
    }

    public SampleNotification Enrich(SampleNotification sample)
    {
        ArgumentNullException.ThrowIfNull(sample);
        var original = sample.GpuCounters;
        // An absent or empty counter map means there is nothing to enrich, so the same instance is
        // returned.
        if (original is null || original.Count <= 0)
        {
            return sample;
        }

        if (string.Equals(sample.GpuBackend, ClientInvariantResourceRuntime.Get(1404561211), StringComparison.Ordinal))
        {
            return EnrichAdreno(sample, original);
        }

        if (string.Equals(sample.GpuBackend, ClientInvariantResourceRuntime.Get(1464815649), StringComparison.Ordinal))
        {
            // On this path only GpuSemanticCounters is set; GpuCounters is left exactly as
            // received.
            var semantics = SemanticCounterBuilder.BuildCounters(original, sample.GpuModel, _maliProfileRegistry).ToArray();
            return semantics.Length == 0
                ? sample
                : sample with { GpuSemanticCounters = semantics };
        }

        return sample;
    }

    /// <summary>
    /// Lets callers learn the supported metrics before any sample arrives; any backend other than
    /// the EnrichAdreno one yields an empty list.
    /// </summary>
    public IReadOnlyList<GpuSemanticCounter> PrimeCapability(CapabilitySnapshot capability)
    {
        ArgumentNullException.ThrowIfNull(capability);
        if (!string.Equals(capability.GpuBackend, ClientInvariantResourceRuntime.Get(1404561211), StringComparison.Ordinal))
        {
            return [];
        }

        // A null GPU model falls back to the same default resource name that EnrichAdreno uses, so
        // both calls claim the same warmup slot.
        return ComputeAdrenoSupportedMetrics(capability.GpuModel ?? ClientInvariantResourceRuntime.Get(1544672569));
    }

    private SampleNotification EnrichAdreno(
        SampleNotification sample,
        IReadOnlyDictionary<string, double> original)
    {
        ArgumentNullException.ThrowIfNull(sample);
        var gpuName = sample.GpuModel ?? ClientInvariantResourceRuntime.Get(1544672569);
        var rawPerfCounterPresent = HasRawPerfCounterPresent(original);
        // Samples carrying the raw perf counter get ordinal 0 and do not advance the session
        // count; the others get 1, 2, 3 and so on in arrival order.
        var diagnosticSampleOrdinal = rawPerfCounterPresent
            ? 0
            : _diagnosticSessions.AddOrUpdate(sample.SessionId, 1, static (_, current) => current + 1);
        var shouldLogDiagnostic = !rawPerfCounterPresent && diagnosticSampleOrdinal <= DiagnosticSampleLimit;
        var counterSetReadable = CounterDictionaryFilter.HasCounterPrefix(original);
        // Captured before any warmup happens, so diagnostics can compare readiness at entry with
        // readiness later in the call.
        var dynamicSessionReady = _dynamicResolver.IsEnabled && _dynamicResolver.HasSession(gpuName);
        var rawCountersBeforeDelta = CounterDictionaryFilter.FilterCounters(original);
        var normalizedBeforeDeltaCount = rawCountersBeforeDelta.Count;
        // First exit: nothing survived filtering, so deltas are never computed and the tracker
        // keeps no state for this sample.
        if (rawCountersBeforeDelta.Count == 0)
        {
            if (rawPerfCounterPresent)
            {
                _hiddenGpuBaselineStates[sample.SessionId] = new HiddenGpuBaselineState(
                    true,
                    counterSetReadable,
                    normalizedBeforeDeltaCount,
                    dynamicSessionReady,
                    dynamicSessionReady);
            }

            // These early diagnostics pass no baseline state, so their baseline entries are all
            // zero.
            return !shouldLogDiagnostic
                ? sample
                : sample with
                {
                    GpuCounters = CreateAdrenoDiagnostic(
                        original,
                        diagnosticSampleOrdinal,
                        counterSetReadable,
                        normalizedBeforeDeltaCount,
                        normalizedAfterDeltaCount: 0,
                        dynamicSessionReady,
                        dynamicSessionReady,
                        dynamicResolveAttempted: false,
                        dynamicSemanticCounterCount: 0)
                };
        }

        // The initial value is overwritten by the out argument below; the constant is what the
        // tracker receives as its default.
        var samplingPeriodMs = SamplingPeriodMs;
        rawCountersBeforeDelta = _hiddenCounterDeltaTracker.ComputeCounterDeltas(
            sample.SessionId,
            original,
            rawCountersBeforeDelta,
            SamplingPeriodMs,
            GetHiddenCounterDeltaTimestamp(sample),
            out samplingPeriodMs);
        var normalizedAfterDeltaCount = rawCountersBeforeDelta.Count;
        // Second exit: counters existed but the delta step produced none, and a warmup may still
        // be started here when the raw map looks readable.
        if (rawCountersBeforeDelta.Count == 0)
        {
            var dynamicResolveAttempted = false;
            if (_dynamicResolver.IsEnabled && CounterDictionaryFilter.HasCounterPrefix(original))
            {
                dynamicResolveAttempted = TryWarmupDynamicResolver(gpuName);
            }

            // Rechecked after the warmup call, though the warmup runs in the background and may
            // not have finished yet.
            var dynamicSessionReadyAfterWarmup = _dynamicResolver.IsEnabled && _dynamicResolver.HasSession(gpuName);
            if (rawPerfCounterPresent)
            {
                _hiddenGpuBaselineStates[sample.SessionId] = new HiddenGpuBaselineState(
                    true,
                    counterSetReadable,
                    normalizedBeforeDeltaCount,
                    dynamicSessionReady,
                    dynamicSessionReadyAfterWarmup);
            }

            return !shouldLogDiagnostic
                ? sample
                : sample with
                {
                    GpuCounters = CreateAdrenoDiagnostic(
                        original,
                        diagnosticSampleOrdinal,
                        counterSetReadable,
                        normalizedBeforeDeltaCount,
                        normalizedAfterDeltaCount,
                        dynamicSessionReady,
                        dynamicSessionReadyAfterWarmup,
                        dynamicResolveAttempted,
                        dynamicSemanticCounterCount: 0)
                };
        }

        // ResolveAdrenoSemanticCounters runs while its arguments are being evaluated, before
        // Concat, so this flag is already set when the diagnostics below read it.
        var dynamicResolveAttemptedForResolve = false;
        // Dynamic results come first in the sequence, so if a static mapper yields the same
        // MetricKey, the GroupBy-First step keeps the dynamic counter; the final order is by
        // Category, then DisplayName, ordinal.
        var resolvedSemanticCounters = CollapseDuplicateDiagnostics(
                ResolveAdrenoSemanticCounters(
                        gpuName,
                        rawCountersBeforeDelta,
                        samplingPeriodMs,
                        out dynamicResolveAttemptedForResolve)
                    .Concat(GpuStageSemantics.BuildSemanticCounters(rawCountersBeforeDelta))
                    .Concat(SemanticCounterMapper.ToSemanticCounters(rawCountersBeforeDelta)))
            .GroupBy(static counter => counter.MetricKey, StringComparer.Ordinal)
            .Select(static group => group.First())
            .OrderBy(static counter => counter.Category, StringComparer.Ordinal)
            .ThenBy(static counter => counter.DisplayName, StringComparer.Ordinal)
            .ToArray();
        if (resolvedSemanticCounters.Length == 0)
        {
            // Nothing resolved, so the sample keeps its original counters and only gains
            // diagnostics when the session is still within its limit.
            var dynamicSessionReadyAfterResolve = _dynamicResolver.IsEnabled && _dynamicResolver.HasSession(gpuName);
            return !shouldLogDiagnostic
                ? sample
                : sample with
                {
                    GpuCounters = CreateAdrenoDiagnostic(
                        original,
                        diagnosticSampleOrdinal,
                        counterSetReadable,
                        normalizedBeforeDeltaCount,
                        normalizedAfterDeltaCount,
                        dynamicSessionReady,
                        dynamicSessionReadyAfterResolve,
                        dynamicResolveAttemptedForResolve,
                        dynamicSemanticCounterCount: 0)
                };
        }

        // Adds the two availability flags only on this successful path; they are computed from the
        // original map, not from the delta map.
        var enrichedCounters = MergeGpuCounters(original);
        var dynamicSessionReadyOutput = _dynamicResolver.IsEnabled && _dynamicResolver.HasSession(gpuName);
        if (shouldLogDiagnostic)
        {
            // A missing entry leaves the state null, which CreateAdrenoDiagnostic writes as zeros.
            _hiddenGpuBaselineStates.TryGetValue(sample.SessionId, out var hiddenGpuBaselineStateForSample);
            enrichedCounters = CreateAdrenoDiagnostic(
                enrichedCounters,
                diagnosticSampleOrdinal,
                counterSetReadable,
                normalizedBeforeDeltaCount,
                normalizedAfterDeltaCount,
                dynamicSessionReady,
                dynamicSessionReadyOutput,
                dynamicResolveAttemptedForResolve,
                resolvedSemanticCounters.Length,
                hiddenGpuBaselineStateForSample);
        }

        return sample with
        {
            GpuCounters = enrichedCounters,
            GpuSemanticCounters = resolvedSemanticCounters
        };
    }

    /// <summary>
    /// Returns dynamic counters only when the resolver is enabled and already has a session for
    /// this GPU. Otherwise it starts at most one background warmup and returns empty, so dynamic
    /// counters appear only on samples after the warmup finishes.
    /// </summary>
    private IReadOnlyList<GpuSemanticCounter> ResolveAdrenoSemanticCounters(
        string gpuName,
        IReadOnlyDictionary<string, double> counters,
        double samplingPeriodMs,
        out bool dynamicResolveAttempted)
    {
        dynamicResolveAttempted = false;
        if (!_dynamicResolver.IsEnabled)
        {
            return [];
        }

        if (!_dynamicResolver.HasSession(gpuName))
        {
            dynamicResolveAttempted = TryWarmupDynamicResolver(gpuName);
            return [];
        }

        return _dynamicResolver.Resolve(gpuName, counters, samplingPeriodMs);
    }

    private bool TryWarmupDynamicResolver(string gpuName)
    {
        // Names that normalize to the same key share one warmup, so different spellings of one GPU
        // do not start it twice.
        var key = AdrenoGpuIdentityResolver.Normalize(gpuName);
        if (!_dynamicWarmups.TryAdd(key, 0))
        {
            return false;
        }

        // Fire-and-forget on the thread pool, so the sampling caller never waits for the session
        // to open.
        _ = Task.Run(() =>
        {
            try
            {
                _dynamicResolver.Warmup(gpuName);
            }
            catch
            {
                // Dynamic session is opportunistic; never stall sampling enrichment.
            }
        });
        // True means this call started the warmup; later calls for the same key return false.
        return true;
    }

    /// <summary>
    /// Claims the same warmup slot as TryWarmupDynamicResolver, so priming a GPU here stops a later
    /// sample from starting a Warmup for that key. Errors are swallowed only on the claiming call;
    /// later calls let resolver exceptions propagate.
    /// </summary>
    private IReadOnlyList<GpuSemanticCounter> ComputeAdrenoSupportedMetrics(string gpuName)
    {
        var key = AdrenoGpuIdentityResolver.Normalize(gpuName);
        if (!_dynamicWarmups.TryAdd(key, 0))
        {
            return _dynamicResolver.GetSupportedMetrics(gpuName);
        }

        try
        {
            return _dynamicResolver.GetSupportedMetrics(gpuName);
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Prefers the Unix timestamp, falls back to the relative time, and returns null when both are
    /// zero or negative; for example, a Unix time of 0 with a relative time of 250 yields 250.
    /// </summary>
    private static long? GetHiddenCounterDeltaTimestamp(SampleNotification sample)
    {
        if (sample.TimestampUnixMs > 0)
        {
            return sample.TimestampUnixMs;
        }

        if (sample.RelativeMs > 0)
        {
            return sample.RelativeMs;
        }

        return null;
    }

    /// <summary>
    /// Merges counters that match on all five descriptive fields and differ only in MetricKey. A
    /// key ending with the resource suffix is preferred, and otherwise the ordinally smallest key
    /// is kept, so the choice does not depend on input order.
    /// </summary>
    private static IEnumerable<GpuSemanticCounter> CollapseDuplicateDiagnostics(
        IEnumerable<GpuSemanticCounter> counters)
        => counters
            .GroupBy(
                static counter => new CounterGroupKey(
                    counter.Category,
                    counter.DisplayName,
                    counter.Unit,
                    counter.RawCounter,
                    counter.Status),
                CounterGroupKeyComparer.Instance)
            .Select(static group => group
                .OrderByDescending(static counter => counter.MetricKey.EndsWith(ClientInvariantResourceRuntime.Get(1493559371), StringComparison.Ordinal))
                .ThenBy(static counter => counter.MetricKey, StringComparer.Ordinal)
                .First());

    /// <summary>
    /// Adds two 0/1 flags, runtime availability and dynamic resolver enabled, through
    /// CounterUtilities.MergeCounters.
    /// </summary>
    private IReadOnlyDictionary<string, double> MergeGpuCounters(IReadOnlyDictionary<string, double> original)
    {
        var replacements = new Dictionary<string, double>(StringComparer.Ordinal)
        {
            [ClientInvariantResourceRuntime.Get(1377457023)] = _runtime.IsAvailable ? 1 : 0,
            [ClientInvariantResourceRuntime.Get(1674621431)] = _dynamicResolver.IsEnabled ? 1 : 0
        };
        return CounterUtilities.MergeCounters(original, replacements);
    }

    private static IReadOnlyDictionary<string, double> CreateAdrenoDiagnostic(
        IReadOnlyDictionary<string, double> merged,
        int sampleOrdinal,
        bool counterSetReadable,
        int normalizedMetricCount,
        int normalizedAfterDeltaCount,
        bool dynamicEnabled,
        bool dynamicSessionReady,
        bool dynamicResolveAttempted,
        int dynamicSemanticCounterCount,
        HiddenGpuBaselineState? hiddenGpuBaselineState = null)
    {
        // Thirteen fixed entries; the baseline values default to 0 when no state is given.
        IReadOnlyDictionary<string, double> diagnostics = new Dictionary<string, double>(StringComparer.Ordinal)
        {
            [ClientInvariantResourceRuntime.Get(1463816130)] = sampleOrdinal,
            [ClientInvariantResourceRuntime.Get(1359668245)] = counterSetReadable ? 1 : 0,
            [ClientInvariantResourceRuntime.Get(1533123312)] = normalizedMetricCount,
            [ClientInvariantResourceRuntime.Get(1609766259)] = normalizedAfterDeltaCount,
            [ClientInvariantResourceRuntime.Get(1414939393)] = dynamicEnabled ? 1 : 0,
            [ClientInvariantResourceRuntime.Get(1315003418)] = dynamicSessionReady ? 1 : 0,
            [ClientInvariantResourceRuntime.Get(1324215671)] = dynamicResolveAttempted ? 1 : 0,
            [ClientInvariantResourceRuntime.Get(1699721693)] = dynamicSemanticCounterCount,
            [ClientInvariantResourceRuntime.Get(1445520903)] = hiddenGpuBaselineState?.Seen == true ? 1 : 0,
            [ClientInvariantResourceRuntime.Get(1359397377)] = hiddenGpuBaselineState?.RawPerfcounterPresent == true ? 1 : 0,
            [ClientInvariantResourceRuntime.Get(1532992525)] = hiddenGpuBaselineState?.NormalizedBeforeDeltaCount ?? 0,
            [ClientInvariantResourceRuntime.Get(1662660106)] = hiddenGpuBaselineState?.DynamicSessionReadyBefore == true ? 1 : 0,
            [ClientInvariantResourceRuntime.Get(1645024195)] = hiddenGpuBaselineState?.DynamicSessionReadyAfter == true ? 1 : 0
        };

        // With an empty input map the result holds only the thirteen diagnostic entries.
        if (merged.Count == 0)
        {
            return diagnostics;
        }

        // Copies the input so it is not mutated, then writes each diagnostic key; any existing
        // entry under the same key is replaced by the diagnostic value.
        var withAdrenoFacts = new Dictionary<string, double>(merged, StringComparer.Ordinal);
        withAdrenoFacts[ClientInvariantResourceRuntime.Get(1463816130)] =
            diagnostics[ClientInvariantResourceRuntime.Get(1463816130)];
        withAdrenoFacts[ClientInvariantResourceRuntime.Get(1359668245)] =
            diagnostics[ClientInvariantResourceRuntime.Get(1359668245)];
        withAdrenoFacts[ClientInvariantResourceRuntime.Get(1533123312)] =
            diagnostics[ClientInvariantResourceRuntime.Get(1533123312)];
        withAdrenoFacts[ClientInvariantResourceRuntime.Get(1609766259)] =
            diagnostics[ClientInvariantResourceRuntime.Get(1609766259)];
        withAdrenoFacts[ClientInvariantResourceRuntime.Get(1414939393)] =
            diagnostics[ClientInvariantResourceRuntime.Get(1414939393)];
        withAdrenoFacts[ClientInvariantResourceRuntime.Get(1315003418)] =
            diagnostics[ClientInvariantResourceRuntime.Get(1315003418)];
        withAdrenoFacts[ClientInvariantResourceRuntime.Get(1324215671)] =
            diagnostics[ClientInvariantResourceRuntime.Get(1324215671)];
        withAdrenoFacts[ClientInvariantResourceRuntime.Get(1699721693)] =
            diagnostics[ClientInvariantResourceRuntime.Get(1699721693)];
        withAdrenoFacts[ClientInvariantResourceRuntime.Get(1445520903)] =
            diagnostics[ClientInvariantResourceRuntime.Get(1445520903)];
        withAdrenoFacts[ClientInvariantResourceRuntime.Get(1359397377)] =
            diagnostics[ClientInvariantResourceRuntime.Get(1359397377)];
        withAdrenoFacts[ClientInvariantResourceRuntime.Get(1532992525)] =
            diagnostics[ClientInvariantResourceRuntime.Get(1532992525)];
        withAdrenoFacts[ClientInvariantResourceRuntime.Get(1662660106)] =
            diagnostics[ClientInvariantResourceRuntime.Get(1662660106)];
        withAdrenoFacts[ClientInvariantResourceRuntime.Get(1645024195)] =
            diagnostics[ClientInvariantResourceRuntime.Get(1645024195)];
        return withAdrenoFacts;
    }

    /// <summary>
    /// The raw counter is present only when its key exists with a value above zero; a value of 0
    /// counts as absent.
    /// </summary>
    private static bool HasRawPerfCounterPresent(IReadOnlyDictionary<string, double> counters)
        => counters.TryGetValue(StringDecoder.dy(), out var groupCount) &&
           groupCount > 0;

    private sealed record CounterGroupKey(
        string Category,
        string DisplayName,
        string Unit,
        string RawCounter,
        string Status);

    /// <summary>
    /// Seen is set true by every writer, which lets diagnostics tell a stored snapshot from a
    /// missing one.
    /// </summary>
    private sealed record HiddenGpuBaselineState(
        bool Seen,
        bool RawPerfcounterPresent,
        int NormalizedBeforeDeltaCount,
        bool DynamicSessionReadyBefore,
        bool DynamicSessionReadyAfter);

    private sealed class CounterGroupKeyComparer : IEqualityComparer<CounterGroupKey>
    {
        public static readonly CounterGroupKeyComparer Instance = new();

        /// <summary>
        /// Compares all five fields ordinally; a null on either side is never equal, even when both
        /// are null.
        /// </summary>
        public bool Equals(CounterGroupKey? x, CounterGroupKey? y)
            => x is not null &&
               y is not null &&
               string.Equals(x.Category, y.Category, StringComparison.Ordinal) &&
               string.Equals(x.DisplayName, y.DisplayName, StringComparison.Ordinal) &&
               string.Equals(x.Unit, y.Unit, StringComparison.Ordinal) &&
               string.Equals(x.RawCounter, y.RawCounter, StringComparison.Ordinal) &&
               string.Equals(x.Status, y.Status, StringComparison.Ordinal);

        /// <summary>
        /// Hashes the same five fields with the same ordinal comparer as Equals, so keys that
        /// compare equal land in the same group.
        /// </summary>
        public int GetHashCode(CounterGroupKey obj)
            => HashCode.Combine(
                StringComparer.Ordinal.GetHashCode(obj.Category),
                StringComparer.Ordinal.GetHashCode(obj.DisplayName),
                StringComparer.Ordinal.GetHashCode(obj.Unit),
                StringComparer.Ordinal.GetHashCode(obj.RawCounter),
                StringComparer.Ordinal.GetHashCode(obj.Status));
    }
}
