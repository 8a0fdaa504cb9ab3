/*
 * Enumerates eight device service command kinds, from ListDevices through PrewarmTunnel.
 */
namespace ZalvaRel.IosDeviceService.Commands;

public enum DeviceServiceCommandKind
{
    ListDevices,
    ReadDevice,
    ListApps,
    Sample,
    ProbeSampling,
    ProbeCapabilities,
    ProbeTransport,
    PrewarmTunnel
}
