using System.Globalization;
using ZalvaRel.Contracts.Resources;

namespace ZalvaRel.IosDeviceService.Sampling.Dvt;

/// <summary>
/// Reports whether a DVT service is available on an iOS device as a metrics snapshot.
/// </summary>
public sealed class IosDvtServiceProbeRuntimeMetricsProvider : IIosRuntimeMetricsProvider
{
    private readonly string _backendName;

    private readonly string _availabilityCounterKey;

    private readonly string _collectorAvailabilityKey;

    private readonly string _errorCounterKey;

    private readonly string _serviceName;

    private readonly IIosDvtTransport _transport;

    /// <summary>
    /// Holds the first probe outcome, success or failure, for the life of this instance. After
    /// that, the transport is never probed again.
    /// </summary>
    private ProbeOutcome? _cachedOutcome;

    private readonly string _providerName;

    private string? _lastErrorText;

    private string? _lastStatusPhase;

    private string? _lastStatusText;

    public string ProviderName => _providerName;

    public string? LastErrorText
    {
        get => _lastErrorText;
        private set => _lastErrorText = value;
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
    /// Initializes the service-probe metrics provider with the shared DVT transport.
    /// </summary>
    /// <param name="providerName">The provider name that describes this service-probe path.</param>
    /// <param name="availabilityCounterKey">Counter key used for successful service probe publication.</param>
    /// <param name="collectorAvailabilityKey">Diagnostic key used to expose collector availability.</param>
    /// <param name="errorCounterKey">Counter key for probe failure diagnostics.</param>
    /// <param name="serviceName">The DVT service name whose availability should be reported.</param>
    /// <param name="backendName">Backend label surfaced in the returned snapshot.</param>
    /// <param name="transport">The transport used to probe the service.</param>
    public IosDvtServiceProbeRuntimeMetricsProvider(string providerName, string availabilityCounterKey, string collectorAvailabilityKey, string errorCounterKey, string serviceName, string backendName, IIosDvtTransport transport)
    {
        _providerName = providerName ?? throw new ArgumentNullException("providerName");
        _availabilityCounterKey = availabilityCounterKey ?? throw new ArgumentNullException("availabilityCounterKey");
        _collectorAvailabilityKey = collectorAvailabilityKey ?? throw new ArgumentNullException("collectorAvailabilityKey");
        _errorCounterKey = errorCounterKey ?? throw new ArgumentNullException("errorCounterKey");
        _serviceName = serviceName ?? throw new ArgumentNullException("serviceName");
        _backendName = backendName ?? throw new ArgumentNullException("backendName");
        _transport = transport ?? throw new ArgumentNullException("transport");
    }

    /// <summary>
    /// Captures one snapshot by probing the configured DVT service on the selected device.
    /// </summary>
    /// <param name="context">The sampling context containing the selected device identity.</param>
    /// <returns>The service-probe metrics projection.</returns>
    public IosMetricSnapshot Collect(IosSamplingContext context)
    {
        // Zero is passed because the overload ignores the timeout.
        return Collect(context, TimeSpan.Zero);
    }

    /// <summary>
    /// Captures one snapshot by probing the configured DVT service on the selected device; the first outcome is reused afterwards.
    /// </summary>
    /// <param name="context">The sampling context containing the selected device identity.</param>
    /// <param name="waitTimeout">Not used by this provider.</param>
    /// <returns>The service-probe metrics projection.</returns>
    public IosMetricSnapshot Collect(IosSamplingContext context, TimeSpan waitTimeout)
    {
        ArgumentNullException.ThrowIfNull(context, "context");
        // Validation runs before the cache check, so a blank Udid throws even after an outcome is
        // cached.
        ArgumentException.ThrowIfNullOrWhiteSpace(context.Udid, "context.Udid");
        // Status properties are restored from the cache so they always match the snapshot being
        // returned.
        if (_cachedOutcome != null)
        {
            LastStatusPhase = _cachedOutcome.StatusPhase;
            LastStatusText = _cachedOutcome.StatusText;
            LastErrorText = _cachedOutcome.ErrorText;
            return _cachedOutcome.Snapshot;
        }

        IosDvtServiceProbeResult entry = _transport.ProbeService(context.Udid, _serviceName);
        if (entry.Available)
        {
            LastStatusPhase = ClientInvariantResourceRuntime.Get(1486997195);
            LastStatusText = string.Format(CultureInfo.CurrentCulture, ClientTextResourceRuntime.GetSourceText(148927517), _serviceName);
            LastErrorText = null;
            // The available snapshot also starts from the Unavailable base with the same reason.
            // Only the counters and diagnostics differ: availability 1, error 0.
            IosMetricSnapshot availableSnapshot = IosMetricSnapshot.Unavailable(_backendName, ClientInvariantResourceRuntime.Get(1547593216)) with
            {
                GpuCounters = new Dictionary<string, double>(StringComparer.Ordinal)
                {
                    [_availabilityCounterKey] = 1.0,
                    [_errorCounterKey] = 0.0
                },
                Diagnostics = new Dictionary<string, double>(StringComparer.Ordinal)
                {
                    [_collectorAvailabilityKey] = 1.0
                }
            };
            // The success outcome is cached together with the status values just set.
            _cachedOutcome = new ProbeOutcome(availableSnapshot, LastStatusPhase, LastStatusText, LastErrorText);
            return availableSnapshot;
        }

        // On failure the phase is the error kind, and both status and error text are the probe's
        // detail.
        LastStatusPhase = entry.ErrorKind;
        LastStatusText = entry.ErrorDetail;
        LastErrorText = entry.ErrorDetail;
        IosMetricSnapshot unavailableSnapshot = IosMetricSnapshot.Unavailable(_backendName, ClientInvariantResourceRuntime.Get(1547593216)) with
        {
            GpuCounters = new Dictionary<string, double>(StringComparer.Ordinal)
            {
                [_availabilityCounterKey] = 0.0,
                [_errorCounterKey] = MapErrorKind(entry.ErrorKind)
            },
            Diagnostics = new Dictionary<string, double>(StringComparer.Ordinal)
            {
                [_collectorAvailabilityKey] = 0.0
            }
        };
        // A failed probe is cached too, so this instance keeps reporting the same failure without
        // retrying.
        _cachedOutcome = new ProbeOutcome(unavailableSnapshot, LastStatusPhase, LastStatusText, LastErrorText);
        return unavailableSnapshot;
    }

    /// <summary>
    /// Maps service-probe failures into numeric diagnostics.
    /// </summary>
    /// <param name="errorKind">The failure category emitted by the service probe.</param>
    /// <returns>A numeric diagnostic value.</returns>
    private static double MapErrorKind(string errorKind)
    {
        // The match is exact and ordinal, and the underscore and hyphen spellings map to 4 and 5.
        // Any other kind maps to 0, the same value the error counter has on success.
        return errorKind switch
        {
            "unsupported" => 1.0,
            "unavailable" => 2.0,
            "missing_resource" => 3.0,
            "invalid_payload" => 4.0,
            "invalid-payload" => 5.0,
            _ => 0.0,
        };
    }

    private sealed record ProbeOutcome(IosMetricSnapshot Snapshot, string? StatusPhase, string? StatusText, string? ErrorText);
}
