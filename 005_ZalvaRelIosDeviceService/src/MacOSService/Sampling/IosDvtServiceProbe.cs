/*
 * Picks the metric snapshot for an execution record: the caller's fallback when no UDP capability
 * resolved to a non-blank provider name, an unavailable snapshot when that provider never ran,
 * otherwise the executed provider's own snapshot.
 */
using System;
using ZalvaRel.IosDeviceService.Localization;

namespace App.Capture;

internal sealed class SnapshotResolver
{
    public ZalvaRel.IosDeviceService.Sampling.IosMetricSnapshot Resolve(
        ExecutionRecord record,
        ZalvaRel.IosDeviceService.Sampling.IosMetricSnapshot fallbackSnapshot)
    {
        ArgumentNullException.ThrowIfNull(record, StringTable.Text7());
        ArgumentNullException.ThrowIfNull(fallbackSnapshot, StringTable.Text8());

        if (!record.ResolvedCapabilities.TryGetValue(TunnelProtocol.Udp, out ProviderResolution? resolvedCapability)
            || string.IsNullOrWhiteSpace(resolvedCapability.ResolvedProviderName))
        {
            return fallbackSnapshot;
        }

        // A resolved name with no execution entry is reported as unavailable rather than falling
        // back, so a missing run stays distinct from an unresolved capability.
        if (!record.ExecutedProviders.TryGetValue(resolvedCapability.ResolvedProviderName, out ProviderExecution? executedProvider))
        {
            return ZalvaRel.IosDeviceService.Sampling.IosMetricSnapshot.Unavailable(
                StringTable.Text9(),
                StringTable.Text10());
        }

        return executedProvider.Snapshot;
    }
}
