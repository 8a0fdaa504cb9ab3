/*
 * Runs a capability probe for one target device and returns the checks as a report, in the order
 * they were added. The first check is always the device identity check, read through the device
 * query. A bundle check follows only when the command names a bundle. The transport then probes
 * each entry of RequiredServices, and each result becomes one check whose name carries the "dvt"
 * prefix.
 */
using ZalvaRel.Contracts.Resources;
using ZalvaRel.IosDeviceService.Commands;
using ZalvaRel.IosDeviceService.DeviceQuery;
using ZalvaRel.IosDeviceService.Localization;
using ZalvaRel.IosDeviceService.Sampling;
using ZalvaRel.IosDeviceService.Sampling.Dvt;

namespace Adapters;

internal sealed class IosCapabilityProbe : IIosCapabilityProbe
{
    /// <summary>
    /// Five check-name and service-name pairs, each turned into one check in array order.
    /// </summary>
    private static readonly ServiceProbeSpec[] RequiredServices =
    [
        new(StringTable.Text104(), ClientInvariantResourceRuntime.Get(1673307713)),
        new(StringTable.Text105(), ClientInvariantResourceRuntime.Get(1462120357)),
        new(ClientInvariantResourceRuntime.Get(1655683042), ClientInvariantResourceRuntime.Get(1446800456)),
        new(ClientInvariantResourceRuntime.Get(1595710181), ClientInvariantResourceRuntime.Get(1608786122)),
        new(ClientInvariantResourceRuntime.Get(1370675090), ClientInvariantResourceRuntime.Get(1534775840)),
    ];

    private readonly IAppleDeviceQuery deviceQuery;
    private readonly IIosDvtTransport transport;

    /// <summary>
    /// Either dependency may be omitted, and the matching AppleMobileDevice implementation is
    /// created instead.
    /// </summary>
    public IosCapabilityProbe(IAppleDeviceQuery? deviceQuery = null, IIosDvtTransport? transport = null)
    {
        this.deviceQuery = deviceQuery ?? new AppleMobileDeviceQuery();
        this.transport = transport ?? new AppleMobileDeviceDvtTransport();
    }

    public IosCapabilityProbeReport Probe(ProbeCapabilitiesCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);

        var checks = new List<IosCapabilityCheck>();
        var device = deviceQuery.ReadDevice(command.TargetUdid);
        // The device passes if either the product type or the device name is non-blank.
        var describable = !string.IsNullOrWhiteSpace(device.ProductType) || !string.IsNullOrWhiteSpace(device.DeviceName);
        checks.Add(new IosCapabilityCheck(
            "device_paired",
            describable,
            describable ? null : "device_identity_unavailable",
            describable ? ClientInvariantResourceRuntime.Get(1476284219) : "The paired device did not expose product identity."));

        // With a null or blank bundle id, ListApps is never called and no bundle check appears in
        // the report.
        if (!string.IsNullOrWhiteSpace(command.BundleId))
        {
            var apps = deviceQuery.ListApps(command.TargetUdid);
            // The comparison is ordinal and case-sensitive, so a bundle id that differs only in
            // case counts as not installed.
            var found = apps.Any(app => string.Equals(app.BundleId, command.BundleId, StringComparison.Ordinal));
            checks.Add(new IosCapabilityCheck(
                "bundle_installed",
                found,
                found ? null : "app_not_installed",
                found ? ClientInvariantResourceRuntime.Get(1304458097) : ClientInvariantResourceRuntime.Get(1665935501)));
        }

        AddServiceChecks(
            checks,
            "dvt",
            transport,
            command.TargetUdid);

        return new IosCapabilityProbeReport(command.TargetUdid, command.BundleId, checks);
    }

    private static void AddServiceChecks(List<IosCapabilityCheck> checks, string lane, IIosDvtTransport transport, string? udid)
    {
        foreach (var service in RequiredServices)
        {
            // Check names combine lane and check name with an underscore, for example "dvt_"
            // followed by the spec's CheckName.
            checks.Add(ToCheck($"{lane}_{service.CheckName}", transport.ProbeService(udid, service.ServiceName)));
        }
    }

    /// <summary>
    /// The error kind is kept only for an unavailable service, while the error detail is passed
    /// through in both cases.
    /// </summary>
    private static IosCapabilityCheck ToCheck(string name, IosDvtServiceProbeResult result)
    {
        return new IosCapabilityCheck(
            name,
            result.Available,
            result.Available ? null : result.ErrorKind,
            result.ErrorDetail);
    }

    private sealed record ServiceProbeSpec(string CheckName, string ServiceName);
}
