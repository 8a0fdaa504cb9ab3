namespace ZalvaRel.Infrastructure.Android.Adb;

/// <summary>
/// Reads the output of <c>adb devices</c>.
/// </summary>
public static class AdbDeviceParser
{
    /// <summary>
    /// Returns the serials listed in the <c>device</c> state (not offline or unauthorized).
    /// </summary>
    public static IEnumerable<string> Parse(string output)
    {
        foreach (var line in (output ?? string.Empty).Split('\n'))
        {
            var parts = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2 && parts[1] == "device")
            {
                yield return parts[0];
            }
        }
    }

    /// <summary>
    /// Tells whether a serial names a device reached over the network (<c>host:port</c> or an mDNS TLS name).
    /// </summary>
    public static bool IsWirelessAdbSerial(string serial)
    {
        return serial.Contains(':') || serial.Contains("._adb-tls-connect.", StringComparison.Ordinal);
    }
}
