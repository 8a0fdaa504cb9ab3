// Stand-in for an iPhone reached through Apple's MobileDevice/CoreFoundation libraries: the device list, the device
// details and the installed apps (AppleMobileDeviceQuery), the instruments services the DVT transport opens
// (AppleMobileDeviceDvtTransport) and the screenshot service (ScreenshotClient2). Chosen by ZALVAREL_IOS_STANDIN=1.
using System.IO.Compression;
using App.Capture;
using ZalvaRel.Contracts.Resources;
using ZalvaRel.IosDeviceService.Contracts;
using ZalvaRel.IosDeviceService.DeviceQuery;
using ZalvaRel.IosDeviceService.Sampling.Dvt;

namespace ZalvaRel.IosDeviceService.StandIn;

/// <summary>One connected, paired iPhone with two apps.</summary>
internal sealed class StandInIosDevice : IAppleDeviceQuery, IIosDvtTransport, IBinaryChannel
{
    public const string Udid = "00008110-001A2B3C4D5E6F70";

    public static readonly AppInfoDto[] Apps =
    [
        new("com.example.game", "Example Game", true, "1.2.0", Convert.ToBase64String(Png(4, 4, 0)), ExecutableName: "ExampleGame", Architecture: "arm64"),
        new("com.example.shop", "Example Shop", true, "3.0.1", Convert.ToBase64String(Png(4, 4, 128)), ExecutableName: "ExampleShop", Architecture: "arm64"),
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
        ? Png(39, 84, (int)(Environment.TickCount64 / 100 % 256))
        : throw new InvalidOperationException("DeviceNotConnected");

    public void Dispose()
    {
    }

    /// <summary>Encodes a width x height RGB PNG, a vertical gradient tinted by <paramref name="tint"/>.</summary>
    internal static byte[] Png(int width, int height, int tint)
    {
        var rows = new MemoryStream();
        using (var zlib = new ZLibStream(rows, CompressionLevel.Fastest, leaveOpen: true))
        {
            for (var y = 0; y < height; y++)
            {
                zlib.WriteByte(0);
                for (var x = 0; x < width; x++)
                {
                    zlib.Write([(byte)tint, (byte)(255 * y / height), (byte)(255 * x / width)]);
                }
            }
        }

        var png = new MemoryStream();
        png.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10]);
        WriteChunk(png, "IHDR", [.. BigEndian(width), .. BigEndian(height), 8, 2, 0, 0, 0]);
        WriteChunk(png, "IDAT", rows.ToArray());
        WriteChunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void WriteChunk(Stream png, string type, byte[] data)
    {
        byte[] typed = [.. System.Text.Encoding.ASCII.GetBytes(type), .. data];
        var crc = 0xFFFFFFFFu;
        foreach (var b in typed)
        {
            crc ^= b;
            for (var k = 0; k < 8; k++)
            {
                crc = (crc >> 1) ^ (0xEDB88320u & (0u - (crc & 1)));
            }
        }

        png.Write(BigEndian(data.Length));
        png.Write(typed);
        png.Write(BigEndian((int)~crc));
    }

    private static byte[] BigEndian(int value) => [(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value];
}
