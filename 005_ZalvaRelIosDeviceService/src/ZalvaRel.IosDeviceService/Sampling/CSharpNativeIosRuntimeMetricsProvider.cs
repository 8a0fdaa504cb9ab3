/*
 * Routes each runtime metrics request down one of three paths: a native sysmontap collector, a
 * native graphics collector optionally merged with a GPU DTX snapshot, or an inner DVT service
 * probe provider that also receives every ProbeSampling request. Collectors are delegates passed
 * to the internal constructor; a null delegate turns its path off, and the public constructor
 * builds only the ones whose provider name matches. Every Collect call rewrites all three Last*
 * status properties, so they describe only the most recent call. Exceptions from the native
 * collectors do not escape; they become unavailable snapshots with diagnostic counters built from
 * PhaseTracker and the exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Adapters;
using App.Capture;
using ZalvaRel.Contracts.Resources;
using ZalvaRel.IosDeviceService.DeviceQuery;
using ZalvaRel.IosDeviceService.Localization;
using ZalvaRel.IosDeviceService.Sampling.Dvt;

namespace ZalvaRel.IosDeviceService.Sampling;

/// <summary>
/// 包装 C# 原生 Runtime 采样器。sysmontap 与 graphics provider 使用各自的原生采集器，
/// graphics 采集结果可合并 Apple GPU DTX 指标；其余情况交给 DVT 服务探测 provider。
/// 采集器异常时返回带诊断计数的不可用快照。
/// </summary>
public sealed class CSharpNativeIosRuntimeMetricsProvider : IIosRuntimeMetricsProvider, IDisposable
{
    private const string SysmontapProviderName = "com.apple.instruments.server.services.sysmontap";
    private const string GraphicsProviderName = "com.apple.instruments.server.services.graphics.opengl";
    private const string SysmontapStatusPhase = "ios_csharp_native.sysmontap_probe";
    private const string GraphicsStatusPhase = "ios_csharp_native.graphics_probe";
    /// <summary>
    /// Always constructed, and the only path used when no native collector applies or the context
    /// is in ProbeSampling mode.
    /// </summary>
    private readonly IosDvtServiceProbeRuntimeMetricsProvider _innerProvider;
    /// <summary>
    /// A null delegate disables that path, because each mode check requires it; the object each
    /// delegate is bound to (its Target) is what Dispose releases.
    /// </summary>
    private readonly Func<IosSamplingContext, IosMetricSnapshot>? _sysmontapCollector;
    private readonly Func<IosSamplingContext, IosMetricSnapshot>? _graphicsCollector;
    private readonly Func<IosSamplingContext, IosMetricSnapshot>? _gpuDtxCollector;
    private readonly string _providerName;
    private string? _lastError;
    private string? _lastStatusPhase;
    private string? _lastStatusText;

    /// <summary>
    /// Chooses the success counter key and status column by comparing providerName with
    /// StringTable.Text105, creates a new AppleMobileDeviceDvtTransport, and builds each sampler
    /// only when the name matches ordinally, so any other name gets no native collectors; passing
    /// appleGpuDtxEnabled as false leaves the GPU DTX collector null even for the Text105 name.
    /// </summary>
    public CSharpNativeIosRuntimeMetricsProvider(
        string providerName,
        string availabilityCounterKey,
        string collectorAvailabilityKey,
        string errorCounterKey,
        bool appleGpuDtxEnabled = true)
        : this(providerName, availabilityCounterKey, collectorAvailabilityKey, errorCounterKey,
            providerName == StringTable.Text105() ? StringTable.Text195() : StringTable.Text287(),
            providerName == StringTable.Text105() ? StringTable.Text289() : StringTable.Text288(),
            new AppleMobileDeviceDvtTransport(),
            string.Equals(providerName, StringTable.Text104(), StringComparison.Ordinal)
                ? new SysmonTapSampler(new AppleMobileDeviceQuery()).Sample
                : null,
            string.Equals(providerName, StringTable.Text105(), StringComparison.Ordinal)
                ? new IosGraphicsSampler(false).Sample
                : null,
            string.Equals(providerName, StringTable.Text105(), StringComparison.Ordinal)
                && appleGpuDtxEnabled
                ? new GpuSampler().Sample
                : null)
    {
    }

    /// <summary>
    /// Throws ArgumentNullException for a null providerName; every remaining argument is passed
    /// unchanged to the inner probe provider, which is created here once per instance.
    /// </summary>
    internal CSharpNativeIosRuntimeMetricsProvider(
        string providerName,
        string availabilityCounterKey,
        string collectorAvailabilityKey,
        string errorCounterKey,
        string successCounterKey,
        string statusColumnName,
        IIosDvtTransport transport,
        Func<IosSamplingContext, IosMetricSnapshot>? sysmontapCollector = null,
        Func<IosSamplingContext, IosMetricSnapshot>? graphicsCollector = null,
        Func<IosSamplingContext, IosMetricSnapshot>? gpuDtxCollector = null)
    {
        _providerName = providerName ?? throw new ArgumentNullException(StringTable.Text60());
        _sysmontapCollector = sysmontapCollector;
        _graphicsCollector = graphicsCollector;
        _gpuDtxCollector = gpuDtxCollector;
        _innerProvider = new IosDvtServiceProbeRuntimeMetricsProvider(
            providerName,
            availabilityCounterKey,
            collectorAvailabilityKey,
            errorCounterKey,
            successCounterKey,
            statusColumnName,
            transport);
    }

    public string ProviderName => _providerName;

    public string? LastErrorText
    {
        get => _lastError;
        private set => _lastError = value;
    }

    public string? LastStatusPhase
    {
        get => _lastStatusPhase;
        private set => _lastStatusPhase = value;
    }

    public string? LastStatusText
    {
        get => _lastStatusText;
        private set => _lastStatusText = value;
    }

    /// <summary>
    /// Uses a zero wait timeout; only the inner probe path receives the timeout, and the native
    /// collectors ignore it.
    /// </summary>
    public IosMetricSnapshot Collect(IosSamplingContext context)
    {
        return Collect(context, TimeSpan.Zero);
    }

    public IosMetricSnapshot Collect(IosSamplingContext context, TimeSpan waitTimeout)
    {
        if (IsSysmontapCollectorMode(context))
        {
            // Both PhaseTracker records are made before the collector runs, so they are in place
            // even when the collector throws.
            PhaseTracker.Record(context.SessionId, ClientInvariantResourceRuntime.Get(1514135980), 12, null);

            IosMetricSnapshot snapshot;
            try
            {
                PhaseTracker.Record(context.SessionId, ClientInvariantResourceRuntime.Get(1550751725), 13, null);
                snapshot = _sysmontapCollector!(context);
            }
            catch (Exception exc)
            {
                // The status text names only the exception type, while LastErrorText also carries
                // the exception message.
                LastStatusPhase = ClientInvariantResourceRuntime.Get(1569616763);
                LastStatusText = string.Format(CultureInfo.CurrentCulture, ClientTextResourceRuntime.GetSourceText(232000421), exc.GetType().Name);
                LastErrorText = string.Format(CultureInfo.CurrentCulture, ClientTextResourceRuntime.GetSourceText(419083521), exc.GetType().Name, exc.Message);
                return CreateSysmontapExceptionFallback(context, exc);
            }

            // Availability is read back from the returned snapshot, so a collector that returns
            // normally can still report failure; LastErrorText then repeats the status text, and
            // it is null on success.
            var mainAvailable = snapshot.IsProviderAvailable(StringTable.Text104());
            LastStatusPhase = mainAvailable ? ClientInvariantResourceRuntime.Get(1465131475) : ClientInvariantResourceRuntime.Get(1314635477);
            LastStatusText = mainAvailable ? ClientInvariantResourceRuntime.Get(1362305014) : ClientTextResourceRuntime.GetSourceText(214656711);
            LastErrorText = mainAvailable ? null : LastStatusText;
            return snapshot;
        }

        if (IsGraphicsCollectorMode(context))
        {
            IosMetricSnapshot snapshot;
            try
            {
                snapshot = _graphicsCollector!(context);
            }
            catch (Exception exc)
            {
                LastStatusPhase = ClientInvariantResourceRuntime.Get(1569616763);
                LastStatusText = string.Format(CultureInfo.CurrentCulture, ClientTextResourceRuntime.GetSourceText(119013619), exc.GetType().Name);
                LastErrorText = string.Format(CultureInfo.CurrentCulture, ClientTextResourceRuntime.GetSourceText(419083521), exc.GetType().Name, exc.Message);
                return CreateCollectorExceptionFallback(
                    context,
                    exc,
                    ClientInvariantResourceRuntime.Get(1421863809),
                    ClientInvariantResourceRuntime.Get(1544114294),
                    ClientInvariantResourceRuntime.Get(1605523408),
                    ClientInvariantResourceRuntime.Get(1511525758));
            }

            // GPU DTX data is requested only after the graphics collector succeeds; CollectGpuDtx
            // does not throw, so a GPU failure is merged in as diagnostic counters instead of
            // discarding the graphics result.
            var gpuSnapshot = ShouldCollectGpuDtx(context) ? CollectGpuDtx(context) : null;
            if (gpuSnapshot is not null)
            {
                snapshot = MergeGpuStatistics(snapshot, gpuSnapshot);
            }

            // Availability is taken from the merged snapshot, which keeps every property of the
            // main graphics snapshot except GpuCounters and Diagnostics.
            var available = snapshot.IsProviderAvailable(ClientInvariantResourceRuntime.Get(1421863809));
            LastStatusPhase = available ? ClientInvariantResourceRuntime.Get(1465131475) : ClientInvariantResourceRuntime.Get(1314635477);
            LastStatusText = available
                ? ClientInvariantResourceRuntime.Get(1629533982)
                : ClientTextResourceRuntime.GetSourceText(197362301);
            LastErrorText = available ? null : LastStatusText;
            return snapshot;
        }

        // Status properties are copied after the inner call, so they reflect that call rather than
        // an earlier native one.
        var metricsSnapshot = _innerProvider.Collect(context, waitTimeout);
        LastStatusPhase = _innerProvider.LastStatusPhase;
        LastStatusText = _innerProvider.LastStatusText;
        LastErrorText = _innerProvider.LastErrorText;
        return metricsSnapshot;
    }

    /// <summary>
    /// Releases the sampler objects the delegates are bound to when they implement IDisposable; the
    /// ReferenceEquals check skips a delegate bound to this instance, so Dispose cannot call
    /// itself.
    /// </summary>
    public void Dispose()
    {
        if (_sysmontapCollector?.Target is IDisposable sysmontapDisposable && !ReferenceEquals(sysmontapDisposable, this))
        {
            sysmontapDisposable.Dispose();
        }

        if (_graphicsCollector?.Target is IDisposable graphicsDisposable && !ReferenceEquals(graphicsDisposable, this))
        {
            graphicsDisposable.Dispose();
        }

        if (_gpuDtxCollector?.Target is IDisposable gpuDtxDisposable && !ReferenceEquals(gpuDtxDisposable, this))
        {
            gpuDtxDisposable.Dispose();
        }
    }

    /// <summary>
    /// Combines both snapshots' counter and diagnostic maps, with GPU values winning on shared
    /// keys. The result is always copied into a new dictionary because MergeNumericDictionary may
    /// return one of the input maps, which must stay unmodified. Both maps get a marker key set to
    /// 1, and a second marker is added when the GPU snapshot has no counters. A fallback from
    /// CreateGpuDtxExceptionFallback always carries counters, so it gets only the first marker.
    /// </summary>
    private static IosMetricSnapshot MergeGpuStatistics(IosMetricSnapshot mainSnapshot, IosMetricSnapshot gpuSnapshot)
    {
        var gpuCounters = MergeNumericDictionary(mainSnapshot.GpuCounters, gpuSnapshot.GpuCounters)
            is { } mergedGpuCounters
            ? new Dictionary<string, double>(mergedGpuCounters, StringComparer.Ordinal)
            : new Dictionary<string, double>(StringComparer.Ordinal);
        var diagnostics = MergeNumericDictionary(mainSnapshot.Diagnostics, gpuSnapshot.Diagnostics)
            is { } mergedDiagnostics
            ? new Dictionary<string, double>(mergedDiagnostics, StringComparer.Ordinal)
            : new Dictionary<string, double>(StringComparer.Ordinal);
        gpuCounters[ClientInvariantResourceRuntime.Get(1571469220)] = 1;
        diagnostics[ClientInvariantResourceRuntime.Get(1571469220)] = 1;
        if (gpuSnapshot.GpuCounters is null or { Count: 0 })
        {
            gpuCounters[ClientInvariantResourceRuntime.Get(1303446702)] = 1;
            diagnostics[ClientInvariantResourceRuntime.Get(1303446702)] = 1;
        }

        return mainSnapshot with
        {
            GpuCounters = gpuCounters,
            Diagnostics = diagnostics,
        };
    }

    /// <summary>
    /// Turns any collector exception into the snapshot from CreateGpuDtxExceptionFallback, so the
    /// graphics path always has something to merge.
    /// </summary>
    private IosMetricSnapshot CollectGpuDtx(IosSamplingContext context)
    {
        try
        {
            return _gpuDtxCollector!(context);
        }
        catch (Exception exc)
        {
            return CreateGpuDtxExceptionFallback(context, exc);
        }
    }

    /// <summary>
    /// ProbeSampling never runs GPU DTX, matching the mode checks that send probe requests to the
    /// inner provider.
    /// </summary>
    private bool ShouldCollectGpuDtx(IosSamplingContext context)
    {
        return _gpuDtxCollector is not null
            && context.Mode != IosCollectionMode.ProbeSampling;
    }

    /// <summary>
    /// The right-hand map overrides the left key by key, except for the key read into
    /// networkAvailable, where a left value of at least 1 is kept. For example, left {that key: 1,
    /// x: 2} and right {that key: 0, x: 5} give {that key: 1, x: 5}. When either side is null or
    /// empty, the other input is returned as is, which may be null.
    /// </summary>
    private static IReadOnlyDictionary<string, double>? MergeNumericDictionary(
        IReadOnlyDictionary<string, double>? left,
        IReadOnlyDictionary<string, double>? right)
    {
        if (left is null || left.Count == 0)
        {
            return right;
        }

        if (right is null || right.Count == 0)
        {
            return left;
        }

        var merged = new Dictionary<string, double>(left, StringComparer.Ordinal);
        foreach (var pair in right)
        {
            merged[pair.Key] = pair.Value;
        }

        if (left.TryGetValue(ClientInvariantResourceRuntime.Get(1484224483), out var networkAvailable)
            && networkAvailable >= 1)
        {
            merged[ClientInvariantResourceRuntime.Get(1484224483)] = networkAvailable;
        }

        return merged;
    }

    /// <summary>
    /// Starts from the session's PhaseTracker counters and then overwrites fixed keys: flag entries
    /// set to 1, two entries set to 13, a simple hash of the exception type name, and the message
    /// length. The same values go into GpuCounters and into a separate Diagnostics copy.
    /// </summary>
    private static IosMetricSnapshot CreateGpuDtxExceptionFallback(
        IosSamplingContext context,
        Exception exc)
    {
        var diagnostics = new Dictionary<string, double>(PhaseTracker.GetCounters(context.SessionId), StringComparer.Ordinal)
        {
            [ClientInvariantResourceRuntime.Get(1357085995)] = 1,
            [ClientInvariantResourceRuntime.Get(1429471811)] = 1,
            [ClientInvariantResourceRuntime.Get(1383588839)] = 13,
            [ClientInvariantResourceRuntime.Get(1547748709)] = 13,
            [ClientInvariantResourceRuntime.Get(1329377743)] = 1,
            [ClientInvariantResourceRuntime.Get(1501896368)] = StringHashing.ComputeSimpleHash(exc.GetType().FullName ?? exc.GetType().Name),
            [ClientInvariantResourceRuntime.Get(1691092695)] = exc.Message.Length,
        };
        return IosMetricSnapshot.Unavailable(
            ClientInvariantResourceRuntime.Get(1423946225), ClientInvariantResourceRuntime.Get(1547593216)) with
        {
            GpuCounters = diagnostics,
            Diagnostics = new Dictionary<string, double>(diagnostics, StringComparer.Ordinal),
        };
    }

    /// <summary>
    /// All three conditions must hold: a collector exists, ProviderName equals StringTable.Text104
    /// ordinally, and the context is not in ProbeSampling mode.
    /// </summary>
    private bool IsSysmontapCollectorMode(IosSamplingContext context)
    {
        return _sysmontapCollector is not null
               && string.Equals(ProviderName, StringTable.Text104(), StringComparison.Ordinal)
               && context.Mode != IosCollectionMode.ProbeSampling;
    }

    private bool IsGraphicsCollectorMode(IosSamplingContext context)
    {
        return _graphicsCollector is not null
               && string.Equals(ProviderName, StringTable.Text105(), StringComparison.Ordinal)
               && context.Mode != IosCollectionMode.ProbeSampling;
    }

    /// <summary>
    /// Uses the same fallback as the graphics path, with StringTable.Text104 as the provider name
    /// and its own error, sample and unavailable-provider keys.
    /// </summary>
    private static IosMetricSnapshot CreateSysmontapExceptionFallback(
        IosSamplingContext context,
        Exception exc)
    {
        return CreateCollectorExceptionFallback(
            context,
            exc,
            StringTable.Text104(),
            ClientInvariantResourceRuntime.Get(1377716393),
            ClientInvariantResourceRuntime.Get(1636831618),
            ClientInvariantResourceRuntime.Get(1320353040));
    }

    /// <summary>
    /// Starts from the session's PhaseTracker counters, so the entries below overwrite any clashing
    /// keys. The per-provider key, formatted with providerName, is set to 0 and errorCounterKey to
    /// 6. A flag, a hash of the exception type name and the message length are added as well.
    /// </summary>
    private static IosMetricSnapshot CreateCollectorExceptionFallback(
        IosSamplingContext context,
        Exception exc,
        string providerName,
        string errorCounterKey,
        string samplesCounterKey,
        string unavailableProviderName)
    {
        var counters = new Dictionary<string, double>(PhaseTracker.GetCounters(context.SessionId), StringComparer.Ordinal)
        {
            [string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1371488534), providerName)] = 0,
            [errorCounterKey] = 6,
            [ClientInvariantResourceRuntime.Get(1392995762)] = 1,
            [ClientInvariantResourceRuntime.Get(1418850320)] = StringHashing.ComputeSimpleHash(exc.GetType().FullName ?? exc.GetType().Name),
            [ClientInvariantResourceRuntime.Get(1457025090)] = exc.Message.Length,
        };
        // Diagnostics repeats every counter and adds samplesCounterKey forced to 0, so sample
        // counts read as zero for a failed collection.
        var diagnostics = new Dictionary<string, double>(counters, StringComparer.Ordinal)
        {
            [samplesCounterKey] = 0,
        };
        return IosMetricSnapshot.Unavailable(unavailableProviderName, ClientInvariantResourceRuntime.Get(1547593216)) with
        {
            GpuCounters = counters,
            Diagnostics = diagnostics,
        };
    }
}
