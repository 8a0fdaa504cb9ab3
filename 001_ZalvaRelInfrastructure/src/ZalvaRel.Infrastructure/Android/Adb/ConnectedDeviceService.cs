/*
 * Lists the Android devices adb can see. It runs `adb devices` through the injected runner and
 * parses the serials. For each serial it reads the manufacturer and model with getprop to build a
 * display name, and marks the device TCP or USB by the serial's form. A failure of the listing
 * itself throws InvalidOperationException, while a failing property read only falls back to a
 * simpler name.
 */
using ZalvaRel.Application.Platforms;
using ZalvaRel.Contracts.Devices;

namespace ZalvaRel.Infrastructure.Android.Adb;

/// <summary>
/// Android device discovery using <c>adb devices</c> plus per-serial manufacturer/model hints.
/// </summary>
public sealed class ConnectedDeviceService(IAdbCommandRunner runner) : IDeviceDiscoveryService
{
    private static readonly TimeSpan AdbTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Kept short because each listed device costs two getprop calls, so one slow device delays the
    /// whole listing by up to six seconds.
    /// </summary>
    private static readonly TimeSpan AdbGetpropTimeout = TimeSpan.FromSeconds(3);
    private const string ManufacturerPropertyName = "ro.product.manufacturer";

    private const string ModelPropertyName = "ro.product.model";

    public DevicePlatform Platform => DevicePlatform.Android;

    public IReadOnlyList<ConnectedDevice> ListDevices()
    {
        CommandResult listResult;
        try {
            listResult = runner.Run(AdbTimeout, "devices");
        } catch (TimeoutException timeoutEx) {
            throw new InvalidOperationException(
                string.Format(System.Globalization.CultureInfo.CurrentCulture, global::ZalvaRel.Contracts.Resources.Strings.common_adb_devices_timed_out, AdbTimeout),
                timeoutEx);
        }
        if (listResult.ExitCode != 0) {
            throw new InvalidOperationException(
                string.Format(System.Globalization.CultureInfo.CurrentCulture, global::ZalvaRel.Contracts.Resources.Strings.common_adb_devices_command_failed, listResult.ExitCode, listResult.Stderr, listResult.Stdout));
        }

        // ToArray forces the per-serial getprop calls to run here rather than lazily when the
        // caller enumerates.
        return AdbDeviceParser.Parse(listResult.Stdout)
                        .Select(BuildConnectedDevice)
                        .ToArray();
    }

    private ConnectedDevice BuildConnectedDevice(string serial)
    {
        return new ConnectedDevice(
            serial,
            ResolveAndroidAdbDisplayName(serial),
            AdbDeviceParser.IsWirelessAdbSerial(serial)
                ? ConnectedDeviceConnectionKind.Tcp
                : ConnectedDeviceConnectionKind.Usb);
    }

    /// <summary>
    /// Falls back step by step: manufacturer "Acme" with an empty model yields "Acme", and both
    /// empty yields the serial itself.
    /// </summary>
    private string ResolveAndroidAdbDisplayName(string serial)
    {
        var manufacturer = ReadAdbShellProp(serial, ManufacturerPropertyName);
        var model        = ReadAdbShellProp(serial, ModelPropertyName);
        if (!string.IsNullOrWhiteSpace(manufacturer) && !string.IsNullOrWhiteSpace(model))
            return string.Format(System.Globalization.CultureInfo.CurrentCulture, global::ZalvaRel.Contracts.Resources.Strings.common_device_combined_name_with_manufacturer, manufacturer, model);

        if (!string.IsNullOrWhiteSpace(model))
            return model;

        if (!string.IsNullOrWhiteSpace(manufacturer))
            return manufacturer;

        return serial;
    }

    /// <summary>
    /// Runs <c>adb -s serial shell getprop &lt;propertyName&gt;</c> with a short timeout.
    /// Returns null when adb fails, times out, or the property is empty.
    /// </summary>
    private string? ReadAdbShellProp(string serial, string propertyName)
    {
        CommandResult result;
        try {
            result = runner.Run(AdbGetpropTimeout, "-s", serial, "shell", "getprop", propertyName);
        } catch (TimeoutException) {
            return null;
        }
        if (result.ExitCode != 0)
            return null;

        // Trimming drops the trailing newline that shell output carries.
        var trimmedValue = result.Stdout.Trim();
        return string.IsNullOrWhiteSpace(trimmedValue)
            ? null
            : trimmedValue;
    }
}
