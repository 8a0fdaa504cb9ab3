namespace ZalvaRel.Contracts.Devices;

public enum ConnectedDeviceConnectionKind
{
    Usb,
    WirelessAdb,
}
