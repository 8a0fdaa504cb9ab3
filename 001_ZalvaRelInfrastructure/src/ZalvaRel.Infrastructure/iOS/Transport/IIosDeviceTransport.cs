/*
 * Lists iOS devices, reads one device by id, and lists a device's installed apps.
 */
namespace ZalvaRel.Infrastructure.iOS.Transport;

public interface IIosDeviceTransport
{
    IReadOnlyList<IosTransportDevice> ListDevices();
    IosTransportDevice ReadDevice(string deviceId);
    IReadOnlyList<IosInstalledApp> ListPackages(string deviceId);
}
