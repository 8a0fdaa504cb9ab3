/*
 * Lists connected iOS devices by running a local dotnet tool that prints JSON and turning that
 * output into device summaries. The provider builds the command and passes it to a replaceable
 * process runner. The parser accepts a JSON array or a single object and derives a UDID from each
 * entry. Entries without a usable UDID are dropped, and duplicates collapse to the first one seen.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using ZalvaRel.IosDeviceService.Contracts;

namespace Adapters;

internal sealed class DeviceListProvider
{
    private readonly Func<ProcessStartInfo, (int ExitCode, string StdOut, string StdErr)> _processInvoker;

    public DeviceListProvider(
        Func<ProcessStartInfo, (int ExitCode, string StdOut, string StdErr)>? processInvoker = null)
    {
        // Null selects the built-in runner; a caller can pass a delegate that returns canned
        // output instead.
        _processInvoker = processInvoker ?? InvokeBuiltInIosListDevicesLocalTool;
    }

    public IReadOnlyList<DeviceSummaryDto> GetConnectedDevices()
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = "dotnet",
            Arguments = "tool run ios -- list --no-color --json",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        var (exitCode, stdOut, _) = _processInvoker(startInfo);
        // A failing tool yields an empty list rather than an exception, and stderr is ignored.
        if (exitCode != 0)
        {
            return Array.Empty<DeviceSummaryDto>();
        }

        // A device counts as paired when a .plist named after its UDID exists in the lockdown
        // directory.
        return DeviceListParser.ParseDevices(
            stdOut,
            udid => File.Exists(Path.Combine("/var/db/lockdown", $"{udid}.plist")));
    }

    private static (int ExitCode, string StdOut, string StdErr) InvokeBuiltInIosListDevicesLocalTool(
        ProcessStartInfo startInfo)
    {
        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException(
            "Failed to start built-in ios list --json.");

        // Stderr is drained asynchronously while stdout is read, so a full stderr pipe cannot
        // stall the child process.
        var stdErrTask = process.StandardError.ReadToEndAsync();
        var stdOut = process.StandardOutput.ReadToEnd();
        var stdErr = stdErrTask.GetAwaiter().GetResult();
        process.WaitForExit();

        return (process.ExitCode, stdOut, stdErr);
    }
}

internal static class DeviceListParser
{
    public static IReadOnlyList<DeviceSummaryDto> ParseDevices(
        string rawJson,
        Func<string, bool> pairingRecordExists)
    {
        ArgumentNullException.ThrowIfNull(pairingRecordExists);

        if (string.IsNullOrWhiteSpace(rawJson))
        {
            return Array.Empty<DeviceSummaryDto>();
        }

        // Malformed JSON throws here and reaches the caller; only null, empty or whitespace input
        // means no devices.
        using var document = JsonDocument.Parse(rawJson);
        var deviceItems = document.RootElement.ValueKind switch
        {
            JsonValueKind.Array => document.RootElement.EnumerateArray().ToArray(),
            JsonValueKind.Object => [document.RootElement],
            _ => Array.Empty<JsonElement>()
        };

        // Entries that become null are filtered out, then duplicates are removed by UDID using
        // ordinal comparison, keeping the first one.
        return deviceItems
            .Select(item =>
            {
                var uuid = ReadString(item, "uuid") ?? ReadString(item, "Udid");
                var udid = NormalizeUdid(uuid);
                if (string.IsNullOrWhiteSpace(udid))
                {
                    return null;
                }

                var isPaired = pairingRecordExists(udid);
                // Falls back through several name keys, then to a label built from the UDID.
                var displayName =
                    ReadString(item, "deviceName") ??
                    ReadString(item, "DeviceName") ??
                    ReadString(item, "name") ??
                    ReadString(item, "model") ??
                    $"iOS device {udid}";

                return new DeviceSummaryDto(
                    Udid: udid,
                    DisplayName: displayName,
                    ConnectionType: "Usbmux",
                    IsPaired: isPaired,
                    IsTrusted: isPaired);
            })
            .Where(device => device is not null)
            .Select(device => device!)
            .DistinctBy(device => device.Udid, StringComparer.Ordinal)
            .Select(device => device)
            .ToArray();
    }

    private static string? NormalizeUdid(string? uuid)
    {
        if (string.IsNullOrWhiteSpace(uuid))
        {
            return null;
        }

        // The UDID comes from the last of at least three backslash-separated segments, trimmed,
        // with empty segments skipped.
        var segments = uuid.Split('\\', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (segments.Length < 3)
        {
            return null;
        }

        var raw = segments[^1];
        // A 25-character value with a hyphen at index 8 is kept as is. A 24-character value
        // becomes its first 8 characters, a hyphen and its other 16. Any other length is rejected.
        if (raw.Length == 25 && raw[8] == '-')
        {
            return raw;
        }

        if (raw.Length != 24)
        {
            return null;
        }

        return string.Create(
            CultureInfo.CurrentCulture,
            $"{raw[..8]}-{raw[8..]}");
    }

    private static string? ReadString(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var property))
        {
            return null;
        }

        // Non-string values come back as their JSON text, so a numeric field still reads as a
        // string.
        return property.ValueKind == JsonValueKind.String
            ? property.GetString()
            : property.ToString();
    }
}
