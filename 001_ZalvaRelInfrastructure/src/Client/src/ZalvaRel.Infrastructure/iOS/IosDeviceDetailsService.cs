/*
 * Builds the details record for an iOS device by combining what the transport reports with a
 * static profile looked up by product type. The transport read and the catalog lookup happen once
 * per call. Each field prefers live data, then the profile, and ends at a shared fallback string
 * from the resource catalog. The private helpers clean the profile's CPU, GPU and RAM text with
 * catalog regex patterns and derive the Metal value from the CPU text. The only state kept between
 * calls is the injected transport.
 */
using System.Text.RegularExpressions;
using App.Counters;
using ZalvaRel.Application.Platforms;
using ZalvaRel.Contracts.Devices;
using ZalvaRel.Contracts.Resources;
using ZalvaRel.Infrastructure.iOS.Transport;

namespace ZalvaRel.Infrastructure.iOS;

public sealed class IosDeviceDetailsService : IDeviceDetailsService
{
    private readonly IIosDeviceTransport _transport;

    public IosDeviceDetailsService(IIosDeviceTransport? transport = null)
    {
        // When no transport is given, an UnavailableIosDeviceTransport is used, so the field is
        // never null.
        _transport = transport ?? new UnavailableIosDeviceTransport();
    }

    public DevicePlatform Platform => DevicePlatform.IOS;

    public ConnectedDeviceDetails ReadDetails(string deviceId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(
            deviceId,
            ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1430708523));
        var device = _transport.ReadDevice(deviceId);
        // The catalog may not know the product type. Every use of profile below is
        // null-conditional, so live values or the fallback string fill in.
        var profile = AppleDeviceCatalog.Find(device.ProductType);
        // DeviceName tries the transport name, the profile name, the product type and finally the
        // device id. OpenGl and Vulkan are always the fallback string, and SerialNumber falls back
        // to the device id.
        return new ConnectedDeviceDetails(
            CpuArch: device.CpuArchitecture,
            CpuCoreNum: profile?.CpuCores ?? ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1566581133),
            CpuInfo: ResolveCpu(profile?.Cpu, device.ProductType),
            CpuMaxFreq: profile?.CpuMaxFreq ?? ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1566581133),
            DeviceBrand: ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1643646416),
            DeviceName: FirstMeaningful(
                device.DisplayName,
                profile?.Name,
                device.ProductType,
                deviceId),
            DeviceSystem: string.IsNullOrWhiteSpace(device.OsVersion)
                || device.OsVersion == ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1566581133)
                ? ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1461207353)
                : string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1331491682),
                    device.OsVersion),
            GpuInfo: ResolveGpu(profile?.Gpu),
            OpenGl: ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1566581133),
            Ram: ResolveRam(profile?.Ram),
            Resolution: FirstMeaningful(
                device.Resolution,
                profile?.Resolution,
                ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1566581133)),
            SerialNumber: string.IsNullOrWhiteSpace(device.SerialNumber)
                ? deviceId
                : device.SerialNumber,
            Vulkan: ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1566581133))
        {
            // Metal is derived from the raw profile CPU text, not from the cleaned CpuInfo value.
            Metal = ResolveMetal(profile?.Cpu)
        };
    }

    private static string FirstMeaningful(params string?[] values)
    {
        // Skips null, whitespace and the fallback string itself, so the fallback is returned only
        // when no argument is meaningful.
        return values.FirstOrDefault(value =>
            !string.IsNullOrWhiteSpace(value) &&
            value != ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1566581133)) ??
               ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1566581133);
    }

    private static string ResolveGpu(string? value)
    {
        // A missing GPU and one containing the catalog marker both map to the same catalog string.
        // Any other value has the catalog pattern replaced and is then trimmed.
        if (string.IsNullOrWhiteSpace(value))
        {
            return ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1547593216);
        }

        if (value.Contains(ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1613298294), StringComparison.OrdinalIgnoreCase))
        {
            return ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1547593216);
        }

        return Regex.Replace(
            value,
            ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1433401689),
            ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1478024872),
            RegexOptions.IgnoreCase).Trim();
    }

    private static string ResolveCpu(string? value, string fallback)
    {
        // With no profile CPU, the raw product type stands in.
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        var cleaned = Regex.Replace(value.Trim(), ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1466313353), string.Empty, RegexOptions.IgnoreCase);

        // If the cleaned name matches the second pattern, it is wrapped in a catalog format
        // string; otherwise it is returned as cleaned.
        if (Regex.IsMatch(cleaned, ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1688106831), RegexOptions.IgnoreCase))
        {
            cleaned = string.Format(System.Globalization.CultureInfo.CurrentCulture, ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1636713941), cleaned);
        }

        return cleaned;
    }

    private static string ResolveRam(string? ram)
    {
        // Null RAM text is matched as empty, fails, and yields the fallback string. On success the
        // two named groups fill the format, and the second is upper-cased culture-independently.
        var match = Regex.Match(ram ?? string.Empty, ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1498071999), RegexOptions.IgnoreCase);
        if (!match.Success)
        {
            return ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1566581133);
        }

        return string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1610500496),
            match.Groups[ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1444492959)].Value,
            match.Groups[ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1651841522)].Value.ToUpperInvariant());
    }

    private static string ResolveMetal(string? cpu)
    {
        if (string.IsNullOrWhiteSpace(cpu))
        {
            return ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1566581133);
        }

        // A match on the first pattern is enough to return the supported value.
        if (Regex.IsMatch(cpu, ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1516458045), RegexOptions.IgnoreCase))
        {
            return ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1367030479);
        }

        var apple = Regex.Match(
            cpu,
            ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1642442864),
            RegexOptions.IgnoreCase);
        // Otherwise the captured generation must parse and be at least 7. A captured 8 gives the
        // supported value, while 6 or unparsable text gives the fallback string.
        return apple.Success && int.TryParse(
            apple.Groups[ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1402713073)].Value,
            out var generation) &&
               generation >= 7
            ? ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1367030479)
            : ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1566581133);
    }
}
