/*
 * Declares a device query contract: list devices, read one device by udid, and list its apps.
 */
namespace ZalvaRel.IosDeviceService.DeviceQuery;

public interface IAppleDeviceQuery
{
    IReadOnlyList<Contracts.DeviceSummaryDto> ListDevices();

    Contracts.DeviceDetailsDto ReadDevice(string udid);

    IReadOnlyList<Contracts.AppInfoDto> ListApps(string udid);
}
