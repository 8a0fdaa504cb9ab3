using System.Text.RegularExpressions;
using System.Globalization;
using ZalvaRel.Contracts.Resources;

namespace ZalvaRel.Infrastructure.Android.Adb;

public sealed class AndroidWirelessAdbService
{
    /// <summary>
    /// Shared by the probes, connect, switch and verification calls; each call passes its own
    /// timeout.
    /// </summary>
    private readonly IAdbCommandRunner _runner;
    private readonly TimeSpan _reconnectRetryDelay;
    /// <summary>
    /// Short limit for detection probes; a probe that times out counts as "no address", not as an
    /// error.
    /// </summary>
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Applies to each connect attempt and each device-list poll. In the worst case, with the
    /// default delay, connecting takes about 4 × 10 s + 3 × 0.7 s = 42.1 s and verification about 5
    /// × 10 s + 4 × 0.7 s = 52.8 s.
    /// </summary>
    private static readonly TimeSpan ConnectCommandTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Used by the enable and switch commands, where a TimeoutException is not caught and reaches
    /// the caller.
    /// </summary>
    private static readonly TimeSpan AdbCommandTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan DefaultReconnectRetryDelay = TimeSpan.FromMilliseconds(700);

    private static readonly Regex Ipv4AddressRegex = new(ClientInvariantResourceRuntime.Get(1658560003), RegexOptions.Compiled);
    private static readonly Regex WlanIpv4AddressRegex = new(ClientInvariantResourceRuntime.Get(1322466772), RegexOptions.Compiled);

    /// <summary>Initializes a new instance of the <see cref="AndroidWirelessAdbService"/> class.</summary>
    /// <param name="runner">Host ADB command runner used for all ADB children.</param>
    /// <param name="retryDelay">Delay between reconnect retry attempts; <see langword="null"/> selects the default delay.</param>
    public AndroidWirelessAdbService(IAdbCommandRunner runner, TimeSpan? retryDelay = null)
    {
        _runner = runner;
        // A zero or negative delay makes WaitBeforeRetry skip the pause, so retries run back to
        // back.
        _reconnectRetryDelay = retryDelay ?? DefaultReconnectRetryDelay;
    }

    /// <summary>Detects a private or carrier-grade NAT IPv4 address for the device connected on the specified USB ADB serial.</summary>
    /// <param name="usbSerial">USB device serial identifying the source session for detection.</param>
    /// <returns>Detected IPv4 address string, or <see langword="null"/> when none is found.</returns>
    public string? DetectDeviceIp(string usbSerial)
    {
        // Throws ArgumentException on a null, empty or whitespace serial before any ADB child
        // starts.
        ArgumentException.ThrowIfNullOrWhiteSpace(usbSerial);

        // First probe: its output is read as lines by SelectRouteIp, which ranks candidate
        // addresses by interface and range.
        var ip = TryGetDeviceIp(
            usbSerial,
            ClientInvariantResourceRuntime.Get(1688999801),
            ClientInvariantResourceRuntime.Get(1322746571),
            SelectRouteIp);
        if (!string.IsNullOrWhiteSpace(ip))
        {
            return ip;
        }

        // Each fallback runs only when every earlier probe gave nothing usable. A probe returns
        // null on timeout, nonzero exit or an out-of-range address, so one failed probe never
        // stops the next.
        var wlanIp = TryGetDeviceIp(
            usbSerial,
            ClientInvariantResourceRuntime.Get(1688999801),
            ClientInvariantResourceRuntime.Get(1624322209),
            ClientInvariantResourceRuntime.Get(1351371273),
            ClientInvariantResourceRuntime.Get(1528434094),
            ExtractIpv4WithWlanPreference);
        if (!string.IsNullOrWhiteSpace(wlanIp))
        {
            return wlanIp;
        }

        var wlanIpFromWlanCommand = TryGetDeviceIp(
            usbSerial,
            ClientInvariantResourceRuntime.Get(1698695329),
            ClientInvariantResourceRuntime.Get(1528434094),
            ExtractIpv4WithWlanPreference);
        if (!string.IsNullOrWhiteSpace(wlanIpFromWlanCommand))
        {
            return wlanIpFromWlanCommand;
        }

        // Last resort: the first trimmed output token that is a usable IPv4, or null.
        return TryGetDeviceIp(
            usbSerial,
            ClientInvariantResourceRuntime.Get(1451517028),
            ClientInvariantResourceRuntime.Get(1370175638),
            SelectFirstNonEmptyLine);
    }

    /// <summary>Resolves the device IP, enables ADB TCP mode (via <c>adb tcpip</c>), connects and verifies the wireless device is listed.</summary>
    /// <param name="usbSerial">USB serial of the connected Android device.</param>
    /// <param name="deviceIp">Detected device IP, or <c>null</c> to auto-detect when not provided.</param>
    /// <param name="port">ADB TCP port opened inside the device.</param>
    /// <returns>Resolved wireless serial in <c>ip:port</c> form.</returns>
    /// <exception cref="TimeoutException">Forwarded from <see cref="IAdbCommandRunner"/> when an ADB child exceeds its bounded timeout.</exception>
    public string Connect(string usbSerial, string? deviceIp = null, int port = 5555)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(usbSerial);

        var targetIp = NormalizeDeviceIp(deviceIp);
        if (string.IsNullOrWhiteSpace(targetIp))
        {
            // A caller-supplied address is not range-checked; only detected addresses pass the
            // private or carrier-grade NAT filter.
            targetIp = DetectDeviceIp(usbSerial);
        }

        if (string.IsNullOrWhiteSpace(targetIp))
        {
            // Aborts before the device's ADB mode is changed when no address can be found.
            throw new InvalidOperationException(ClientInvariantResourceRuntime.Get(1316220387));
        }

        // Runs against the USB serial with the port as a decimal string; a timeout here
        // propagates.
        var enable = _runner.Run(AdbCommandTimeout, ClientInvariantResourceRuntime.Get(1353307586), usbSerial, ClientInvariantResourceRuntime.Get(1573543410), port.ToString());
        if (enable.ExitCode != 0)
        {
            throw new InvalidOperationException(
                string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1465000215),
                    port,
                    enable.ExitCode,
                    enable.Stderr,
                    enable.Stdout));
        }

        var wirelessSerial = string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1392159952), targetIp, port);
        // Retries happen inside RunConnectCommand. The result is checked again because a zero exit
        // code whose output contains a failure marker still counts as failure.
        var connect = RunConnectCommand(wirelessSerial);
        if (connect.ExitCode != 0 || IndicatesFailure(connect.Stdout, connect.Stderr))
        {
            throw new InvalidOperationException(
                string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1531893646),
                    wirelessSerial,
                    connect.ExitCode,
                    connect.Stderr,
                    connect.Stdout));
        }

        // Throws unless the serial appears in the device list, so a returned serial was seen
        // listed at least once.
        VerifyDeviceVisible(wirelessSerial);

        return wirelessSerial;
    }

    /// <summary>Switches an existing wireless ADB session back to USB mode.</summary>
    /// <param name="wirelessSerial">Currently connected wireless serial in <c>ip:port</c> form.</param>
    /// <exception cref="TimeoutException">Forwarded from <see cref="IAdbCommandRunner"/> when an ADB child exceeds its bounded timeout.</exception>
    public void SwitchToUsb(string wirelessSerial)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(wirelessSerial);

        // Only the exit code decides success here; the output text is not scanned for failure
        // markers.
        var result = _runner.Run(AdbCommandTimeout, ClientInvariantResourceRuntime.Get(1353307586), wirelessSerial, ClientInvariantResourceRuntime.Get(1366203987));
        if (result.ExitCode != 0)
        {
            throw new InvalidOperationException(
                string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1365967308),
                    wirelessSerial,
                    result.ExitCode,
                    result.Stderr,
                    result.Stdout));
        }
    }

    private CommandResult RunConnectCommand(string wirelessSerial)
    {
        CommandResult? result = null;
        // Up to four attempts; result holds the latest outcome so the last failure can be
        // returned.
        for (var attempt = 1; attempt <= 4; attempt++)
        {
            try
            {
                result = _runner.Run(ConnectCommandTimeout, ClientInvariantResourceRuntime.Get(1476845034), wirelessSerial);
            }
            catch (TimeoutException ex)
            {
                if (attempt == 4)
                {
                    // A timeout on the final attempt becomes a synthetic exit-code-1 result
                    // carrying the exception message as stderr, so Connect reports it as an
                    // ordinary connect failure instead of throwing.
                    return new CommandResult(1, string.Empty, ex.Message);
                }

                // Earlier timeouts are retried without checking IsRetryableConnectFailure.
                WaitBeforeRetry();
                continue;
            }

            if (result.ExitCode == 0 && !IndicatesFailure(result.Stdout, result.Stderr))
            {
                return result;
            }

            // Non-retryable failures return at once. A retryable one waits and tries again: a
            // retryable failure on attempt 2 leads to attempt 3, and on attempt 4 it is returned.
            if (!IsRetryableConnectFailure(result) || attempt == 4)
            {
                return result;
            }

            WaitBeforeRetry();
        }

        return result ?? new CommandResult(1, string.Empty, ClientInvariantResourceRuntime.Get(1445855799));
    }

    private static string? SelectRouteIp(string output)
    {
        return output
            .Split(new[] { PageText.StringDecoder.EC(), PageText.StringDecoder.G() }, StringSplitOptions.RemoveEmptyEntries)
            .Select(line => new RouteEntry(line, ExtractRouteIp(line)))
            .Where(route => route.Ip != null)
            .Where(route => IsPrivateIpv4(route.Ip!) || (IsPreferredInterfaceLine(route.Line) && IsCarrierGradeNatIpv4(route.Ip!)))
            .OrderByDescending(route => IsPreferredInterfaceLine(route.Line))
            .ThenByDescending(route => IsPrivateIpv4(route.Ip!))
            .Select(route => route.Ip)
            .FirstOrDefault();
    }

    private string? TryGetDeviceIp(string usbSerial, string first, string second, Func<string, string?> selector)
    {
        // These two overloads only pack a fixed number of shell arguments into the array form.
        return TryGetDeviceIp(usbSerial, new[] { first, second }, selector);
    }

    private string? TryGetDeviceIp(string usbSerial, string first, string second, string third, string fourth, Func<string, string?> selector)
    {
        return TryGetDeviceIp(usbSerial, new[] { first, second, third, fourth }, selector);
    }

    private string? TryGetDeviceIp(string usbSerial, string[] shellArguments, Func<string, string?> selector)
    {
        CommandResult result;
        try
        {
            // The runner prefix and the USB serial come before the probe's own shell arguments, so
            // every probe targets the USB session.
            var arguments = new[]
                {
                    ClientInvariantResourceRuntime.Get(1353307586),
                    usbSerial,
                    ClientInvariantResourceRuntime.Get(1497269015),
                }
                .Concat(shellArguments)
                .ToArray();
            result = _runner.Run(CommandTimeout, arguments);
        }
        catch (TimeoutException)
        {
            // A timeout is swallowed so that DetectDeviceIp can move on to the next probe.
            return null;
        }

        if (result.ExitCode != 0)
        {
            return null;
        }

        var ip = selector(result.Stdout);
        // Rechecks the selector's pick, so no probe can return an address outside the private or
        // CGNAT ranges.
        if (ip is null || !IsUsableIpv4(ip))
        {
            return null;
        }

        return ip;
    }

    private static string? ExtractIpv4WithWlanPreference(string output)
    {
        // Scans the whole output and returns the first capture that is in range, skipping earlier
        // captures that are out of range.
        return WlanIpv4AddressRegex.Matches(output)
            .Select(match => match.Groups[ClientInvariantResourceRuntime.Get(1688999801)].Value)
            .FirstOrDefault(IsUsableIpv4);
    }

    private static string? SelectFirstNonEmptyLine(string output)
    {
        return output
            .Split(
                new[] { PageText.StringDecoder.EC(), PageText.StringDecoder.G(), PageText.StringDecoder.ag(), PageText.StringDecoder.Ec() },
                StringSplitOptions.RemoveEmptyEntries)
            .Select(value => value.Trim())
            .FirstOrDefault(IsUsableIpv4);
    }

    private void VerifyDeviceVisible(string wirelessSerial)
    {
        // Up to five polls. A timeout becomes an exit-code-1 result and is retried like any other
        // miss.
        CommandResult? result = null;
        for (var attempt = 1; attempt <= 5; attempt++)
        {
            try
            {
                result = _runner.Run(ConnectCommandTimeout, ClientInvariantResourceRuntime.Get(1401257377));
            }
            catch (TimeoutException ex)
            {
                result = new CommandResult(1, string.Empty, ex.Message);
            }

            // The serial is matched ordinally against the parsed list, so it must match exactly as
            // formatted in Connect.
            if (result.ExitCode == 0 && AdbDeviceParser.Parse(result.Stdout).Contains(wirelessSerial, StringComparer.Ordinal))
            {
                return;
            }

            // No pause follows the final poll.
            if (attempt < 5)
            {
                WaitBeforeRetry();
            }
        }

        // Chooses the message by the last poll alone: a failed or timed-out listing gives one
        // message, and a successful listing without the serial gives the other. The two messages
        // take stderr and stdout in different orders.
        if (result is null || result.ExitCode != 0)
        {
            throw new InvalidOperationException(
                string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1538466214),
                    wirelessSerial,
                    result?.Stderr,
                    result?.Stdout));
        }

        throw new InvalidOperationException(
            string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1698086619),
                wirelessSerial,
                result.Stdout,
                result.Stderr));
    }

    private void WaitBeforeRetry()
    {
        if (_reconnectRetryDelay > TimeSpan.Zero)
        {
            Thread.Sleep(_reconnectRetryDelay);
        }
    }

    private static string? ExtractRouteIp(string line)
    {
        // Only the first match on a line is used.
        var match = Ipv4AddressRegex.Match(line);
        if (!match.Success)
        {
            return null;
        }

        return match.Groups[ClientInvariantResourceRuntime.Get(1688999801)].Value;
    }

    private static string? NormalizeDeviceIp(string? deviceIp)
    {
        var trimmed = deviceIp?.Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            return null;
        }

        var separator = trimmed.LastIndexOf(':');
        if (separator > 0 && separator < trimmed.Length - 1 && trimmed[(separator + 1)..].All(char.IsDigit))
        {
            return trimmed[..separator];
        }

        return trimmed;
    }

    /// <summary>
    /// Searches both streams for two markers, ignoring case. This catches runs that exit 0 but
    /// report failure in their text.
    /// </summary>
    private static bool IndicatesFailure(string stdout, string stderr)
    {
        return stdout.Contains(ClientInvariantResourceRuntime.Get(1350242221), StringComparison.OrdinalIgnoreCase)
            || stdout.Contains(ClientInvariantResourceRuntime.Get(1342113928), StringComparison.OrdinalIgnoreCase)
            || stderr.Contains(ClientInvariantResourceRuntime.Get(1350242221), StringComparison.OrdinalIgnoreCase)
            || stderr.Contains(ClientInvariantResourceRuntime.Get(1342113928), StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsRetryableConnectFailure(CommandResult result)
    {
        // Any of three markers in either stream marks the failure as worth another connect
        // attempt.
        return result.Stderr.Contains(ClientInvariantResourceRuntime.Get(1410569135), StringComparison.OrdinalIgnoreCase)
            || result.Stderr.Contains(ClientInvariantResourceRuntime.Get(1651472465), StringComparison.OrdinalIgnoreCase)
            || result.Stderr.Contains(ClientInvariantResourceRuntime.Get(1545461076), StringComparison.OrdinalIgnoreCase)
            || result.Stdout.Contains(ClientInvariantResourceRuntime.Get(1410569135), StringComparison.OrdinalIgnoreCase)
            || result.Stdout.Contains(ClientInvariantResourceRuntime.Get(1651472465), StringComparison.OrdinalIgnoreCase)
            || result.Stdout.Contains(ClientInvariantResourceRuntime.Get(1545461076), StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsPreferredInterfaceLine(string line)
    {
        // Either of two markers, ignoring case, makes a route line preferred.
        return line.Contains(ClientInvariantResourceRuntime.Get(1438553391), StringComparison.OrdinalIgnoreCase)
            || line.Contains(ClientInvariantResourceRuntime.Get(1344806303), StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsPrivateIpv4(string ip)
    {
        var octets = ParseIpv4Octets(ip);
        if (octets is null)
        {
            return false;
        }

        return octets[0] == 10
            || (octets[0] == 172 && octets[1] >= 16 && octets[1] <= 31)
            || (octets[0] == 192 && octets[1] == 168);
    }

    private static bool IsCarrierGradeNatIpv4(string ip)
    {
        var octets = ParseIpv4Octets(ip);
        return octets is not null && octets[0] == 100 && octets[1] >= 64 && octets[1] <= 127;
    }

    private static bool IsUsableIpv4(string ip)
    {
        return IsPrivateIpv4(ip) || IsCarrierGradeNatIpv4(ip);
    }

    private static int[]? ParseIpv4Octets(string ip)
    {
        var parts = ip.Split('.');
        if (parts.Length != 4)
        {
            return null;
        }

        var octets = new int[4];
        for (var index = 0; index < parts.Length; index++)
        {
            if (!int.TryParse(parts[index], out var octet) || octet < 0 || octet > 255)
            {
                return null;
            }

            octets[index] = octet;
        }

        return octets;
    }

    /// <summary>
    /// Keeps each line next to its extracted address so the filters and sort can test both.
    /// </summary>
    private sealed record RouteEntry(string Line, string? Ip);
}
