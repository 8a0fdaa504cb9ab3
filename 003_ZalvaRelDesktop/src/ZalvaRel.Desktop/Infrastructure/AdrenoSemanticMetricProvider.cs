/*
 * Supplies GPU counter metrics for a connected device from an Adreno resolver, and also provides a
 * provider that returns nothing. AdrenoSemanticMetricProvider normalizes the device's GPU info and
 * asks the resolver for supported counters or required request specs. It can narrow the counters
 * through an optional runtime filter. Metric groups are built from those counters by the default
 * semantic catalog. A resolver exception, a disabled resolver, or GPU info that normalizes to one
 * specific resource value yields empty results instead of an error. EmptySemanticMetricProvider is
 * one shared instance that returns empty lists for every query.
 */
namespace SessionExport;

using System;
using System.Collections.Generic;
using JsonContexts;
using ZalvaRel.Contracts.Devices;
using ZalvaRel.Contracts.Messages;
using ZalvaRel.Desktop;
using ZalvaRel.Infrastructure.Android.GpuCounters;
using ZalvaRel.Infrastructure.Android.GpuCounters.PerfSemantic;

internal sealed class AdrenoSemanticMetricProvider : ISemanticMetricProvider
{
    private readonly IAdrenoDynamicSemanticResolver resolver;
    /// <summary>
    /// Optional. Receives the device and the resolver's counters and returns the list to report.
    /// </summary>
    private readonly Func<ConnectedDeviceDetails, IReadOnlyList<GpuSemanticCounter>, IReadOnlyList<GpuSemanticCounter>>? runtimeMetricFilter;

    public AdrenoSemanticMetricProvider(IAdrenoDynamicSemanticResolver resolver, Func<ConnectedDeviceDetails, IReadOnlyList<GpuSemanticCounter>, IReadOnlyList<GpuSemanticCounter>>? runtimeMetricFilter = null)
    {
        this.resolver = resolver ?? throw new ArgumentNullException(AppResources.StringTable.ResourceString627());
        this.runtimeMetricFilter = runtimeMetricFilter;
    }

    /// <summary>
    /// Goes through GetGpuCounters, so groups follow the same empty-result rules.
    /// </summary>
    public IReadOnlyList<SemanticMetricGroup> GetMetricGroups(ConnectedDeviceDetails deviceDetails)
    {
        var counters = this.GetGpuCounters(deviceDetails);

        return SemanticCatalog.Default.GetMetricGroups(counters);
    }

    public IReadOnlyList<string> GetMetricNames(ConnectedDeviceDetails deviceDetails)
    {
        // deviceDetails may be null, in which case Normalize receives a null GPU info.
        var normalizedGpuInfo = AdrenoGpuIdentityResolver.Normalize(deviceDetails?.GpuInfo);
        // GPU info matching this resource value, or a disabled resolver, means no metrics.
        if (string.Equals(normalizedGpuInfo, ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1544672569), StringComparison.Ordinal)
            || !this.resolver.IsEnabled)
        {
            return Array.Empty<string>();
        }

        // Any resolver exception is swallowed and reported as no metrics.
        try
        {
            return this.resolver.GetRequiredCounterRequestSpecs(normalizedGpuInfo);
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    public IReadOnlyList<GpuSemanticCounter> GetGpuCounters(ConnectedDeviceDetails deviceDetails)
    {
        var normalizedGpuInfo = AdrenoGpuIdentityResolver.Normalize(deviceDetails?.GpuInfo);
        if (string.Equals(normalizedGpuInfo, ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1544672569), StringComparison.Ordinal)
            || !this.resolver.IsEnabled)
        {
            return Array.Empty<GpuSemanticCounter>();
        }

        try
        {
            var counters = this.resolver.GetSupportedMetrics(normalizedGpuInfo);

            // The filter is skipped when deviceDetails is null, because the filter takes the
            // device as input.
            if (deviceDetails is not null && this.runtimeMetricFilter is not null)
            {
                return this.runtimeMetricFilter(deviceDetails, counters);
            }

            return counters;
        }
        catch
        {
            return Array.Empty<GpuSemanticCounter>();
        }
    }
}

internal sealed class EmptySemanticMetricProvider : ISemanticMetricProvider
{
    /// <summary>
    /// A single shared instance; the private constructor prevents creating others.
    /// </summary>
    public static readonly EmptySemanticMetricProvider Instance = new();

    private EmptySemanticMetricProvider()
    {
    }

    public IReadOnlyList<SemanticMetricGroup> GetMetricGroups(
        ConnectedDeviceDetails deviceDetails)
        => Array.Empty<SemanticMetricGroup>();

    public IReadOnlyList<string> GetMetricNames(ConnectedDeviceDetails deviceDetails)
        => Array.Empty<string>();

    public IReadOnlyList<GpuSemanticCounter> GetGpuCounters(
        ConnectedDeviceDetails deviceDetails)
        => Array.Empty<GpuSemanticCounter>();
}
