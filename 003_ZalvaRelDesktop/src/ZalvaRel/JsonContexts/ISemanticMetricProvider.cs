/*
 * Three lookups, each taking one ConnectedDeviceDetails and returning a read-only list: metric
 * groups, metric names and GPU counters.
 */
using System.Collections.Generic;
using ZalvaRel.Contracts.Devices;
using ZalvaRel.Contracts.Messages;
using ZalvaRel.Desktop;

namespace JsonContexts;

internal interface ISemanticMetricProvider
{
    IReadOnlyList<SemanticMetricGroup> GetMetricGroups(ConnectedDeviceDetails deviceDetails);
    IReadOnlyList<string> GetMetricNames(ConnectedDeviceDetails deviceDetails);
    IReadOnlyList<GpuSemanticCounter> GetGpuCounters(ConnectedDeviceDetails deviceDetails);
}
