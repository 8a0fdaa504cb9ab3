namespace ZalvaRel.Contracts.Devices;

public enum DevicePlatform
{
    Android,
    iOS
}

public enum DeviceConnectionKind
{
    Usb,
    Wireless
}
