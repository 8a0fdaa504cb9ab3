/*
 * Holds back a stream of sample notifications until every selected data source has a recent
 * reading. It then emits one merged sample stamped as time zero and rebases later samples against
 * it. Before the gate opens, CaptureSample drops samples that certain counters mark as excluded
 * and records per-field Active or Stopped samples through TrackRequirements. After Arm, it opens
 * the gate once AreRequirementsSatisfied holds, and MergeLatestSamples builds the first output
 * from the retained samples. WaitForStartAsync observes a task that Complete resolves true once
 * started and that Reset or CancelPending resolve false, while Evaluate reports from the same
 * retained state which sources are incomplete or contaminated.
 */
using ZalvaRel.Application.Sessions;
using ZalvaRel.Contracts.Messages;
using ZalvaRel.Contracts.Resources;

namespace JsonContexts;

internal sealed class GpuSampleAggregator
{
    private const string DynamicCounterPrefix = "ios.gpu.dtx.dynamic.";
    private const string CounterPrefix = "ios.gpu.dtx.";
    private const string EnabledCounterKey = "ios.gpu.dtx.enabled";
    private const string DecoderRuntimeAvailableKey = "ios.gpu.dtx.decoder_runtime_available";
    private const string SidecarExitedKey = "ios.gpu.dtx.sidecar.process.exited";
    /// <summary>
    /// Largest gap, in RelativeMs units, between a retained sample and the current one that IsFresh
    /// still accepts; a reading 5000 behind counts, 5001 behind does not.
    /// </summary>
    private const long MaxSampleAgeMs = 5000L;
    /// <summary>
    /// Each entry ties one field name to a selection flag, and a field counts only when its flag is
    /// in _selection. CpuTotal and CpuPerCore need two fields each and the other three flags one
    /// each. Gpu has no entry because TrackRequirements and EvaluateGpu handle it apart. The
    /// optional predicate must also hold before an Active sample is retained, here a non-empty core
    /// list.
    /// </summary>
    private static readonly Requirement[] Requirements =
    [
        new(SamplingSelection.CpuTotal, ClientInvariantResourceRuntime.Get(1317578963)),
        new(SamplingSelection.CpuTotal, ClientInvariantResourceRuntime.Get(1380049119)),
        new(SamplingSelection.CpuPerCore, ClientInvariantResourceRuntime.Get(1626907378)),
        new(SamplingSelection.CpuPerCore, ClientInvariantResourceRuntime.Get(1552028855)),
        new(SamplingSelection.CpuFrequency, ClientInvariantResourceRuntime.Get(1354883038),
            sample => sample.CpuCorePercents is { Count: > 0 }),
        new(SamplingSelection.CpuGovernor, ClientInvariantResourceRuntime.Get(1468508785),
            sample => sample.CpuCoreFreqKhz is { Count: > 0 }),
        new(SamplingSelection.Memory, ClientInvariantResourceRuntime.Get(1448507555))
    ];

    private readonly object _sync = new();
    /// <summary>
    /// Latest Active sample per field name; TrackRequirements keeps each name in at most one of
    /// this map and _stoppedSamples.
    /// </summary>
    private readonly Dictionary<string, SampleNotification> _capturedSamples = new(StringComparer.Ordinal);
    /// <summary>
    /// Latest sample that reported a field as Stopped; a stopped field no longer blocks the start
    /// gate, and if every field of a selection is stopped Evaluate calls that selection
    /// contaminated.
    /// </summary>
    private readonly Dictionary<string, SampleNotification> _stoppedSamples = new(StringComparer.Ordinal);
    private readonly Action? _onStarted;
    private SamplingSelection _selection = SamplingSelection.All;
    /// <summary>
    /// Resolved true by Complete after the gate opens, or false by Reset or CancelPending; once
    /// resolved it stays so until Reset swaps in a new one, so a later Complete cannot turn a false
    /// into true.
    /// </summary>
    private TaskCompletionSource<bool> _startSource = CreateStartSource();
    /// <summary>
    /// Set only by Arm and cleared by Reset; until it is set, samples are tracked but the gate
    /// never opens.
    /// </summary>
    private bool _armed;
    private bool _started;
    /// <summary>
    /// RelativeMs of the sample that opened the gate; every later sample is shifted by it.
    /// </summary>
    private long? _startRelativeMs;
    /// <summary>
    /// TrackRequirements keeps this and _gpuUnavailableSample exclusive: recording one clears the
    /// other.
    /// </summary>
    private SampleNotification? _gpuSample;
    private SampleNotification? _gpuUnavailableSample;

    public GpuSampleAggregator(Action? onStarted = null)
    {
        _onStarted = onStarted;
    }

    public void Reset()
    {
        Reset(SamplingSelection.All);
    }

    /// <summary>
    /// Returns to the pre-start state for a new selection; Arm must be called again before the gate
    /// can open.
    /// </summary>
    public void Reset(SamplingSelection selection)
    {
        lock (_sync)
        {
            // Ends any pending WaitForStartAsync with false before the source is replaced;
            // otherwise tasks awaiting the old source would never complete.
            _startSource.TrySetResult(false);
            _startSource = CreateStartSource();
            _selection = selection;
            _armed = false;
            _started = false;
            _startRelativeMs = null;
            _capturedSamples.Clear();
            _stoppedSamples.Clear();
            _gpuSample = null;
            _gpuUnavailableSample = null;
        }
    }

    /// <summary>
    /// Resolves the current wait with false but keeps all tracked state; WaitForStartAsync then
    /// returns false at once and Complete has no effect until Reset.
    /// </summary>
    public void CancelPending()
    {
        lock (_sync)
        {
            _startSource.TrySetResult(false);
        }
    }

    /// <summary>
    /// The task is read under the lock so it is the source in place at call time; a later Reset
    /// does not redirect this wait but resolves it false. Cancellation makes WaitAsync throw
    /// OperationCanceledException without resolving the source.
    /// </summary>
    public async Task<bool> WaitForStartAsync(CancellationToken cancellationToken)
    {
        Task<bool> startTask;
        lock (_sync)
        {
            startTask = _startSource.Task;
        }

        return await startTask.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    public void Arm()
    {
        lock (_sync)
        {
            _armed = true;
        }
    }

    /// <summary>
    /// Does nothing before the gate opens, so completing too early leaves WaitForStartAsync
    /// pending.
    /// </summary>
    public void Complete()
    {
        lock (_sync)
        {
            if (_started)
            {
                _startSource.TrySetResult(true);
            }
        }
    }

    /// <summary>
    /// Returns null while the gate is closed, the merged sample stamped 0 when this sample opens
    /// it, and afterwards each sample with RelativeMs measured from the gate sample.
    /// </summary>
    public SampleNotification? CaptureSample(SampleNotification sample)
    {
        ArgumentNullException.ThrowIfNull(sample, AppResources.StringTable.ResourceString292());
        bool crossedStartGate = false;
        SampleNotification result;
        lock (_sync)
        {
            if (_started)
            {
                long startRelativeMs = _startRelativeMs ??= sample.RelativeMs;
                // Example: gate opened at 12000, a sample at 12500 gives 500 and one at 11800 is
                // clamped to 0. The original record is reused when no shift is needed.
                long relativeMs = Math.Max(0L, sample.RelativeMs - startRelativeMs);
                result = relativeMs == sample.RelativeMs
                    ? sample
                    : sample with { RelativeMs = relativeMs };
            }
            else
            {
                // Exclusion checks run only before the gate opens; an excluded sample is dropped
                // without updating any retained state, while after start every sample passes.
                if (IsExcludedByBackend(sample) || IsExcludedByDecoder(sample) ||
                    IsExcludedBySidecar(sample) || IsExcludedByCounter(sample))
                {
                    return null;
                }

                // Tracking runs even when not armed, so fresh readings gathered before Arm can
                // satisfy the gate on the first armed sample.
                TrackRequirements(sample);
                if (!_armed || !AreRequirementsSatisfied(sample))
                {
                    return null;
                }

                _started = true;
                _startRelativeMs = sample.RelativeMs;
                crossedStartGate = true;
                // The merge reads the retained samples, which this call has just updated.
                result = MergeLatestSamples(sample) with { RelativeMs = 0L };
            }
        }

        // The callback runs after the lock is released, so _sync is not held while it executes.
        if (crossedStartGate)
        {
            _onStarted?.Invoke();
        }

        return result;
    }

    /// <summary>
    /// Does not update retained state; it judges the sample against what TrackRequirements last
    /// stored, and that changes only before the gate opens, since CaptureSample calls it only then.
    /// </summary>
    public PhaseSnapshot Evaluate(SampleNotification sample)
    {
        ArgumentNullException.ThrowIfNull(sample, AppResources.StringTable.ResourceString292());
        lock (_sync)
        {
            // Each selection flag is reported under a fixed SampleSource; GPU state is checked
            // separately and reported as Custom.
            List<SampleSource> incompleteSelections = [];
            List<SampleSource> contaminatedSelections = [];
            EvaluateSelection(sample, SamplingSelection.CpuTotal, SampleSource.Cpu,
                incompleteSelections, contaminatedSelections);
            EvaluateSelection(sample, SamplingSelection.CpuPerCore, SampleSource.Gpu,
                incompleteSelections, contaminatedSelections);
            EvaluateSelection(sample, SamplingSelection.CpuFrequency, SampleSource.Memory,
                incompleteSelections, contaminatedSelections);
            EvaluateSelection(sample, SamplingSelection.CpuGovernor, SampleSource.Disk,
                incompleteSelections, contaminatedSelections);
            EvaluateSelection(sample, SamplingSelection.Memory, SampleSource.Network,
                incompleteSelections, contaminatedSelections);
            EvaluateGpu(sample, incompleteSelections, contaminatedSelections);
            return new PhaseSnapshot(
                ClassifyMetric(sample, incompleteSelections),
                incompleteSelections,
                contaminatedSelections);
        }
    }

    /// <summary>
    /// Updates retained state for one sample; states other than Active and Stopped, or an Active
    /// sample failing its payload check, leave a field's entries as they were.
    /// </summary>
    private void TrackRequirements(SampleNotification sample)
    {
        foreach (Requirement requirement in Requirements)
        {
            if ((_selection & requirement.SelectionMask) == 0)
            {
                continue;
            }

            CounterState acceptance = MetricStateResolver.GetState(sample, requirement.FieldName);
            if (acceptance == CounterState.Active &&
                (requirement.HasPayload is null || requirement.HasPayload(sample)))
            {
                _capturedSamples[requirement.FieldName] = sample;
                _stoppedSamples.Remove(requirement.FieldName);
            }
            else if (acceptance == CounterState.Stopped)
            {
                _capturedSamples.Remove(requirement.FieldName);
                _stoppedSamples[requirement.FieldName] = sample;
            }
        }

        // An enabled-key counter takes precedence; the unavailable check runs only when none is
        // present, and a sample matching neither leaves both GPU fields unchanged.
        if (sample.GpuCounters is not null &&
            sample.GpuCounters.Any(entry => entry.Key.StartsWith(
                EnabledCounterKey, StringComparison.Ordinal)))
        {
            _gpuSample = sample;
            _gpuUnavailableSample = null;
            return;
        }

        if (IsGpuUnavailable(sample))
        {
            _gpuSample = null;
            _gpuUnavailableSample = sample;
        }
    }

    /// <summary>
    /// Skips flags not in _selection. A flag is contaminated when every one of its fields is
    /// stopped; otherwise it is incomplete when any field that is not stopped lacks a retained
    /// sample fresh against the current one. Example: CpuTotal with one field stopped and the other
    /// captured 6000 before the current sample is incomplete.
    /// </summary>
    private void EvaluateSelection(
        SampleNotification sample,
        SamplingSelection selection,
        SampleSource source,
        ICollection<SampleSource> incomplete,
        ICollection<SampleSource> contaminated)
    {
        SamplingSelection selectionMask = selection;
        SampleNotification currentSample = sample;
        if ((_selection & selectionMask) == 0)
        {
            return;
        }

        Requirement[] matching = Requirements.Where(requirement => requirement.SelectionMask == selectionMask)
            .ToArray();
        if (matching.Length == 0)
        {
            return;
        }

        // Contaminated is checked first and returns, so one call never adds a source to both
        // lists.
        if (matching.All(requirement => _stoppedSamples.ContainsKey(requirement.FieldName)))
        {
            contaminated.Add(source);
            return;
        }

        if (matching.Any(requirement =>
                !_stoppedSamples.ContainsKey(requirement.FieldName) &&
                (!_capturedSamples.TryGetValue(requirement.FieldName, out SampleNotification? retained) ||
                 !IsFresh(retained, currentSample))))
        {
            incomplete.Add(source);
        }
    }

    /// <summary>
    /// A recorded unavailable sample marks GPU contaminated; otherwise a missing or stale
    /// enabled-counter sample marks it incomplete.
    /// </summary>
    private void EvaluateGpu(SampleNotification sample, ICollection<SampleSource> incomplete, ICollection<SampleSource> contaminated)
    {
        if (!_selection.HasFlag(SamplingSelection.Gpu))
        {
            return;
        }

        if (_gpuUnavailableSample is not null)
        {
            contaminated.Add(SampleSource.Custom);
            return;
        }

        if (!IsFresh(_gpuSample, sample))
        {
            incomplete.Add(SampleSource.Custom);
        }
    }

    /// <summary>
    /// Picks a kind from counters read by ReadCounter, which yields -1 when a counter is absent.
    /// When the first is non-negative, ascending bands decide: 115 gives Utilization, 145 Power,
    /// 200 passes every band and gives Frames only if Custom is in the incomplete list, else
    /// Shaders. Below 110, the second counter decides: 2 or more gives Latency, otherwise
    /// Utilization.
    /// </summary>
    private static GpuMetricKind ClassifyMetric(
        SampleNotification sample,
        IReadOnlyCollection<SampleSource> incomplete)
    {
        double height = ReadCounter(
            sample,
            1364791359);
        double colorBits = ReadCounter(
            sample,
            1568579726);
        if (height >= 0)
        {
            if (height >= 900)
            {
                return GpuMetricKind.Fps;
            }

            if (height < 110)
            {
                return colorBits >= 2
                    ? GpuMetricKind.Latency
                    : GpuMetricKind.Utilization;
            }

            if (height < 120)
            {
                return GpuMetricKind.Utilization;
            }

            if (height < 140)
            {
                return GpuMetricKind.Temperature;
            }

            if (height < 150)
            {
                return GpuMetricKind.Power;
            }

            if (height < 160)
            {
                return GpuMetricKind.Clock;
            }

            if (height < 180)
            {
                return GpuMetricKind.Memory;
            }

            if (height < 190)
            {
                return GpuMetricKind.Bandwidth;
            }

            return incomplete.Contains(SampleSource.Custom)
                ? GpuMetricKind.Frames
                : GpuMetricKind.Shaders;
        }

        // Reached only when the first counter is absent or negative; a third counter of exactly 12
        // or 13 gives Memory, anything else, absence included, gives Fps.
        double channel = ReadCounter(
            sample,
            1590664640);
        return channel is 12 or 13
            ? GpuMetricKind.Memory
            : GpuMetricKind.Fps;
    }

    /// <summary>
    /// Resolves the counter name from the resource id on each call; a stored -1 reads the same as a
    /// missing key.
    /// </summary>
    private static double ReadCounter(SampleNotification sample, int resourceId)
    {
        string name = ClientInvariantResourceRuntime.Get(resourceId);
        return sample.GpuCounters is not null &&
               sample.GpuCounters.TryGetValue(name, out double value)
            ? value
            : -1;
    }

    /// <summary>
    /// Every selected field must be stopped or captured freshly against the current sample; one
    /// stale or missing field keeps the gate closed. GPU passes when unselected, when reported
    /// unavailable, or when the enabled-counter sample is fresh.
    /// </summary>
    private bool AreRequirementsSatisfied(SampleNotification sample)
    {
        foreach (Requirement requirement in Requirements)
        {
            if ((_selection & requirement.SelectionMask) == 0)
            {
                continue;
            }

            if (_stoppedSamples.ContainsKey(requirement.FieldName))
            {
                continue;
            }

            if (!_capturedSamples.TryGetValue(requirement.FieldName, out SampleNotification? captured) ||
                !IsFresh(captured, sample))
            {
                return false;
            }
        }

        return !_selection.HasFlag(SamplingSelection.Gpu) ||
               _gpuUnavailableSample is not null ||
               IsFresh(_gpuSample, sample);
    }

    /// <summary>
    /// Builds the gate sample by taking each field group from the sample SelectSample returns for
    /// its field name, so values can come from different samples; a few list fields fall back to a
    /// second source when the first is null.
    /// </summary>
    private SampleNotification MergeLatestSamples(SampleNotification sample)
    {
        SampleNotification fpsSample = SelectSample(
            ClientInvariantResourceRuntime.Get(1317578963),
            sample);
        SampleNotification frameTimeSample = SelectSample(
            ClientInvariantResourceRuntime.Get(1380049119),
            sample);
        SampleNotification processSample = SelectSample(
            ClientInvariantResourceRuntime.Get(1626907378),
            sample);
        SampleNotification cpuTotalSample = SelectSample(
            ClientInvariantResourceRuntime.Get(1552028855),
            sample);
        SampleNotification coreUsageSample = SelectSample(
            ClientInvariantResourceRuntime.Get(1354883038),
            sample);
        SampleNotification coreFrequencySample = SelectSample(
            ClientInvariantResourceRuntime.Get(1468508785),
            sample);
        SampleNotification memory = SelectSample(
            ClientInvariantResourceRuntime.Get(1448507555),
            sample);
        // Without the Gpu flag, GPU fields come from the current sample; with it, the enabled
        // sample wins over the unavailable one, then the current sample.
        SampleNotification gpu = (_selection & SamplingSelection.Gpu) == 0
            ? sample
            : _gpuSample ?? _gpuUnavailableSample ?? sample;
        // Starts from a new dictionary built from the current counters; state counters for each
        // field and prefixed GPU counters then overwrite matching keys.
        Dictionary<string, double> counters = sample.GpuCounters is null
            ? new Dictionary<string, double>(StringComparer.Ordinal)
            : new Dictionary<string, double>(sample.GpuCounters, StringComparer.Ordinal);
        CopyCounter(counters, fpsSample, ClientInvariantResourceRuntime.Get(1317578963));
        CopyCounter(counters, frameTimeSample, ClientInvariantResourceRuntime.Get(1380049119));
        CopyCounter(counters, processSample,
            ClientInvariantResourceRuntime.Get(1626907378));
        CopyCounter(counters, cpuTotalSample,
            ClientInvariantResourceRuntime.Get(1552028855));
        CopyCounter(counters, coreUsageSample,
            ClientInvariantResourceRuntime.Get(1354883038));
        CopyCounter(counters, coreFrequencySample,
            ClientInvariantResourceRuntime.Get(1468508785));
        CopyCounter(counters, memory,
            ClientInvariantResourceRuntime.Get(1448507555));
        CopyPrefixedCounters(counters, gpu, AppResources.StringTable.ResourceString303());
        return sample with
        {
            Fps = fpsSample.Fps,
            FrameTimeMs = frameTimeSample.FrameTimeMs,
            FrameTimesMsX10 = frameTimeSample.FrameTimesMsX10 ?? fpsSample.FrameTimesMsX10,
            FramePresentUnixMs = frameTimeSample.FramePresentUnixMs ?? fpsSample.FramePresentUnixMs,
            DeviceHostOffsetMs = fpsSample.DeviceHostOffsetMs,
            ActivityTraceFaultText = fpsSample.ActivityTraceFaultText,
            BridgeStderrPreviewText = fpsSample.BridgeStderrPreviewText,
            CpuProcessPercent = processSample.CpuProcessPercent,
            CpuTotalPercent = cpuTotalSample.CpuTotalPercent,
            Wakeups = processSample.Wakeups,
            ContextSwitches = processSample.ContextSwitches,
            CpuCorePercents = coreUsageSample.CpuCorePercents,
            CpuCoreFreqKhz = coreFrequencySample.CpuCoreFreqKhz,
            CpuCoreGovernors = coreFrequencySample.CpuCoreGovernors ?? coreUsageSample.CpuCoreGovernors,
            MemoryPssKb = memory.MemoryPssKb,
            MemoryJavaKb = memory.MemoryJavaKb,
            MemoryNativeKb = memory.MemoryNativeKb,
            MemoryRssKb = memory.MemoryRssKb,
            MemorySwapKb = memory.MemorySwapKb,
            MemoryPssBreakdownKb = memory.MemoryPssBreakdownKb,
            MemoryUssKb = memory.MemoryUssKb,
            MemoryVirtualKb = memory.MemoryVirtualKb,
            MemoryDetailBreakdownKb = memory.MemoryDetailBreakdownKb,
            GpuBackend = gpu.GpuBackend,
            GpuUsagePercent = gpu.GpuUsagePercent,
            GpuFreqKhz = gpu.GpuFreqKhz,
            GpuSemanticCounters = gpu.GpuSemanticCounters,
            GpuModel = gpu.GpuModel,
            GpuCounters = counters
        };
    }

    /// <summary>
    /// Prefers a fresh captured sample, then the stopped one, then the current sample. Fields
    /// outside _selection may be stale or absent here and then fall to the current sample.
    /// </summary>
    private SampleNotification SelectSample(string fieldName, SampleNotification current)
    {
        if (_capturedSamples.TryGetValue(fieldName, out SampleNotification? sample) &&
            IsFresh(sample, current))
        {
            return sample;
        }

        return _stoppedSamples.TryGetValue(fieldName, out SampleNotification? missing)
            ? missing
            : current;
    }

    /// <summary>
    /// Requires the same session id, compared ordinally, and a captured sample no later than the
    /// current one and at most MaxSampleAgeMs older. Example: captured at 1000, current 6000 is
    /// fresh, 6001 is stale, 900 is not fresh. Null is never fresh.
    /// </summary>
    private static bool IsFresh(SampleNotification? capturedSample, SampleNotification current)
    {
        return capturedSample is not null &&
               string.Equals(
                   capturedSample.SessionId,
                   current.SessionId,
                   StringComparison.Ordinal) &&
               current.RelativeMs >= capturedSample.RelativeMs &&
               current.RelativeMs - capturedSample.RelativeMs <= MaxSampleAgeMs;
    }

    /// <summary>
    /// Copies the single counter whose key MetricStateResolver.BuildKey derives from the field
    /// name; a missing counter leaves the target's existing value.
    /// </summary>
    private static void CopyCounter(
        IDictionary<string, double> target,
        SampleNotification source,
        string fieldName)
    {
        if (source.GpuCounters is null)
        {
            return;
        }

        string name = MetricStateResolver.BuildKey(fieldName);
        if (source.GpuCounters.TryGetValue(name, out double value))
        {
            target[name] = value;
        }
    }

    /// <summary>
    /// Overwrites each target entry whose key starts with prefix, by ordinal comparison; prefixed
    /// target keys that the source lacks are kept.
    /// </summary>
    private static void CopyPrefixedCounters(
        IDictionary<string, double> target,
        SampleNotification source,
        string prefix)
    {
        if (source.GpuCounters is null)
        {
            return;
        }

        foreach (KeyValuePair<string, double> entry in source.GpuCounters)
        {
            if (entry.Key.StartsWith(prefix, StringComparison.Ordinal))
            {
                target[entry.Key] = entry.Value;
            }
        }
    }

    /// <summary>
    /// True only when the backend string matches and the named counter is at least 1; any other
    /// backend is not excluded here.
    /// </summary>
    private static bool IsExcludedByBackend(SampleNotification sample)
    {
        return string.Equals(
                sample.GpuBackend,
                ClientInvariantResourceRuntime.Get(1657820178),
                StringComparison.Ordinal) &&
               sample.GpuCounters is not null &&
               sample.GpuCounters.TryGetValue(
                    ClientInvariantResourceRuntime.Get(1547349430),
                    out double counterValue) &&
               counterValue >= 1;
    }

    private static bool IsExcludedByDecoder(SampleNotification sample)
    {
        return sample.GpuCounters is not null &&
               sample.GpuCounters.TryGetValue(
                    ClientInvariantResourceRuntime.Get(1397465345),
                    out double counterValue) &&
               counterValue >= 1;
    }

    /// <summary>
    /// True when the first counter is present and at most 0 and the second present and above 0;
    /// missing either counter means no exclusion.
    /// </summary>
    private static bool IsExcludedBySidecar(SampleNotification sample)
    {
        if (sample.GpuCounters is null)
        {
            return false;
        }

        return sample.GpuCounters.TryGetValue(
                ClientInvariantResourceRuntime.Get(1472148945),
                out double exitCount) &&
               exitCount <= 0 &&
               sample.GpuCounters.TryGetValue(
                   ClientInvariantResourceRuntime.Get(1377716393),
                   out double availableValue) &&
               availableValue > 0;
    }

    private static bool IsExcludedByCounter(SampleNotification sample)
    {
        return sample.GpuCounters is not null &&
               sample.GpuCounters.TryGetValue(ClientInvariantResourceRuntime.Get(1476539963), out double counterValue) &&
               counterValue >= 1;
    }

    /// <summary>
    /// Any one of three conditions suffices: either of the first two counters present and at most
    /// 0, or the third present and at least 1. Missing counters never signal unavailability.
    /// </summary>
    private static bool IsGpuUnavailable(SampleNotification sample)
    {
        if (sample.GpuCounters is null)
        {
            return false;
        }

        return (sample.GpuCounters.TryGetValue(
                AppResources.StringTable.ResourceString304(),
                out double requestValue) &&
                requestValue <= 0) ||
               (sample.GpuCounters.TryGetValue(
                   AppResources.StringTable.ResourceString305(),
                   out double streamValue) &&
                streamValue <= 0) ||
               (sample.GpuCounters.TryGetValue(
                   AppResources.StringTable.ResourceString306(),
                   out double sensitivityValue) &&
                sensitivityValue >= 1);
    }

    /// <summary>
    /// Continuations run asynchronously so resolving the source inside the _sync lock does not run
    /// awaiting code on that thread while the lock is held.
    /// </summary>
    private static TaskCompletionSource<bool> CreateStartSource()
    {
        return new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>
    /// HasPayload, when set, must return true on an Active sample for TrackRequirements to retain
    /// it.
    /// </summary>
    private sealed record Requirement(
        SamplingSelection SelectionMask,
        string FieldName,
        Func<SampleNotification, bool>? HasPayload = null);
}
