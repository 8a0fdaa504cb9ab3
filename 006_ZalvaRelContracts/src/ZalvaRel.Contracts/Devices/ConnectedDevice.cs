/*
 * Models a connected device by id, name, platform and connection kind, mapping to and from the
 * older connection-kind enum.
 */
namespace ZalvaRel.Contracts.Devices;

public sealed record ConnectedDevice(
    string Id,
    string DisplayName,
    DevicePlatform Platform,
    DeviceConnectionKind ConnectionKind)
{
    public string Serial => Id;

    /// <summary>
    /// Only Android over Wireless maps to WirelessAdb; any other pairing, such as wireless
    /// non-Android, reports Usb.
    /// </summary>
    public ConnectedDeviceConnectionKind LegacyConnectionKind =>
        ConnectionKind == DeviceConnectionKind.Wireless && Platform == DevicePlatform.Android
            ? ConnectedDeviceConnectionKind.WirelessAdb
            : ConnectedDeviceConnectionKind.Usb;

    /// <summary>
    /// Assumes Android on USB and reuses the id as the display name.
    /// </summary>
    public ConnectedDevice(string id)
        : this(id, id, DevicePlatform.Android, DeviceConnectionKind.Usb)
    {
    }

    public ConnectedDevice(string id, string displayName)
        : this(id, displayName, DevicePlatform.Android, DeviceConnectionKind.Usb)
    {
    }

    /// <summary>
    /// Inverse of LegacyConnectionKind: WirelessAdb becomes Wireless, anything else Usb.
    /// </summary>
    public ConnectedDevice(string id, string displayName, ConnectedDeviceConnectionKind connectionKind)
        : this(
            id,
            displayName,
            DevicePlatform.Android,
            connectionKind == ConnectedDeviceConnectionKind.WirelessAdb
                ? DeviceConnectionKind.Wireless
                : DeviceConnectionKind.Usb)
    {
    }
}
