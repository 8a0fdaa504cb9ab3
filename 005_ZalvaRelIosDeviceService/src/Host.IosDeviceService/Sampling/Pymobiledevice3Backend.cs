/*
 * Runs the pymobiledevice3 Python module as a child process for two iOS jobs: opening a lockdown
 * tunnel and sampling per-process metrics. Start builds every command line as python -m
 * pymobiledevice3 plus the given arguments, with stdout and stderr redirected, so each caller must
 * drain those pipes. The prewarmer takes only the first output line as the tunnel address. The
 * metrics provider waits for the tool to exit, parses its JSON process list and hands it to
 * SysmonTapSampler's process matching and IosMetricSnapshotBuilder. Failures become a failed
 * report or an unavailable snapshot rather than exceptions.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using Adapters;
using ZalvaRel.Contracts.Resources;
using ZalvaRel.IosDeviceService.Commands;
using ZalvaRel.IosDeviceService.DeviceQuery;

namespace ZalvaRel.IosDeviceService.Sampling;

/// <summary>Runs the pymobiledevice3 command-line tool (python -m pymobiledevice3 ...), the default iOS backend.</summary>
internal static class Pymobiledevice3Cli
{
    public static Process Start(string? pythonExecutablePath, string? scriptsDirectory, params string[] arguments)
    {
        // Without an explicit interpreter path, the name is looked up on PATH: "python" on
        // Windows, "python3" elsewhere. Shell execution must be off for redirection, and the
        // working directory falls back to the application's base directory.
        var startInfo = new ProcessStartInfo(pythonExecutablePath ?? (OperatingSystem.IsWindows() ? "python" : "python3"))
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            WorkingDirectory = scriptsDirectory ?? AppContext.BaseDirectory
        };
        // ArgumentList passes each argument separately, so a UDID is quoted on its own rather than
        // joined into one command string.
        startInfo.ArgumentList.Add("-m");
        startInfo.ArgumentList.Add("pymobiledevice3");
        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        // Process.Start can return null when no new process was started; that case becomes an
        // exception, so callers always get a Process.
        return Process.Start(startInfo) ?? throw new InvalidOperationException("pymobiledevice3 did not start.");
    }
}

/// <summary>Starts a pymobiledevice3 lockdown tunnel for the device and reports its address; the tunnel keeps running.</summary>
internal sealed class Pymobiledevice3IosTunnelPrewarmer : IIosTunnelPrewarmer
{
    private static readonly TimeSpan OpenTimeout = TimeSpan.FromSeconds(30);
    private readonly string? _pythonExecutablePath;
    private readonly string? _scriptsDirectory;

    public Pymobiledevice3IosTunnelPrewarmer(string? pythonExecutablePath, string? scriptsDirectory, IosSamplingConfiguration? configuration)
    {
        _pythonExecutablePath = pythonExecutablePath;
        _scriptsDirectory = scriptsDirectory;
    }

    public IosTunnelPrewarmReport Prewarm(PrewarmTunnelCommand command)
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            // Disposing the Process at the end of the using block does not stop the child, so on
            // success the tunnel keeps running after this method returns.
            using var process = Pymobiledevice3Cli.Start(_pythonExecutablePath, _scriptsDirectory, "lockdown", "start-tunnel", "--script-mode", "--udid", command.TargetUdid);
            var firstLine = process.StandardOutput.ReadLineAsync();
            // The wait lasts at most 30 seconds; a timeout, end of stream (a null line) or a blank
            // line all count as failure.
            if (firstLine.Wait(OpenTimeout) && !string.IsNullOrWhiteSpace(firstLine.Result))
            {
                return new IosTunnelPrewarmReport(true, firstLine.Result.Trim(), stopwatch.Elapsed.TotalMilliseconds, null);
            }

            // The whole tree is killed first, so the stderr pipe closes and ReadToEnd can return;
            // its text becomes the error.
            process.Kill(entireProcessTree: true);
            return new IosTunnelPrewarmReport(false, null, stopwatch.Elapsed.TotalMilliseconds, process.StandardError.ReadToEnd().Trim());
        }
        catch (Exception exception)
        {
            return new IosTunnelPrewarmReport(false, null, stopwatch.Elapsed.TotalMilliseconds, exception.Message);
        }
    }
}

/// <summary>Samples the app's process through "pymobiledevice3 developer dvt sysmon process single" (a JSON list of processes).</summary>
internal sealed class Pymobiledevice3IosRuntimeMetricsProvider : IIosRuntimeMetricsProvider
{
    private readonly string _availabilityKey;
    private readonly string _collectorKey;
    private readonly string _errorKey;
    private readonly string? _pythonExecutablePath;
    private readonly string? _scriptsDirectory;
    private readonly SysmonTapSampler _sysmontap; // only for its app-to-process matching (app list aliases)

    public Pymobiledevice3IosRuntimeMetricsProvider(string providerName, string availabilityKey, string collectorKey, string errorKey, string? pythonExecutablePath, string? scriptsDirectory, IosSamplingConfiguration configuration, IAppleDeviceQuery? query = null)
    {
        ProviderName = providerName;
        _availabilityKey = availabilityKey;
        _collectorKey = collectorKey;
        _errorKey = errorKey;
        _pythonExecutablePath = pythonExecutablePath;
        _scriptsDirectory = scriptsDirectory;
        _sysmontap = new SysmonTapSampler(query ?? new AppleMobileDeviceQuery());
    }

    public string ProviderName { get; }
    public string LastErrorText { get; private set; } = string.Empty;
    public string LastStatusPhase { get; private set; } = string.Empty;
    public string LastStatusText { get; private set; } = string.Empty;

    public IosMetricSnapshot Collect(IosSamplingContext context) => Collect(context, TimeSpan.FromSeconds(10));

    public IosMetricSnapshot Collect(IosSamplingContext context, TimeSpan waitTimeout)
    {
        try
        {
            using var process = Pymobiledevice3Cli.Start(_pythonExecutablePath, _scriptsDirectory, "developer", "dvt", "sysmon", "process", "single", "--udid", context.Udid);
            // Both pipes are read asynchronously before waiting for exit, so the child cannot
            // stall on a full pipe buffer while this method waits.
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            // A zero or negative waitTimeout falls back to 10 seconds. A timeout or non-zero exit
            // kills the tree and throws with the stderr text, which the catch below turns into an
            // unavailable snapshot.
            if (!process.WaitForExit(waitTimeout > TimeSpan.Zero ? waitTimeout : TimeSpan.FromSeconds(10)) || process.ExitCode != 0)
            {
                process.Kill(entireProcessTree: true);
                throw new InvalidOperationException(error.Result.Trim());
            }

            // Each array element becomes a property dictionary keyed by its pid as invariant text,
            // e.g. {"pid": 412} lands under "412". An element without pid lands under the
            // empty-string key, and a repeated pid keeps the later element.
            var processes = new Dictionary<string, object?>(StringComparer.Ordinal);
            foreach (var item in JsonDocument.Parse(output.Result).RootElement.EnumerateArray())
            {
                var values = item.EnumerateObject().ToDictionary(property => property.Name, property => ToValue(property.Value), StringComparer.Ordinal);
                var pid = Convert.ToString(values.GetValueOrDefault("pid"), CultureInfo.InvariantCulture) ?? string.Empty;
                processes[pid] = values;
            }

            // The table is wrapped under the key SelectProcess reads, so the same alias matching
            // as the sysmontap path picks the app's process.
            var payload = new Dictionary<string, object?>(StringComparer.Ordinal) { [ClientInvariantResourceRuntime.Get(1697933401)] = processes };
            var processKey = SysmonTapSampler.SelectProcess(payload, _sysmontap.ResolveAliasSet(context), new HashSet<string>()).ProcessId;
            // With no match, the status is process_not_found, the bundle id goes into
            // LastErrorText, and the snapshot is built with the bundle id as its key.
            LastStatusPhase = LastStatusText = processKey is null ? "process_not_found" : "ok";
            LastErrorText = processKey is null ? context.BundleId : string.Empty;
            return IosMetricSnapshotBuilder.BuildSnapshot(payload, processKey ?? context.BundleId);
        }
        catch (Exception exception)
        {
            LastStatusPhase = "error";
            LastStatusText = LastErrorText = exception.Message;
            // Availability 0 and error value 6 mark the failure; Diagnostics copies both and adds
            // the collector key at 0.
            var counters = new Dictionary<string, double>(StringComparer.Ordinal) { [_availabilityKey] = 0, [_errorKey] = 6 };
            return IosMetricSnapshot.Unavailable() with
            {
                GpuCounters = counters,
                Diagnostics = new Dictionary<string, double>(counters, StringComparer.Ordinal) { [_collectorKey] = 0 }
            };
        }
    }

    /// <summary>
    /// Integers that fit in Int64 become long (5 becomes 5L) and other numbers become double (2.5).
    /// Strings and booleans pass through as they are; objects, arrays and null become null.
    /// </summary>
    private static object? ToValue(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.Number when element.TryGetInt64(out var integer) => integer,
        JsonValueKind.Number => element.GetDouble(),
        JsonValueKind.String => element.GetString(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => null
    };
}
