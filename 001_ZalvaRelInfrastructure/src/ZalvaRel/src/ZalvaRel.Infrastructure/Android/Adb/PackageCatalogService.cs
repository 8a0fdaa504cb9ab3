/*
 * Builds the package list for an Android device from three kinds of runner commands: an
 * installed-package listing, a process listing, and a series of foreground queries tried in order.
 * ListPackages merges installed packages, running packages and the foreground package into one
 * set. It marks each package as running or foreground and attaches its subprocesses, one of which
 * may be flagged as recommended. The static parsers share the same line splitting and the same
 * package-name check. Only a failed installed-package listing throws; a failed process listing
 * gives an empty list, and failed foreground queries give no foreground package.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using ZalvaRel.Application.Platforms;
using ZalvaRel.Contracts.Devices;
using ZalvaRel.Contracts.Resources;

namespace ZalvaRel.Infrastructure.Android.Adb;

public sealed class PackageCatalogService : IPackageCatalogService
{
    /// <summary>
    /// Every device command goes through this runner as an argument list; each result is read for
    /// ExitCode, Stdout and Stderr.
    /// </summary>
    private readonly IAdbCommandRunner _runner;

    public PackageCatalogService(IAdbCommandRunner runner)
    {
        _runner = runner;
    }

    public DevicePlatform Platform => DevicePlatform.Android;

    /// <summary>
    /// Throws on a null or blank serial. The returned array lists foreground packages first, then
    /// running ones, then the rest, each group in ordinal name order.
    /// </summary>
    public IReadOnlyList<InstalledPackage> ListPackages(string deviceSerial)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceSerial);

        var result = _runner.Run([
            ClientInvariantResourceRuntime.Get(1353307586),
            deviceSerial,
            ClientInvariantResourceRuntime.Get(1497269015),
            ClientInvariantResourceRuntime.Get(1348879903),
            ClientInvariantResourceRuntime.Get(1593337930),
            ClientInvariantResourceRuntime.Get(1448357961),
            ClientInvariantResourceRuntime.Get(1467800769),
            ClientInvariantResourceRuntime.Get(1501339318)]);
        // Only this listing is fatal; the exception text is built from a resource format with the
        // exit code, stderr and stdout.
        if (result.ExitCode != 0)
        {
            throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture,
                ClientInvariantResourceRuntime.Get(1586551309),
                result.ExitCode,
                result.Stderr,
                result.Stdout));
        }

        var packages = ParseInstalledPackages(result.Stdout);
        // The process list is fetched once and reused for the running set, the subprocess lists
        // and the recommended-process lookup.
        var runningProcesses = GetRunningProcesses(deviceSerial);
        // A process name is cut at its first ':', so "com.a.b:svc" counts as running package
        // "com.a.b".
        var runningPackages = runningProcesses
            .Select(process => process.ProcessName.Split(':').First())
            .ToHashSet(StringComparer.Ordinal);
        var foreground = GetForegroundTarget(deviceSerial);
        var foregroundPackage = foreground?.PackageName;
        var recommendedProcessName = TryResolveRecommendedProcessName(runningProcesses, foreground);
        // Concatenating keeps running or foreground packages that the installed listing missed;
        // Distinct then drops repeats.
        return packages
            .Concat(runningPackages)
            .Concat(foregroundPackage is null ? [] : [foregroundPackage])
            .Distinct(StringComparer.Ordinal)
            .Select(packageName =>
            {
                // The foreground package counts as running even when no process in the list
                // matches it.
                var isRunning = runningPackages.Contains(packageName) ||
                                string.Equals(packageName, foregroundPackage, StringComparison.Ordinal);
                var isForeground = string.Equals(packageName, foregroundPackage, StringComparison.Ordinal);
                // Subprocesses are processes whose names begin with the package name plus a
                // resource-defined separator. Each distinct name keeps its lowest pid. The
                // recommended one sorts first, then the rest by name and pid.
                var subProcesses = runningProcesses
                    .Where(process => process.ProcessName.StartsWith(
                        packageName + ClientInvariantResourceRuntime.Get(1682573384),
                        StringComparison.Ordinal))
                    .GroupBy(process => process.ProcessName, StringComparer.Ordinal)
                    .Select(group => group
                        .OrderBy(process => process.Pid)
                        .First())
                    .Select(process => new InstalledProcess(
                        process.ProcessName,
                        process.Pid,
                        string.Equals(process.ProcessName, recommendedProcessName, StringComparison.Ordinal)))
                    .OrderByDescending(process => process.IsRecommended)
                    .ThenBy(process => process.ProcessName, StringComparer.Ordinal)
                    .ThenBy(process => process.Pid)
                    .ToArray();
                return new InstalledPackage(packageName, isRunning, isForeground)
                {
                    SubProcesses = subProcesses
                };
            })
            .OrderByDescending(packageInfo => packageInfo.IsForeground)
            .ThenByDescending(packageInfo => packageInfo.IsRunning)
            .ThenBy(packageInfo => packageInfo.PackageName, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// A nonzero exit gives an empty list rather than an exception, so packages are still listed
    /// without running information.
    /// </summary>
    private IReadOnlyList<RunningProcess> GetRunningProcesses(string deviceSerial)
    {
        var result = _runner.Run([
            ClientInvariantResourceRuntime.Get(1353307586),
            deviceSerial,
            ClientInvariantResourceRuntime.Get(1497269015),
            ClientInvariantResourceRuntime.Get(1416620800),
            ClientInvariantResourceRuntime.Get(1452469262)]);
        return result.ExitCode == 0
            ? ParseRunningProcesses(result.Stdout)
            : Array.Empty<RunningProcess>();
    }

    /// <summary>
    /// The first query whose output yields a valid package name wins, and later queries are not
    /// run. The pid is optional and null when it cannot be parsed. Null means every query failed or
    /// matched nothing.
    /// </summary>
    private ForegroundTarget? GetForegroundTarget(string deviceSerial)
    {
        foreach (var query in ForegroundQueries)
        {
            var result = _runner.Run([
                ClientInvariantResourceRuntime.Get(1353307586),
                deviceSerial,
                ClientInvariantResourceRuntime.Get(1497269015),
                ..query
            ]);
            if (result.ExitCode != 0 || string.IsNullOrWhiteSpace(result.Stdout))
            {
                continue;
            }

            var packageName = ParseForegroundPackage(result.Stdout);
            if (!string.IsNullOrWhiteSpace(packageName))
            {
                return new ForegroundTarget(packageName, ParseForegroundPid(result.Stdout));
            }
        }

        return null;
    }

    /// <summary>
    /// Lines are split on two resource separators, empty lines are dropped, and each line is
    /// trimmed. A resource-defined prefix is removed when present, and text from the first '=' on
    /// is cut, so "com.a.b=x" gives "com.a.b". Invalid names are discarded and duplicates keep
    /// their first position.
    /// </summary>
    public static IReadOnlyList<string> ParseInstalledPackages(string output)
    {
        return output
            .Split([ClientInvariantResourceRuntime.Get(205803912),
                ClientInvariantResourceRuntime.Get(205803897)],
                StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Trim())
            .Select(line => line.StartsWith(ClientInvariantResourceRuntime.Get(1666715288),
                StringComparison.Ordinal)
                ? line[ClientInvariantResourceRuntime.Get(1666715288).Length..]
                : line)
            .Select(line => line.Split('=', 2)[0].Trim())
            .Where(IsValidPackageName)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Each entry is appended after the serial and one fixed argument; array order sets query
    /// priority.
    /// </summary>
    private static readonly string[][] ForegroundQueries =
    [
        [
            ClientInvariantResourceRuntime.Get(1388090106),
            ClientInvariantResourceRuntime.Get(1688020931),
            ClientInvariantResourceRuntime.Get(1429993765)
        ],
        [
            ClientInvariantResourceRuntime.Get(1388090106),
            ClientInvariantResourceRuntime.Get(1588173634),
            ClientInvariantResourceRuntime.Get(1647867153)
        ],
        [
            ClientInvariantResourceRuntime.Get(1388090106),
            ClientInvariantResourceRuntime.Get(1588173634)
        ]
    ];

    /// <summary>
    /// Markers are tried in this order, so a match on an earlier marker beats any match on a later
    /// one.
    /// </summary>
    private static readonly string[] ForegroundMarkers =
    [
        ClientInvariantResourceRuntime.Get(1423021165),
        ClientInvariantResourceRuntime.Get(1340314109),
        ClientInvariantResourceRuntime.Get(1473371688),
        ClientInvariantResourceRuntime.Get(1523197383),
        ClientInvariantResourceRuntime.Get(1666308307),
        ClientInvariantResourceRuntime.Get(1665814218)
    ];

    /// <summary>
    /// The process name is the last column. The pid is the first positive integer among the earlier
    /// columns. For "u0_a12 4321 1 com.a.b", "u0_a12" fails to parse and the pid is 4321. Lines
    /// with fewer than two columns, an invalid name or no positive pid are skipped.
    /// </summary>
    internal static IReadOnlyList<RunningProcess> ParseRunningProcesses(string output)
    {
        var processes = new List<RunningProcess>();
        foreach (var line in output.Split([ClientInvariantResourceRuntime.Get(205803912),
                     ClientInvariantResourceRuntime.Get(205803897)],
                     StringSplitOptions.RemoveEmptyEntries))
        {
            var columns = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (columns.Length < 2)
            {
                continue;
            }

            var processName = columns[^1];
            if (!IsValidProcessName(processName))
            {
                continue;
            }

            var pid = 0;
            for (var index = 0; index < columns.Length - 1; index++)
            {
                if (int.TryParse(columns[index], out var parsedPid) && parsedPid > 0)
                {
                    pid = parsedPid;
                    break;
                }
            }

            if (pid > 0)
            {
                processes.Add(new RunningProcess(processName, pid));
            }
        }

        return processes;
    }

    /// <summary>
    /// Uses the same cut at ':' as ListPackages, giving the set of package names that have at least
    /// one running process.
    /// </summary>
    public static HashSet<string> ParseRunningPackages(string output)
    {
        return ParseRunningProcesses(output)
            .Select(process => process.ProcessName.Split(':').First())
            .ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// For each marker, the last matching line that contains a valid package name is used. If no
    /// marker yields a name, the package is taken from the window line chosen by
    /// TryExtractWindowBlock, or null if there is none.
    /// </summary>
    public static string? ParseForegroundPackage(string output)
    {
        var lines = output.Split([ClientInvariantResourceRuntime.Get(205803912),
                ClientInvariantResourceRuntime.Get(205803897)],
                StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Trim())
            .ToArray();

        foreach (var marker in ForegroundMarkers)
        {
            var candidate = lines
                .Where(line => line.Contains(marker, StringComparison.OrdinalIgnoreCase))
                .Select(ExtractPackageName)
                .Where(packageName => !string.IsNullOrWhiteSpace(packageName))
                .LastOrDefault();
            if (!string.IsNullOrWhiteSpace(candidate))
            {
                return candidate;
            }
        }

        var windowBlock = TryExtractWindowBlock(lines);
        return windowBlock is null ? null : ExtractPackageName(windowBlock);
    }

    /// <summary>
    /// The line is split on spaces and brace, slash, equals and comma characters, and each token is
    /// cut at ':'. In "x u0 com.a.b/.Main}", "x" and "u0" have no dot, so "com.a.b" is returned;
    /// ".Main" would fail anyway with only one segment.
    /// </summary>
    private static string? ExtractPackageName(string line)
    {
        foreach (var token in line.Split([' ', '/', '}', '{', '=', ','], StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = token.Split(':', 2)[0].Trim();
            if (IsValidPackageName(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Tracks the latest line that starts with a resource prefix. That line is returned as soon as
    /// a later line contains a second resource marker. Otherwise the last such line is returned, or
    /// null when no line starts with the prefix.
    /// </summary>
    private static string? TryExtractWindowBlock(IReadOnlyList<string> lines)
    {
        string? currentWindow = null;
        foreach (var line in lines)
        {
            if (line.StartsWith(ClientInvariantResourceRuntime.Get(1346474567),
                StringComparison.OrdinalIgnoreCase))
            {
                currentWindow = line;
            }
            else if (currentWindow is not null &&
                     line.Contains(ClientInvariantResourceRuntime.Get(1448525653), StringComparison.OrdinalIgnoreCase))
            {
                return currentWindow;
            }
        }

        return currentWindow;
    }

    /// <summary>
    /// Reads the same window line as the package fallback and returns the first token that begins
    /// with a resource prefix followed by a positive integer. Otherwise it returns null.
    /// </summary>
    private static int? ParseForegroundPid(string output)
    {
        var lines = output.Split([ClientInvariantResourceRuntime.Get(205803912),
                ClientInvariantResourceRuntime.Get(205803897)],
                StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Trim())
            .ToArray();
        var windowBlock = TryExtractWindowBlock(lines);
        if (windowBlock is null)
        {
            return null;
        }

        foreach (var token in windowBlock.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (token.StartsWith(ClientInvariantResourceRuntime.Get(1404277491),
                    StringComparison.OrdinalIgnoreCase))
            {
                var candidate = token[ClientInvariantResourceRuntime.Get(1404277491).Length..];
                if (int.TryParse(candidate, out var pid) && pid > 0)
                {
                    return pid;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Returns a name only when the foreground pid is known and exactly one distinct process name
    /// has that pid and begins with the package name plus the subprocess separator. Zero or several
    /// matches give null.
    /// </summary>
    private static string? TryResolveRecommendedProcessName(
        IReadOnlyList<RunningProcess> processes,
        ForegroundTarget? foregroundTarget)
    {
        if (foregroundTarget?.Pid is not { } pid)
        {
            return null;
        }

        var candidates = processes
            .Where(process => process.Pid == pid)
            .Where(process => process.ProcessName.StartsWith(
                foregroundTarget.PackageName + ClientInvariantResourceRuntime.Get(1682573384),
                StringComparison.Ordinal))
            .Select(process => process.ProcessName)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        return candidates.Length == 1 ? candidates[0] : null;
    }

    /// <summary>
    /// The part before the first ':' must be a valid package name; if a ':' is present, the part
    /// after it must be non-empty, so "com.a.b:" is rejected.
    /// </summary>
    private static bool IsValidProcessName(string processName)
    {
        var pieces = processName.Split(':', 2);
        return IsValidPackageName(pieces[0]) &&
               (pieces.Length == 1 || pieces[1].Length > 0);
    }

    /// <summary>
    /// A valid name contains a dot, uses only ASCII letters, digits, '.' and '_', and has at least
    /// two non-empty dot segments. So "a.b" and "a..b" pass, while "a." and "." fail.
    /// </summary>
    private static bool IsValidPackageName(string value)
    {
        return value.Contains('.', StringComparison.Ordinal) &&
               value.All(character => char.IsAsciiLetterOrDigit(character) ||
                                      character is '.' or '_') &&
               value.Split('.', StringSplitOptions.RemoveEmptyEntries).Length >= 2;
    }

    internal sealed record RunningProcess(string ProcessName, int Pid);

    private sealed record ForegroundTarget(string PackageName, int? Pid);
}
