using ZalvaRel.Application.Sessions;
using ZalvaRel.Contracts.Devices;

namespace ZalvaRel.Application.Platforms;

/// <summary>
/// A service that works for one device platform.
/// </summary>
public interface IPlatformService
{
    DevicePlatform Platform { get; }
}

/// <summary>
/// Lists the connected devices of one platform.
/// </summary>
public interface IDeviceDiscoveryService : IPlatformService
{
    IReadOnlyList<ConnectedDevice> ListDevices();
}

/// <summary>
/// Reads the details of one connected device.
/// </summary>
public interface IDeviceDetailsService : IPlatformService
{
    ConnectedDeviceDetails ReadDetails(string deviceId);
}

/// <summary>
/// Lists the installed apps of one connected device.
/// </summary>
public interface IPackageCatalogService : IPlatformService
{
    IReadOnlyList<InstalledPackage> ListPackages(string deviceId);
}

/// <summary>
/// Starts a monitoring session on one platform.
/// </summary>
public interface IPlatformSessionStarter : IPlatformService
{
    SessionStartAttempt Start(
        SessionStartOptions options,
        CancellationToken cancellationToken,
        Action<SessionStartProgress> reportProgress);
}

/// <summary>
/// Dispatches device, app and session requests to the service of the selected platform.
/// </summary>
public sealed class PlatformServiceRegistry
{
    private readonly IReadOnlyList<IPlatformService> services;

    public PlatformServiceRegistry(IEnumerable<IPlatformService> services)
    {
        ArgumentNullException.ThrowIfNull(services);
        this.services = services.ToArray();
    }

    /// <summary>
    /// Lists the connected devices of every platform.
    /// </summary>
    public IReadOnlyList<ConnectedDevice> ListDevices()
    {
        return this.services.OfType<IDeviceDiscoveryService>().SelectMany(service => service.ListDevices()).ToArray();
    }

    public ConnectedDeviceDetails ReadDetails(DeviceSelection device)
    {
        ArgumentNullException.ThrowIfNull(device);
        return Find<IDeviceDetailsService>(device.Platform).ReadDetails(device.Id);
    }

    public IReadOnlyList<InstalledPackage> ListPackages(DeviceSelection device)
    {
        ArgumentNullException.ThrowIfNull(device);
        return Find<IPackageCatalogService>(device.Platform).ListPackages(device.Id);
    }

    public IPlatformSessionStarter GetSessionStarter(DevicePlatform platform)
    {
        return Find<IPlatformSessionStarter>(platform);
    }

    private T Find<T>(DevicePlatform platform)
        where T : IPlatformService
    {
        return this.services.OfType<T>().FirstOrDefault(service => service.Platform == platform)
            ?? throw new NotSupportedException(platform.ToString());
    }
}
