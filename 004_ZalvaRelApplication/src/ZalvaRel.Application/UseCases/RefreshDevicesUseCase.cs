using ZalvaRel.Application.Platforms;
using ZalvaRel.Contracts.Devices;

namespace ZalvaRel.Application.Sessions;

/// <summary>
/// Provides a use case for refreshing the connected device list.
/// </summary>
public sealed class RefreshDevicesUseCase
{
    private readonly Func<IReadOnlyList<ConnectedDevice>> refreshDevices;

    /// <summary>
    /// Initializes a new use case from a refresh delegate.
    /// </summary>
    public RefreshDevicesUseCase(Func<IReadOnlyList<ConnectedDevice>> refreshDevices)
    {
        // Null is rejected at construction, so Execute can call the delegate without checking it.
        this.refreshDevices = refreshDevices ?? throw new ArgumentNullException(nameof(refreshDevices));
    }

    /// <summary>
    /// Initializes a new use case from platform service dispatch.
    /// </summary>
    public RefreshDevicesUseCase(PlatformServiceRegistry platformServices)
        : this(platformServices.ListDevices)
    {
    }

    /// <summary>
    /// Refreshes connected devices.
    /// </summary>
    /// <returns>The connected device list.</returns>
    public IReadOnlyList<ConnectedDevice> Execute()
    {
        // Each call invokes the delegate again with no caching here, and any exception it throws
        // reaches the caller.
        return this.refreshDevices();
    }
}
