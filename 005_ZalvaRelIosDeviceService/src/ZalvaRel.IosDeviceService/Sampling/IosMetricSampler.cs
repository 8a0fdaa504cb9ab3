/*
 * Produces one merged metric snapshot per execution record. It picks the snapshot of the provider
 * resolved for the Tcp tunnel protocol and asks the resolver for a second snapshot derived from
 * it. It then passes both to IosMetricMerger in Streaming mode. A missing resolution or execution
 * yields an Unavailable snapshot instead of an error.
 */
using ZalvaRel.IosDeviceService.Localization;
using ZalvaRel.IosDeviceService.Sampling;

namespace App.Capture;

internal sealed class IosMetricSampler
{
    private readonly IosMetricMerger _merger;
    private readonly SnapshotResolver _resolver;

    public IosMetricSampler(IosMetricMerger merger, SnapshotResolver resolver)
    {
        _merger = merger;
        _resolver = resolver;
    }

    public IosMetricSnapshot Sample(ExecutionRecord context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // Null metadata becomes an empty instance, so the merger always gets a value.
        SampleMetadata metadata = context.Metadata ?? SampleMetadata.Empty();
        IosMetricSnapshot sysmontapSnapshot = SelectSnapshot(context, TunnelProtocol.Tcp);
        IosMetricSnapshot graphicsSnapshot = _resolver.Resolve(context, sysmontapSnapshot);
        return _merger.Merge(
            metadata,
            context.Diagnostics,
            sysmontapSnapshot,
            graphicsSnapshot,
            ReadMode.Streaming);
    }

    /// <summary>
    /// Two lookups: capability to resolved provider name, then name to executed provider. A blank
    /// name counts as unresolved.
    /// </summary>
    private static IosMetricSnapshot SelectSnapshot(ExecutionRecord context, TunnelProtocol providerName)
    {
        if (!context.ResolvedCapabilities.TryGetValue(providerName, out ProviderResolution? resolution)
            || string.IsNullOrWhiteSpace(resolution.ResolvedProviderName))
        {
            return IosMetricSnapshot.Unavailable(StringTable.Text9(), StringTable.Text10());
        }

        if (!context.ExecutedProviders.TryGetValue(resolution.ResolvedProviderName, out ProviderExecution? providerSnapshot))
        {
            return IosMetricSnapshot.Unavailable(StringTable.Text9(), StringTable.Text10());
        }

        return providerSnapshot.Snapshot;
    }
}
