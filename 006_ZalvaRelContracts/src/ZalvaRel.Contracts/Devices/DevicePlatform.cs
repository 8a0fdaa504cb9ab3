/*
 * Names device platforms; Ios, IOS and Apple share iOS's value.
 */
namespace ZalvaRel.Contracts.Devices;

public enum DevicePlatform
{
    Android,
    iOS,
    Ios = iOS,
    IOS = iOS,
    Apple = iOS,
    Unknown
}

public enum DeviceConnectionKind
{
    Usb,
    Wireless
}
