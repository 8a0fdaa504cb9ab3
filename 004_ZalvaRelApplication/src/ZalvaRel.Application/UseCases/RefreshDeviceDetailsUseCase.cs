using ZalvaRel.Application.Platforms;
using ZalvaRel.Contracts.Devices;

namespace ZalvaRel.Application.Sessions;

/// <summary>
/// Provides a use case for refreshing details for a connected device.
/// </summary>
public sealed class RefreshDeviceDetailsUseCase
{
    private readonly Func<DeviceSelection, ConnectedDeviceDetails> refreshDeviceDetails;

    /// <summary>
    /// Initializes a new device details use case from a serial-based refresh delegate.
    /// </summary>
    public RefreshDeviceDetailsUseCase(Func<string, ConnectedDeviceDetails> refreshDeviceDetails)
    {
        ArgumentNullException.ThrowIfNull(refreshDeviceDetails);
        // The serial-based delegate receives only the Id, so the selection's platform does not
        // reach it on this path.
        this.refreshDeviceDetails = device => refreshDeviceDetails.Invoke(device.Id);
    }

    /// <summary>
    /// Initializes a new device details use case from platform service dispatch.
    /// </summary>
    public RefreshDeviceDetailsUseCase(PlatformServiceRegistry platformServices)
        : this(platformServices.ReadDetails)
    {
    }

    /// <summary>
    /// Initializes a new device details use case from a device selection refresh delegate.
    /// </summary>
    public RefreshDeviceDetailsUseCase(Func<DeviceSelection, ConnectedDeviceDetails> refreshDeviceDetails)
    {
        this.refreshDeviceDetails = refreshDeviceDetails ?? throw new ArgumentNullException(nameof(refreshDeviceDetails));
    }

    /// <summary>
    /// Refreshes details for a connected device.
    /// </summary>
    /// <param name="deviceSerial">The connected device serial.</param>
    /// <returns>The refreshed connected device details.</returns>
    public ConnectedDeviceDetails Execute(string deviceSerial)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceSerial);
        // Surrounding whitespace is trimmed before dispatch, so " abc " reaches the delegate as
        // "abc".
        return Execute(new DeviceSelection(deviceSerial.Trim()));
    }

    /// <summary>
    /// Refreshes details for a connected device selection.
    /// </summary>
    public ConnectedDeviceDetails Execute(DeviceSelection device)
    {
        ArgumentNullException.ThrowIfNull(device);
        // A blank Id throws here instead of yielding an empty result, and on this overload the Id
        // is passed on untrimmed.
        ArgumentException.ThrowIfNullOrWhiteSpace(device.Id);
        return this.refreshDeviceDetails(device);
    }
}
