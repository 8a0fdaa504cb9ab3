/*
 * Adapts the iOS device transport to the platform-neutral package catalog by converting each
 * installed app record into an InstalledPackage.
 */
using ZalvaRel.Application.Platforms;
using ZalvaRel.Contracts.Devices;
using ZalvaRel.Contracts.Resources;
using ZalvaRel.Infrastructure.iOS.Transport;

namespace ZalvaRel.Infrastructure.iOS;

/// <summary>Provides installed package inventory for iOS devices.</summary>
public sealed class IosPackageCatalogService(IIosDeviceTransport? transport = null) : IPackageCatalogService
{
    /// <summary>
    /// With no transport supplied, an UnavailableIosDeviceTransport is used, so the service can be
    /// constructed without a device connection.
    /// </summary>
    private readonly IIosDeviceTransport transport = transport ?? new UnavailableIosDeviceTransport();

    /// <inheritdoc />
    public DevicePlatform Platform => DevicePlatform.Ios;

    /// <inheritdoc />
    public IReadOnlyList<InstalledPackage> ListPackages(string deviceId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceId);
        // The bundle identifier becomes the package name. ToArray runs the transport query once
        // and returns a materialized list.
        return transport.ListPackages(deviceId)
            .Select(package => new InstalledPackage(package.BundleIdentifier, package.IsRunning, package.IsForeground, package.DisplayName, package.IconPngBytes, package.Version, package.VersionCode))
            .ToArray();
    }
}
