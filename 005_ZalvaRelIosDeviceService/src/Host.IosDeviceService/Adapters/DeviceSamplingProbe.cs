/*
 * Wraps the metric collector for probe commands. Defaults to a collector built on a new device
 * query when none is injected, and each probe call is handed to that collector unchanged.
 */
using ZalvaRel.IosDeviceService.Commands;
using ZalvaRel.IosDeviceService.DeviceQuery;
using ZalvaRel.IosDeviceService.Sampling;

namespace Adapters;

internal sealed class DeviceSamplingProbe : IIosSamplingProbe
{
    private readonly AppleMobileDeviceMetricCollector _collector;

    public DeviceSamplingProbe(AppleMobileDeviceMetricCollector? collector = null)
    {
        _collector = collector ?? new AppleMobileDeviceMetricCollector(new AppleMobileDeviceQuery());
    }

    public IosSamplingProbeReport Probe(ProbeSamplingCommand command)
    {
        return _collector.Probe(command);
    }
}
