/*
 * Resolves which iOS runtime providers to run for both capabilities in a given phase and collects
 * one snapshot from each through a shared hub. The results are bundled into an ExecutionRecord.
 * Probe does this in the starting phase and turns the record into a report.
 */
using App.Capture;
using ZalvaRel.IosDeviceService.Commands;
using ZalvaRel.IosDeviceService.DeviceQuery;
using ZalvaRel.IosDeviceService.Sampling;

namespace Adapters;

/// <summary>Runs the configured runtime providers once: the providers the selector picks for both capabilities.</summary>
internal sealed class AppleMobileDeviceMetricCollector : IDisposable
{
    private readonly IAppleDeviceQuery _query;
    private readonly Lazy<RuntimeMetricsHub> _hub;

    public AppleMobileDeviceMetricCollector(IAppleDeviceQuery query, RuntimeMetricsHub? hub = null)
    {
        _query = query ?? throw new ArgumentNullException(nameof(query));
        // The hub, whether passed in or new, is built on first use, so a collector that never runs
        // creates none.
        _hub = new Lazy<RuntimeMetricsHub>(() => hub ?? new RuntimeMetricsHub());
    }

    public IosSamplingProbeReport Probe(ProbeSamplingCommand command)
    {
        var record = Execute(IosSamplingContext.ForProbe(command), SamplingPhase.Starting);
        return new SamplingProbeReporter(new IosMetricMerger()).CreateReport(command, record);
    }

    public ExecutionRecord Execute(IosSamplingContext context, SamplingPhase phase)
    {
        var selection = new ProviderSelector().Resolve(new ProviderRequest([TunnelProtocol.Tcp, TunnelProtocol.Udp], phase), _hub.Value.ProviderRegistry);
        var executed = new Dictionary<string, ProviderExecution>(StringComparer.Ordinal);
        foreach (var providerName in selection.ProviderExecutionPlan)
        {
            // Providers run one after another in plan order. Arguments evaluate left to right, so
            // each provider's last error is read after its snapshot call.
            executed[providerName] = new ProviderExecution(_hub.Value.CollectSnapshot(providerName, context), _hub.Value.GetLastError(providerName));
        }

        return new ExecutionRecord(SampleMetadata.Empty(), new DeviceMetrics(), selection.ResolvedCapabilities, executed);
    }

    public void Dispose()
    {
        // Disposes the hub only if it was ever created, and that includes a hub supplied by the
        // caller.
        if (_hub.IsValueCreated)
        {
            _hub.Value.Dispose();
        }
    }
}
