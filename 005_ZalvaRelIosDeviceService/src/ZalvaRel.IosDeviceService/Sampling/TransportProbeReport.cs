/*
 * Records describing a device's transport probe: its Udid, the capability checks, and an optional
 * tunnel handshake.
 */
namespace ZalvaRel.IosDeviceService.Sampling;

public sealed record IosTransportProbeReport(
    string Udid,
    IReadOnlyList<IosCapabilityCheck> Checks,
    CoreDeviceTunnelHandshake? CoreDeviceTunnel);

public sealed record CoreDeviceTunnelHandshake(
    string ClientAddress,
    string ServerAddress,
    int ServerRsdPort,
    int Mtu,
    string Netmask,
    int Flags);
