// Stand-in for an iPhone reached through Apple's MobileDevice/CoreFoundation libraries: the device list, the device
// details and the installed apps (AppleMobileDeviceQuery), the instruments services the DVT transport opens
// (AppleMobileDeviceDvtTransport) and the screenshot service (ScreenshotClient2). Chosen by ZALVAREL_IOS_STANDIN=1.
using App.Capture;
using ZalvaRel.Contracts.Resources;
using ZalvaRel.IosDeviceService.Contracts;
using ZalvaRel.IosDeviceService.DeviceQuery;
using ZalvaRel.IosDeviceService.Sampling.Dvt;
using ZalvaRel.Stubs;

namespace ZalvaRel.IosDeviceService.StandIn;

/// <summary>One connected, paired iPhone with two apps.</summary>
internal sealed class StandInIosDevice : IAppleDeviceQuery, IIosDvtTransport, IBinaryChannel
{
    public const string Udid = "00008110-001A2B3C4D5E6F70";

    public static readonly AppInfoDto[] Apps =
    [
        new("com.example.game", "Example Game", true, "1.2.0", Convert.ToBase64String(StandInPng.Encode(4, 4, 0)), ExecutableName: "ExampleGame", Architecture: "arm64"),
        new("com.example.shop", "Example Shop", true, "3.0.1", Convert.ToBase64String(StandInPng.Encode(4, 4, 128)), ExecutableName: "ExampleShop", Architecture: "arm64"),
    ];

    public IReadOnlyList<DeviceSummaryDto> ListDevices() => [new(Udid, "Stand-in iPhone", ClientInvariantResourceRuntime.Get(1366203987), true, true)];

    public DeviceDetailsDto ReadDevice(string udid) => udid == Udid
        ? new(Udid, "Stand-in iPhone", "iPhone14,5", "17.4", "F2LSTANDIN01", "arm64e", "1170x2532")
        : new(udid, null, null, null, null, null, null);

    public IReadOnlyList<AppInfoDto> ListApps(string udid) => udid == Udid ? Apps : [];

    public IosDvtServiceProbeResult ProbeService(string udid, string serviceName) => udid == Udid
        ? new(true, null, null)
        : new(false, "DeviceNotConnected", "No connected iOS device with the requested UDID was found.");

    /// <summary>A screenshot: a small PNG whose colour changes with the time of the capture.</summary>
    public byte[] ReadBytes(string serviceName, CancellationToken cancellationToken) => serviceName == Udid
        ? StandInPng.Encode(39, 84, (int)(Environment.TickCount64 / 100 % 256))
        : throw new InvalidOperationException("DeviceNotConnected");

    public void Dispose()
    {
    }
}
