/*
 * Records describing iOS devices, installed apps and lockdown sessions, plus a transport used when
 * no device access exists. That transport lists no devices or packages and builds placeholder
 * device details from the requested id.
 */
using ZalvaRel.Contracts.Resources;

namespace ZalvaRel.Infrastructure.iOS.Transport;

public sealed record IosTransportDevice(
    string DeviceId,
    string DisplayName,
    string ProductType,
    string OsVersion,
    string CpuArchitecture = "-",
    string SerialNumber = "",
    string TotalDiskBytes = "-",
    string Resolution = "-");

public sealed record IosInstalledApp(
    string BundleIdentifier,
    bool IsRunning = false,
    bool IsForeground = false,
    string? DisplayName = null,
    byte[]? IconPngBytes = null,
    string? Version = null,
    string? VersionCode = null);

public sealed record IosLockdownSession(
    string DeviceId,
    string SessionId);

/// <summary>
/// Each method validates a non-blank id where one is taken but never contacts a device.
/// </summary>
public sealed class UnavailableIosDeviceTransport : IIosDeviceTransport
{
    public IReadOnlyList<IosTransportDevice> ListDevices() => [];

    public IosTransportDevice ReadDevice(string deviceId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceId);
        // The id fills DeviceId, DisplayName and SerialNumber, one resource value fills
        // ProductType and OsVersion, and the other fields use "-".
        return new IosTransportDevice(
            deviceId,
            deviceId,
            ClientInvariantResourceRuntime.Get(1566581133),
            ClientInvariantResourceRuntime.Get(1566581133),
            "-",
            deviceId,
            "-",
            "-");
    }

    public IReadOnlyList<IosInstalledApp> ListPackages(string deviceId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceId);
        return [];
    }
}
