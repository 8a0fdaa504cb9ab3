/*
 * Lists connected iOS devices by mapping each transport entry to a ConnectedDevice tagged as iOS
 * over USB. The device id is used as the name when no display name is set.
 */
using ZalvaRel.Application.Platforms;
using ZalvaRel.Contracts.Devices;
using ZalvaRel.Contracts.Resources;
using ZalvaRel.Infrastructure.iOS.Transport;

namespace ZalvaRel.Infrastructure.iOS;

public sealed class IosDeviceDiscoveryService : IDeviceDiscoveryService
{
    private readonly IIosDeviceTransport _transport;

    public IosDeviceDiscoveryService(IIosDeviceTransport transport)
    {
        // Unlike the details service, this constructor rejects a null transport.
        _transport = transport ?? throw new ArgumentNullException(
            ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1289325721));
    }

    public DevicePlatform Platform => DevicePlatform.IOS;

    public IReadOnlyList<ConnectedDevice> ListDevices()
    {
        // ToArray runs the mapping once and returns a fixed array.
        return _transport.ListDevices()
            .Select(device => new ConnectedDevice(
                device.DeviceId,
                string.IsNullOrWhiteSpace(device.DisplayName) ? device.DeviceId : device.DisplayName,
                DevicePlatform.IOS,
                DeviceConnectionKind.Usb))
            .ToArray();
    }
}
