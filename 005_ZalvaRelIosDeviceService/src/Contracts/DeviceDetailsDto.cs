/*
 * Immutable record holding a device's identity, OS version, serial number, CPU architecture and
 * resolution.
 */
namespace ZalvaRel.IosDeviceService.Contracts;

public sealed record DeviceDetailsDto(
    string Udid,
    string DeviceName,
    string ProductType,
    string ProductVersion,
    string SerialNumber,
    string CpuArch,
    string Resolution
);
