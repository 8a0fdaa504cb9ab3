/*
 * Gives callers read-only device queries (the device list, device details and installed packages)
 * by passing each call to the platform service registry that the host filled with its Android and
 * iOS services.
 */
using ZalvaRel.Application.Platforms;
using ZalvaRel.Contracts.Devices;

namespace ZalvaRel.Automation;

public sealed class ZalvaRelEnvironmentFacade
{
    private readonly PlatformServiceRegistry _environmentAdmission;

    internal ZalvaRelEnvironmentFacade(PlatformServiceRegistry environmentAdmission)
    {
        _environmentAdmission = environmentAdmission;
    }

    public IReadOnlyList<ConnectedDevice> ListDevices()
    {
        return _environmentAdmission.ListDevices();
    }

    public ConnectedDeviceDetails ReadDetails(DeviceSelection device)
    {
        return _environmentAdmission.ReadDetails(device);
    }

    public IReadOnlyList<InstalledPackage> ListPackages(DeviceSelection device)
    {
        return _environmentAdmission.ListPackages(device);
    }
}
