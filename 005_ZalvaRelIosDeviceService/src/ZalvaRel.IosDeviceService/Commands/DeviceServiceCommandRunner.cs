/*
 * Runs a parsed command by matching its runtime record type and calling the service for it. The
 * result is wrapped in DeviceServiceResponse.Success, or in Failure when no service handles the
 * command. Each constructor dependency is optional; a null one is replaced by a default. The
 * default capability probe is built on whichever device query ends up in use. Commands with no
 * handler return a failure response instead of throwing.
 */
using System.Globalization;
using Adapters;
using ZalvaRel.IosDeviceService.Contracts;
using ZalvaRel.IosDeviceService.DeviceQuery;
using ZalvaRel.IosDeviceService.Sampling;

namespace ZalvaRel.IosDeviceService.Commands;

/// <summary>
/// Runs parsed iOS Device Service commands.
/// </summary>
public sealed class DeviceServiceCommandRunner
{
    /// <summary>
    /// Both the Sample arm and the fallback arm report failures with this code.
    /// </summary>
    private const string DefaultErrorCode = "IOS_DEVICE_QUERY_FAILED";

    private readonly IAppleDeviceQuery _deviceQuery;
    private readonly IIosSamplingProbe _samplingProbe;
    private readonly IIosCapabilityProbe _capabilityProbe;
    private readonly IIosTransportProbe _transportProbe;
    private readonly IIosTunnelPrewarmer _tunnelPrewarmer;

    /// <summary>
    /// Initializes a new instance of the <see cref="DeviceServiceCommandRunner" /> class.
    /// </summary>
    /// <param name="deviceQuery">Device query service.</param>
    /// <param name="samplingProbe">Sampling probe service.</param>
    /// <param name="capabilityProbe">Capability probe service.</param>
    /// <param name="transportProbe">Transport probe service.</param>
    /// <param name="tunnelPrewarmer">Tunnel and diagnostics relay prewarmer.</param>
    public DeviceServiceCommandRunner(
        IAppleDeviceQuery? deviceQuery = null,
        IIosSamplingProbe? samplingProbe = null,
        IIosCapabilityProbe? capabilityProbe = null,
        IIosTransportProbe? transportProbe = null,
        IIosTunnelPrewarmer? tunnelPrewarmer = null)
    {
        // The default query is the private stub below, so device queries answer without reaching a
        // device.
        _deviceQuery = deviceQuery ?? new StubAppleDeviceQuery();
        _samplingProbe = samplingProbe ?? new DeviceSamplingProbe();
        // This must run after _deviceQuery is set, because the default capability probe is built
        // on it. That lets the probe and the runner share the same query, whether injected or
        // stubbed.
        _capabilityProbe = capabilityProbe ?? new IosCapabilityProbe(_deviceQuery, null);
        _transportProbe = transportProbe ?? new DefaultTransportProbe();
        _tunnelPrewarmer = tunnelPrewarmer ?? new Pymobiledevice3IosTunnelPrewarmer(null, null, null);
    }

    /// <summary>
    /// Runs a command.
    /// </summary>
    /// <param name="command">Command to run.</param>
    /// <returns>Command response.</returns>
    public DeviceServiceResponse Run(DeviceServiceCommand command)
    {
        // A null command throws here instead of reaching the discard arm and being reported as an
        // unsupported kind.
        ArgumentNullException.ThrowIfNull(command);

        // The command records are sealed, so at most one arm matches each type and the arm order
        // does not change the result. Every SampleCommand gets a failure response. Any other
        // unmatched type reports its Kind in the message.
        return command switch
        {
            ListDevicesCommand => DeviceServiceResponse.Success(_deviceQuery.ListDevices()),
            ReadDeviceCommand read => DeviceServiceResponse.Success(_deviceQuery.ReadDevice(read.TargetUdid)),
            ListAppsCommand apps => DeviceServiceResponse.Success(_deviceQuery.ListApps(apps.TargetUdid)),
            SampleCommand => DeviceServiceResponse.Failure(DefaultErrorCode, "Use ProbeSample once per-sample payload mapping is implemented."),
            ProbeSamplingCommand probe => DeviceServiceResponse.Success(_samplingProbe.Probe(probe)),
            ProbeCapabilitiesCommand probe => DeviceServiceResponse.Success(_capabilityProbe.Probe(probe)),
            ProbeTransportCommand probe => DeviceServiceResponse.Success(_transportProbe.Probe(probe)),
            PrewarmTunnelCommand probe => DeviceServiceResponse.Success(_tunnelPrewarmer.Prewarm(probe)),
            _ => DeviceServiceResponse.Failure(DefaultErrorCode, string.Format(CultureInfo.CurrentCulture, "Unsupported command '{0}'.", command.Kind))
        };
    }

    /// <summary>
    /// Satisfies IAppleDeviceQuery with empty results: the list calls return empty arrays.
    /// </summary>
    private sealed class StubAppleDeviceQuery : IAppleDeviceQuery
    {
        public IReadOnlyList<DeviceSummaryDto> ListDevices()
        {
            return Array.Empty<DeviceSummaryDto>();
        }

        public DeviceDetailsDto ReadDevice(string udid)
        {
            // Only the requested udid is echoed back; every other detail field is null.
            return new DeviceDetailsDto(udid, null, null, null, null, null, null);
        }

        public IReadOnlyList<AppInfoDto> ListApps(string udid)
        {
            return Array.Empty<AppInfoDto>();
        }
    }
}
