using ZalvaRel.Application.Platforms;
using ZalvaRel.Contracts.Devices;

namespace ZalvaRel.Application.Sessions;

/// <summary>
/// Provides a use case for refreshing packages available for a connected device.
/// </summary>
public sealed class RefreshPackagesUseCase
{
    private readonly Func<DeviceSelection, IReadOnlyList<InstalledPackage>> refreshPackages;

    /// <summary>
    /// Initializes a new package use case from an Android serial-based refresh delegate.
    /// </summary>
    public RefreshPackagesUseCase(Func<string, IReadOnlyList<InstalledPackage>> refreshPackages)
    {
        ArgumentNullException.ThrowIfNull(refreshPackages);
        // Only the Id reaches the serial-based delegate, so the selection's platform is not passed
        // on.
        this.refreshPackages = device => refreshPackages.Invoke(device.Id);
    }

    /// <summary>
    /// Initializes a new package use case from platform service dispatch.
    /// </summary>
    public RefreshPackagesUseCase(PlatformServiceRegistry platformServices)
        : this(platformServices.ListPackages)
    {
    }

    /// <summary>
    /// Initializes a new package use case from a device selection delegate.
    /// </summary>
    public RefreshPackagesUseCase(Func<DeviceSelection, IReadOnlyList<InstalledPackage>> refreshPackages)
    {
        this.refreshPackages = refreshPackages ?? throw new ArgumentNullException(nameof(refreshPackages));
    }

    /// <summary>
    /// Refreshes packages available for a connected device.
    /// </summary>
    /// <param name="deviceSerial">The connected device serial.</param>
    /// <returns>The installed package list.</returns>
    public IReadOnlyList<InstalledPackage> Execute(string deviceSerial)
    {
        if (string.IsNullOrWhiteSpace(deviceSerial))
        {
            // A blank serial yields an empty list instead of throwing, unlike the device details
            // use case.
            return Array.Empty<InstalledPackage>();
        }

        return Execute(new DeviceSelection(deviceSerial.Trim()));
    }

    /// <summary>
    /// Refreshes packages available for a connected device selection.
    /// </summary>
    public IReadOnlyList<InstalledPackage> Execute(DeviceSelection device)
    {
        // Rebuilding the selection keeps the platform but trims the Id, so " abc " is sent as
        // "abc". A blank Id returns an empty list without calling the delegate.
        return string.IsNullOrWhiteSpace(device.Id)
            ? Array.Empty<InstalledPackage>()
            : this.refreshPackages(new DeviceSelection(device.Id.Trim(), device.Platform));
    }
}
