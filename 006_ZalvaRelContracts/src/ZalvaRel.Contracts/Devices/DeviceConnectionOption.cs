/*
 * Lists ways a device is reached; Tcp, Wireless and Ip alias WirelessAdb.
 */
namespace ZalvaRel.Contracts.Devices;

public enum ConnectedDeviceConnectionKind
{
    Usb,
    WirelessAdb,
    Tcp = WirelessAdb,
    Wireless = WirelessAdb,
    Ip = WirelessAdb,
}
