/*
 * Builds a hardware and software summary for one connected device by running short shell commands
 * through the injected command runner and parsing their text output. ReadDetails first loads the
 * device's property listing into a dictionary. It then reads CPU, memory, display and graphics
 * data, falling back from one source to the next whenever a reading comes back empty. Each command
 * is bounded by CommandTimeout, and a timeout or non-zero exit becomes an empty string, so the
 * parsers treat empty input as unknown and return null. The JSON output held in vkJsonOutput is
 * fetched at most once per ReadDetails call and is shared by the GPU-name and graphics-API
 * lookups. Every final field passes through Value, which substitutes a placeholder for missing
 * data.
 */
using System.Globalization;
using System.Text.Json;
using PageText;
using ZalvaRel.Application.Platforms;
using ZalvaRel.Contracts.Devices;
using ZalvaRel.Contracts.Resources;

namespace ZalvaRel.Infrastructure.Android.Adb;

public sealed class ConnectedDeviceDetailsService : IDeviceDetailsService, IPlatformService
{
    /// <summary>
    /// The limit applies to each command separately, so one ReadDetails call, which issues many
    /// commands, can take many multiples of this in total.
    /// </summary>
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(4d);
    private const string KgslGpuDirectoryPath = "/sys/class/kgsl/kgsl-3d0";
    private const string KgslGpuModelPath = "/sys/class/kgsl/kgsl-3d0/gpu_model";
    private const string MaliGpuDirectoryPath = "/sys/class/misc/mali0";
    private const string MaliGpuFrequencyPath = "/proc/mali";
    private const string ManagedGpuFrequencyRoot = "/sys/class/devfreq";
    /// <summary>
    /// Every shell read and path probe in this class goes through this runner, and each call
    /// targets one device by serial.
    /// </summary>
    private readonly IAdbCommandRunner _runner;

    public ConnectedDeviceDetailsService(IAdbCommandRunner runner)
    {
        _runner = runner;
    }

    public DevicePlatform Platform => DevicePlatform.Android;

    public ConnectedDeviceDetails ReadDetails(string deviceSerial)
    {
        // Raises ArgumentNullException for null and ArgumentException for empty or whitespace,
        // before any command is issued.
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceSerial, StringDecoder.EG());

        // The property dictionary is read once and reused by most fields below, so each later
        // property lookup costs no extra command.
        var properties = ReadProperties(deviceSerial);
        // This output is shared by the core-count parser and ReadCpuFrequencies, which derives
        // per-core paths from the same index list.
        var cpuCoresOutput = ReadProperty(deviceSerial, ClientInvariantResourceRuntime.Get(1520005620), ClientInvariantResourceRuntime.Get(1699322984));
        var cpuInfoOutput = ReadProperty(deviceSerial, ClientInvariantResourceRuntime.Get(1520005620), ClientInvariantResourceRuntime.Get(1690208951));
        // The fingerprint comes from the first of two properties that is non-blank; when both are
        // blank, the formatted field below becomes null and then the placeholder.
        var androidBuildFingerprint = FirstNonEmpty(
            GetValue(properties, ClientInvariantResourceRuntime.Get(1508501839)),
            GetValue(properties, ClientInvariantResourceRuntime.Get(1453162897)));
        // Both lambdas capture this one local, and ??= stores the first result even when it is an
        // empty string (ReadProperty never returns null), so the JSON command runs at most once.
        string? vkJsonOutput = null;
        // ReadGpuName always invokes the provider, so by the time ReadGraphicsApiLevel asks for
        // the JSON, the cached string is reused.
        var gpuName = ReadGpuName(
            deviceSerial,
            properties,
            () => vkJsonOutput ??= ReadProperty(deviceSerial, ClientInvariantResourceRuntime.Get(1348879903), ClientInvariantResourceRuntime.Get(1606094270), ClientInvariantResourceRuntime.Get(1565629521)));

        // Arguments are evaluated left to right, and each passes through Value, so a field with no
        // data gets the placeholder instead of null.
        return new ConnectedDeviceDetails(
            Value(GetValue(properties, ClientInvariantResourceRuntime.Get(1415635198))),
            Value(ParseCpuCoreCount(cpuCoresOutput)),
            Value(FirstNonEmpty(ParseCpuInfoHardware(cpuInfoOutput), GetValue(properties, ClientInvariantResourceRuntime.Get(1488804109)), GetValue(properties, ClientInvariantResourceRuntime.Get(1486572337)), GetValue(properties, ClientInvariantResourceRuntime.Get(1679874670)), GetValue(properties, ClientInvariantResourceRuntime.Get(1464616748)), GetValue(properties, ClientInvariantResourceRuntime.Get(1483373911)), GetValue(properties, ClientInvariantResourceRuntime.Get(1617500654)))),
            Value(ReadCpuFrequencies(deviceSerial, cpuCoresOutput)),
            Value(FirstNonEmpty(GetValue(properties, ClientInvariantResourceRuntime.Get(1535452555)), GetValue(properties, ClientInvariantResourceRuntime.Get(1308735867)))),
            Value(FirstNonEmpty(GetValue(properties, ClientInvariantResourceRuntime.Get(1500794068)), GetValue(properties, ClientInvariantResourceRuntime.Get(1555548327)))),
            Value(string.IsNullOrWhiteSpace(androidBuildFingerprint) ? null : string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1604812582), androidBuildFingerprint)),
            Value(gpuName),
            Value(ParseOpenGlEsVersion(GetValue(properties, ClientInvariantResourceRuntime.Get(1628822465)))),
            Value(ParseTotalMemory(ReadProperty(deviceSerial, ClientInvariantResourceRuntime.Get(1520005620), ClientInvariantResourceRuntime.Get(1344414976)))),
            Value(ParseDisplaySize(ReadProperty(deviceSerial, ClientInvariantResourceRuntime.Get(1347141643), ClientInvariantResourceRuntime.Get(1623356647)))),
            Value(deviceSerial),
            Value(ReadGraphicsApiLevel(deviceSerial, () => vkJsonOutput ??= ReadProperty(deviceSerial, ClientInvariantResourceRuntime.Get(1348879903), ClientInvariantResourceRuntime.Get(1606094270), ClientInvariantResourceRuntime.Get(1565629521)), properties)));
    }

    /// <summary>
    /// Parses the property listing line by line into an ordinal, case-sensitive dictionary; a
    /// failed or empty read yields an empty dictionary, and every later lookup then returns null.
    /// </summary>
    private Dictionary<string, string> ReadProperties(string deviceSerial)
    {
        var output = ReadProperty(deviceSerial, ClientInvariantResourceRuntime.Get(1451517028));
        if (string.IsNullOrWhiteSpace(output))
        {
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }

        var properties = new Dictionary<string, string>(StringComparer.Ordinal);
        // Blank lines are dropped and each line is trimmed before its shape is checked.
        var lines = output.Split([StringDecoder.EC(), StringDecoder.G()], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var line in lines)
        {
            var separatorIndex = line.IndexOf(ClientInvariantResourceRuntime.Get(1450809123), StringComparison.Ordinal);
            // A line is kept only if it has the expected leading text, the expected trailing text
            // and a separator at index 2 or later; any other line is skipped.
            if (!line.StartsWith(ClientInvariantResourceRuntime.Get(1431134076), StringComparison.Ordinal) || separatorIndex <= 1 || !line.EndsWith(ClientInvariantResourceRuntime.Get(1581088673), StringComparison.Ordinal))
            {
                continue;
            }

            // The key is the text between the first character and the separator. For example, with
            // the separator at index 6, the key is characters 1 to 5.
            var key = line.Substring(1, separatorIndex - 1);
            // The value starts four characters past the separator's start and drops the final
            // character. With the separator at index 6 in a 20-character line, that is characters
            // 10 to 18.
            var value = line[(separatorIndex + 4)..^1].Trim();
            // The indexer overwrites, so when a key appears twice, the later line wins.
            properties[key] = value;
        }

        return properties;
    }

    /// <summary>
    /// Runs one shell command for the device and returns trimmed stdout. A non-zero exit or a
    /// TimeoutException yields an empty string; other exceptions from the runner propagate to the
    /// caller.
    /// </summary>
    private string ReadProperty(string deviceSerial, params string[] shellTokens)
    {
        try
        {
            var result = _runner.Run(
                CommandTimeout,
                [
                    ClientInvariantResourceRuntime.Get(1353307586),
                    deviceSerial,
                    ClientInvariantResourceRuntime.Get(1497269015),
                    .. shellTokens,
                ]);

            return result.ExitCode == 0
                ? result.Stdout.Trim()
                : string.Empty;
        }
        catch (TimeoutException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Returns the trimmed value for a key, treating a missing key and a blank value alike as null.
    /// </summary>
    private static string? GetValue(IReadOnlyDictionary<string, string> properties, string key)
    {
        return properties.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value.Trim()
            : null;
    }

    /// <summary>
    /// Every field of the result goes through here, so missing data appears as the resource
    /// placeholder rather than null or blank.
    /// </summary>
    private static string Value(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? ClientInvariantResourceRuntime.Get(1566581133) : value.Trim();
    }

    /// <summary>
    /// Returns the first candidate that is not null or whitespace, trimmed. Order is priority, and
    /// null comes back only when all candidates are blank.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values)
    {
        return values
            .FirstOrDefault(static value => !string.IsNullOrWhiteSpace(value))
            ?.Trim();
    }

    /// <summary>
    /// Treats blank input, and text equal to one resource marker ignoring case, as absent, so such
    /// a placeholder never wins a FirstNonEmpty contest.
    /// </summary>
    private static string? NormalizeUnavailableValue(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var normalized = value.Trim();
        return string.Equals(normalized, ClientInvariantResourceRuntime.Get(1496834376), StringComparison.OrdinalIgnoreCase)
            ? null
            : normalized;
    }

    /// <summary>
    /// Gathers four name candidates, classifies the GPU family from them plus filesystem probes,
    /// and then lets the family choose the priority order among the candidates.
    /// </summary>
    private string? ReadGpuName(
        string deviceSerial,
        IReadOnlyDictionary<string, string> properties,
        Func<string> vkJsonProvider)
    {
        var hardwareRenderer = NormalizeUnavailableValue(GetValue(properties, ClientInvariantResourceRuntime.Get(1481791703)));
        var platform = GetValue(properties, ClientInvariantResourceRuntime.Get(1486572337));
        // ParseGlesRenderer returns only a fragment containing a Mali or Adreno marker, so a
        // renderer without either marker never becomes a candidate.
        var glesRenderer = ParseGlesRenderer(ReadProperty(deviceSerial, ClientInvariantResourceRuntime.Get(1388090106), ClientInvariantResourceRuntime.Get(1351999672)));
        // This call fills the shared JSON cache for the later API-level lookup.
        var vulkanDeviceName = ParseVkJsonDeviceName(vkJsonProvider());
        var gpuModel = NormalizeUnavailableValue(ReadProperty(deviceSerial, ClientInvariantResourceRuntime.Get(1520005620), StringDecoder.DO()));
        var gpuFamily = DetectGpuFamily(deviceSerial, glesRenderer, vulkanDeviceName, hardwareRenderer, gpuModel);

        // The family string is compared by value; a value matching neither branch falls through to
        // the generic resolver.
        if (gpuFamily == StringDecoder.Eg())
        {
            return ResolveKgslGpuName(glesRenderer, vulkanDeviceName, gpuModel, hardwareRenderer, platform);
        }

        if (gpuFamily == StringDecoder.EH())
        {
            return ResolveMaliGpuName(glesRenderer, vulkanDeviceName, hardwareRenderer, platform);
        }

        return ResolveOtherGpuName(glesRenderer, vulkanDeviceName, hardwareRenderer, platform);
    }

    /// <summary>
    /// Text evidence is checked before any filesystem probe, and || short-circuits, so the extra
    /// shell commands run only when the renderer strings carry no marker.
    /// </summary>
    private string DetectGpuFamily(
        string deviceSerial,
        string? glesRenderer,
        string? vulkanDeviceName,
        string? hardwareRenderer,
        string? gpuModel)
    {
        // The Mali marker wins when it is present, even if a string also contains the Adreno
        // marker; gpuModel is not consulted for this marker.
        if (ContainsMaliMarker(glesRenderer) || ContainsMaliMarker(vulkanDeviceName) || ContainsMaliMarker(hardwareRenderer))
        {
            return ClientInvariantResourceRuntime.Get(1464815649);
        }

        // Only this check includes gpuModel, which comes from reading a sysfs file.
        if (ContainsAdrenoMarker(glesRenderer) || ContainsAdrenoMarker(vulkanDeviceName) || ContainsAdrenoMarker(hardwareRenderer) || ContainsAdrenoMarker(gpuModel))
        {
            return ClientInvariantResourceRuntime.Get(1404561211);
        }

        // Each probe is its own shell command, and the devfreq listing is searched for the same
        // family string that this branch returns.
        if (SysfsPathExists(deviceSerial, StringDecoder.Eh()) || SysfsPathExists(deviceSerial, StringDecoder.EI()) || HasMatchingDevfreqEntry(deviceSerial))
        {
            return ClientInvariantResourceRuntime.Get(1464815649);
        }

        if (SysfsPathExists(deviceSerial, StringDecoder.Ei()))
        {
            return ClientInvariantResourceRuntime.Get(1404561211);
        }

        // Reached when no marker and no probed path matched; ReadGpuName then uses the generic
        // resolver.
        return ClientInvariantResourceRuntime.Get(1545357254);
    }

    /// <summary>
    /// Unlike the other resolvers, this one ranks the sysfs gpuModel ahead of the property-based
    /// names.
    /// </summary>
    private string? ResolveKgslGpuName(
        string? glesRenderer,
        string? vulkanDeviceName,
        string? gpuModel,
        string? hardwareRenderer,
        string? platform)
    {
        return FirstNonEmpty(glesRenderer, vulkanDeviceName, gpuModel, hardwareRenderer, platform);
    }

    private string? ResolveMaliGpuName(
        string? glesRenderer,
        string? vulkanDeviceName,
        string? hardwareRenderer,
        string? platform)
    {
        // BuildMaliFallbackName never returns null, so this resolver always yields some name once
        // the family is chosen.
        return FirstNonEmpty(glesRenderer, vulkanDeviceName, BuildMaliFallbackName(hardwareRenderer, platform));
    }

    /// <summary>
    /// Same priority as the KGSL order, minus gpuModel.
    /// </summary>
    private static string? ResolveOtherGpuName(
        string? glesRenderer,
        string? vulkanDeviceName,
        string? hardwareRenderer,
        string? platform)
    {
        return FirstNonEmpty(glesRenderer, vulkanDeviceName, hardwareRenderer, platform);
    }

    private static bool ContainsMaliMarker(string? value)
    {
        return value?.Contains(ClientInvariantResourceRuntime.Get(1636975629), StringComparison.OrdinalIgnoreCase) ?? false;
    }

    private static bool ContainsAdrenoMarker(string? value)
    {
        return value?.Contains(ClientInvariantResourceRuntime.Get(1621017061), StringComparison.OrdinalIgnoreCase) ?? false;
    }

    /// <summary>
    /// Uses hardwareRenderer only if it carries the Mali marker; otherwise it formats the platform
    /// into a resource template, and as a last resort it returns the marker text itself.
    /// </summary>
    private string? BuildMaliFallbackName(string? hardwareRenderer, string? platform)
    {
        if (ContainsMaliMarker(hardwareRenderer))
        {
            return hardwareRenderer;
        }

        if (!string.IsNullOrWhiteSpace(platform))
        {
            return string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1379712402), platform.Trim());
        }

        return ClientInvariantResourceRuntime.Get(1636975629);
    }

    /// <summary>
    /// Issues the same command shape as ReadProperty but reports only success: an exit code of 0
    /// means true, and a timeout means false.
    /// </summary>
    private bool ReadSysfsPathExists(string deviceSerial, params string[] shellTokens)
    {
        try
        {
            var result = _runner.Run(
                CommandTimeout,
                [
                    ClientInvariantResourceRuntime.Get(1353307586),
                    deviceSerial,
                    ClientInvariantResourceRuntime.Get(1497269015),
                    .. shellTokens,
                ]);

            return result.ExitCode == 0;
        }
        catch (TimeoutException)
        {
            return false;
        }
    }

    /// <summary>
    /// The probe's exit code alone decides whether the path counts as present.
    /// </summary>
    private bool SysfsPathExists(string deviceSerial, string path)
        => ReadSysfsPathExists(deviceSerial, ClientInvariantResourceRuntime.Get(1496591242), path);

    /// <summary>
    /// Lists entries under a path and matches case-insensitively against the family string that
    /// DetectGpuFamily returns for its first branch; a failed listing splits to no entries, giving
    /// false.
    /// </summary>
    private bool HasMatchingDevfreqEntry(string deviceSerial)
    {
        return ReadProperty(deviceSerial, ClientInvariantResourceRuntime.Get(1496591242), StringDecoder.EJ())
            .Split([StringDecoder.EC(), StringDecoder.G()], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Any(static entry => entry.Contains(ClientInvariantResourceRuntime.Get(1464815649), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Counts CPUs in a comma-separated range list. For "0-3,6", the range adds 3 - 0 + 1 = 4 and
    /// the single index adds 1, giving "5".
    /// </summary>
    private static string? ParseCpuCoreCount(string sysfsRangeOutput)
    {
        if (string.IsNullOrWhiteSpace(sysfsRangeOutput))
        {
            return null;
        }

        var coreCount = 0;
        var ranges = sysfsRangeOutput.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var range in ranges)
        {
            // Splitting with a limit of 2 means "1-2-3" yields parts "1" and "2-3", and the second
            // part then fails to parse.
            var rangeParts = range.Split('-', 2, StringSplitOptions.TrimEntries);
            if (rangeParts.Length == 1 && int.TryParse(rangeParts[0], out _))
            {
                coreCount++;
                continue;
            }

            // Reversed ranges such as "5-2" and unparsable pieces are silently skipped instead of
            // failing the whole parse.
            if (rangeParts.Length == 2
                && int.TryParse(rangeParts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var rangeStart)
                && int.TryParse(rangeParts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var rangeEnd)
                && rangeEnd >= rangeStart)
            {
                coreCount += rangeEnd - rangeStart + 1;
            }
        }

        // A list in which nothing parsed gives null instead of "0".
        return coreCount > 0
            ? coreCount.ToString(CultureInfo.InvariantCulture)
            : null;
    }

    /// <summary>
    /// Returns the value from the first line whose key before the first colon matches, ignoring
    /// case. The scan stops at that line even when its value is rejected as blank or as a
    /// placeholder.
    /// </summary>
    private static string? ParseCpuInfoHardware(string? cpuInfoOutput)
    {
        if (string.IsNullOrWhiteSpace(cpuInfoOutput))
        {
            return null;
        }

        var lines = cpuInfoOutput.Split([StringDecoder.EC(), StringDecoder.G()], StringSplitOptions.RemoveEmptyEntries);
        foreach (var line in lines)
        {
            var separatorIndex = line.IndexOf(':');
            if (separatorIndex > 0
                && string.Equals(line[..separatorIndex].Trim(), ClientInvariantResourceRuntime.Get(1317219683), StringComparison.OrdinalIgnoreCase))
            {
                var value = line[(separatorIndex + 1)..].Trim();
                return !string.IsNullOrWhiteSpace(value)
                    && !string.Equals(value, ClientInvariantResourceRuntime.Get(1311876237), StringComparison.OrdinalIgnoreCase)
                    ? value
                    : null;
            }
        }

        return null;
    }

    /// <summary>
    /// Keeps only lines that parse as long integers, removes exact duplicates while keeping
    /// first-seen order, and joins them with a resource separator. Distinct is textual, so "0100"
    /// and "100" both survive.
    /// </summary>
    private static string? JoinNumericValues(string? rawOutput)
    {
        if (string.IsNullOrWhiteSpace(rawOutput))
        {
            return null;
        }

        var values = rawOutput
            .Split([StringDecoder.EC(), StringDecoder.G()], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(static value => long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
            .Distinct(StringComparer.Ordinal)
            .ToArray();

        return values.Length == 0
            ? null
            : string.Join(ClientInvariantResourceRuntime.Get(1648366152), values);
    }

    /// <summary>
    /// Tries four path groups in a fixed order: policy paths, then per-core paths, each built from
    /// two templates. The first group yielding any number wins; failing that, it takes the maximum
    /// value from a per-core file.
    /// </summary>
    private string? ReadCpuFrequencies(string deviceSerial, string? cpuCoresOutput)
    {
        // Directory entries are kept only if they start with a resource prefix and are
        // de-duplicated; a failed listing leaves this array empty.
        var policyDirectories = ReadProperty(deviceSerial, ClientInvariantResourceRuntime.Get(1496591242), StringDecoder.Ej())
            .Split([StringDecoder.EC(), StringDecoder.G()], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(static line => line.StartsWith(ClientInvariantResourceRuntime.Get(1471461733), StringComparison.Ordinal))
            .Distinct(StringComparer.Ordinal)
            .ToArray();

        // Core indexes come back sorted and de-duplicated, so the per-core paths, and therefore
        // the output, run in ascending CPU order.
        var cpuCoreDirectories = ParseCpuIndexes(cpuCoresOutput)
            .Select(static index => string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1402137937), index))
            .ToArray();

        // The Select projections are lazy, so no path in a later group is read until an earlier
        // group has produced nothing.
        IEnumerable<string>[] candidatePathGroups =
        [
            policyDirectories.Select(static directory => string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1466030050), StringDecoder.Ej(), directory)),
            cpuCoreDirectories.Select(static directory => string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1322579465), directory)),
            policyDirectories.Select(static directory => string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1384354229), StringDecoder.Ej(), directory)),
            cpuCoreDirectories.Select(static directory => string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1679603542), directory)),
        ];

        foreach (var candidatePaths in candidatePathGroups)
        {
            var value = ReadNumericValues(deviceSerial, candidatePaths);
            if (string.IsNullOrWhiteSpace(value) is false)
            {
                return value;
            }
        }

        // One command per core, each reduced to its largest number; cores whose read fails or has
        // no number drop out.
        var fallbackValues = cpuCoreDirectories
            .Select(directory => ReadProperty(
                deviceSerial,
                ClientInvariantResourceRuntime.Get(1520005620),
                string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1532567491), directory)))
            .Select(ParseMaxValue)
            .Where(static value => value is not null)
            .Select(static value => value!)
            .ToArray();

        // Duplicate maxima collapse. For example, per-core maxima 1800000, 1800000 and 2400000
        // become "1800000" and "2400000" joined by the separator.
        return JoinNumericValues(string.Join(Environment.NewLine, fallbackValues));
    }

    /// <summary>
    /// Runs one read per path, drops empty results and merges the rest into one de-duplicated
    /// numeric list; null means no path produced a number.
    /// </summary>
    private string? ReadNumericValues(string deviceSerial, IEnumerable<string> paths)
    {
        var values = paths
            .Select(path => ReadProperty(deviceSerial, ClientInvariantResourceRuntime.Get(1520005620), path))
            .Where(static value => !string.IsNullOrWhiteSpace(value));

        return JoinNumericValues(string.Join(Environment.NewLine, values));
    }

    /// <summary>
    /// Expands the same range syntax as ParseCpuCoreCount into explicit indexes. For example,
    /// "4-7,0-3" gives 0 through 7 in order; blank input gives an empty list.
    /// </summary>
    private static IReadOnlyList<int> ParseCpuIndexes(string? output)
    {
        // The sorted set removes overlaps such as "0-3,2-5" and keeps the output ascending
        // regardless of input order.
        var indexes = new SortedSet<int>();
        if (string.IsNullOrWhiteSpace(output))
        {
            return indexes.ToArray();
        }

        var ranges = output.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var range in ranges)
        {
            var rangeParts = range.Split('-', 2, StringSplitOptions.TrimEntries);
            if (rangeParts.Length == 1
                && int.TryParse(rangeParts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var index))
            {
                indexes.Add(index);
                continue;
            }

            if (rangeParts.Length == 2
                && int.TryParse(rangeParts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var rangeStart)
                && int.TryParse(rangeParts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var rangeEnd)
                && rangeEnd >= rangeStart)
            {
                for (var current = rangeStart; current <= rangeEnd; current++)
                {
                    indexes.Add(current);
                }
            }
        }

        return indexes.ToArray();
    }

    /// <summary>
    /// Takes the first whitespace-separated token of each line, keeps those that parse as long, and
    /// returns the largest. For example, lines "300000 12" and "1800000 40" give "1800000".
    /// </summary>
    private static string? ParseMaxValue(string? rawOutput)
    {
        if (string.IsNullOrWhiteSpace(rawOutput))
        {
            return null;
        }

        var values = rawOutput
            .Split([StringDecoder.EC(), StringDecoder.G()], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(static line => line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault())
            .Where(static value => long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
            .Select(static value => long.Parse(value!, CultureInfo.InvariantCulture));

        if (!values.Any())
        {
            return null;
        }

        return values.Max().ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Three sources are tried in order: the cached JSON, a dedicated command's output line, and
    /// then two device properties. The first non-blank result wins.
    /// </summary>
    private string? ReadGraphicsApiLevel(
        string deviceSerial,
        Func<string> vkJsonProvider,
        IReadOnlyDictionary<string, string> properties)
    {
        var directApiLevel = ParseGraphicsApiLevel(vkJsonProvider());
        if (string.IsNullOrWhiteSpace(directApiLevel) is false)
        {
            return directApiLevel;
        }

        var commandApiLevel = ParseVulkanApiLevelLine(ReadProperty(
            deviceSerial,
            ClientInvariantResourceRuntime.Get(1525863372),
            ClientInvariantResourceRuntime.Get(1448357961),
            ClientInvariantResourceRuntime.Get(1473705133)));
        if (string.IsNullOrWhiteSpace(commandApiLevel) is false)
        {
            return commandApiLevel;
        }

        // Property values are decoded as packed versions when numeric and otherwise passed through
        // as text.
        return BuildVulkanApiLevelOutput(FirstNonEmpty(
            GetValue(properties, ClientInvariantResourceRuntime.Get(1541636076)),
            GetValue(properties, ClientInvariantResourceRuntime.Get(1485173570))));
    }

    /// <summary>
    /// Finds the first line with the resource prefix, concatenates every digit character on that
    /// line, and divides by 1024 twice. For example, 7654321 / 1048576 ≈ 7.30, which is then
    /// formatted with a resource template.
    /// </summary>
    private static string? ParseTotalMemory(string? rawOutput)
    {
        if (string.IsNullOrWhiteSpace(rawOutput))
        {
            return null;
        }

        var lines = rawOutput.Split([StringDecoder.EC(), StringDecoder.G()], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var line in lines)
        {
            if (line.StartsWith(ClientInvariantResourceRuntime.Get(1651719303), StringComparison.OrdinalIgnoreCase))
            {
                // Because all digits on the line are joined, any digits in the prefix or unit
                // would merge into the number; a line with no digits yields null and stops the
                // search.
                if (!double.TryParse(new string(line.Where(char.IsDigit).ToArray()), NumberStyles.Float, CultureInfo.InvariantCulture, out var kilobytes))
                {
                    return null;
                }

                var gigabytes = kilobytes / 1024d / 1024d;
                return string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1388287645), gigabytes);
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the first line's value, meaning the text after its first colon or the whole line,
    /// that contains an 'x' in either case. The text is returned unparsed.
    /// </summary>
    private static string? ParseDisplaySize(string? rawOutput)
    {
        if (string.IsNullOrWhiteSpace(rawOutput))
        {
            return null;
        }

        var lines = rawOutput.Split([StringDecoder.EC(), StringDecoder.G()], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var line in lines)
        {
            var separatorIndex = line.IndexOf(':');
            var value = separatorIndex < 0
                ? line.Trim()
                : line[(separatorIndex + 1)..].Trim();
            if (value.Contains('x', StringComparison.OrdinalIgnoreCase))
            {
                return value;
            }
        }

        return null;
    }

    /// <summary>
    /// Decodes an integer-packed version, with the major number in the high 16 bits and the minor
    /// in the low 16. Text that is not a positive integer is returned as given.
    /// </summary>
    private static string? ParseOpenGlEsVersion(string? rawValue)
    {
        if (string.IsNullOrWhiteSpace(rawValue))
        {
            return null;
        }

        if (!int.TryParse(rawValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var rawVersion) || rawVersion <= 0)
        {
            return rawValue.Trim();
        }

        // For example, 196610 is 0x30002, which gives major 3 and minor 2.
        var major = rawVersion >> 16;
        var minor = rawVersion & 0xffff;
        return string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1384111453), major, minor);
    }

    /// <summary>
    /// Decodes a packed version with 10 bits of major above bit 22, 10 bits of minor and 12 bits of
    /// patch. For example, 4206796 gives major 1, minor 3 and patch 204.
    /// </summary>
    private static string? BuildVulkanApiLevelOutput(string? rawApiVersion)
    {
        if (string.IsNullOrWhiteSpace(rawApiVersion))
        {
            return null;
        }

        // Non-numeric text, values that do not fit an int (including anything above int.MaxValue)
        // and values of zero or less come back as trimmed raw text.
        if (!TryParseVulkanApiLevelFromNumericValue(rawApiVersion, out var apiVersion) || apiVersion <= 0)
        {
            return rawApiVersion.Trim();
        }

        var major = apiVersion >> 22;
        var minor = (apiVersion >> 12) & 0x3ff;
        var patch = apiVersion & 0xfff;
        return string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1302098956), major, minor, patch);
    }

    /// <summary>
    /// Only the first line with the resource prefix is used; its remainder is decoded if numeric
    /// and otherwise returned as is.
    /// </summary>
    private static string? ParseVulkanApiLevelLine(string? rawOutput)
    {
        if (string.IsNullOrWhiteSpace(rawOutput))
        {
            return null;
        }

        var lines = rawOutput.Split([StringDecoder.EC(), StringDecoder.G()], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var line in lines)
        {
            if (line.StartsWith(StringDecoder.EK(), StringComparison.OrdinalIgnoreCase))
            {
                return BuildVulkanApiLevelOutput(line[StringDecoder.EK().Length..].Trim());
            }
        }

        return null;
    }

    /// <summary>
    /// Looks first for a top-level version property and then in each device's properties object,
    /// returning the first match. Malformed JSON is caught and treated like missing data, giving
    /// null.
    /// </summary>
    private static string? ParseGraphicsApiLevel(string? rawVkJsonOutput)
    {
        if (string.IsNullOrWhiteSpace(rawVkJsonOutput))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(rawVkJsonOutput);
            if (TryReadInt32(document.RootElement, ClientInvariantResourceRuntime.Get(1473791457), out var apiVersion))
            {
                return BuildVulkanApiLevelOutput(apiVersion.ToString(CultureInfo.InvariantCulture));
            }

            // Devices are scanned in array order, so with several devices only the first one that
            // carries a readable version counts.
            if (document.RootElement.TryGetProperty(ClientInvariantResourceRuntime.Get(1401257377), out var devices)
                && devices.ValueKind == JsonValueKind.Array)
            {
                foreach (var device in devices.EnumerateArray())
                {
                    if (device.TryGetProperty(ClientInvariantResourceRuntime.Get(1509218253), out var properties)
                        && TryReadInt32(properties, ClientInvariantResourceRuntime.Get(1473791457), out var nestedApiVersion))
                    {
                        return BuildVulkanApiLevelOutput(nestedApiVersion.ToString(CultureInfo.InvariantCulture));
                    }
                }
            }
        }
        catch (JsonException)
        {
        }

        return null;
    }

    /// <summary>
    /// Requires a device array at the root. Each device is checked for a name in its properties
    /// object first, then at a nested path under its extensions; the first device with either wins.
    /// </summary>
    private static string? ParseVkJsonDeviceName(string? rawVkJsonOutput)
    {
        if (string.IsNullOrWhiteSpace(rawVkJsonOutput))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(rawVkJsonOutput);
            if (!document.RootElement.TryGetProperty(ClientInvariantResourceRuntime.Get(1401257377), out var devices)
                || devices.ValueKind != JsonValueKind.Array)
            {
                return null;
            }

            foreach (var device in devices.EnumerateArray())
            {
                if (device.TryGetProperty(ClientInvariantResourceRuntime.Get(1509218253), out var properties)
                    && TryReadString(properties, ClientInvariantResourceRuntime.Get(1484463568), out var deviceName))
                {
                    return deviceName;
                }

                if (device.TryGetProperty(ClientInvariantResourceRuntime.Get(1596100825), out var extensions)
                    && extensions.TryGetProperty(ClientInvariantResourceRuntime.Get(1457040883), out var physicalDeviceProperties)
                    && TryReadString(physicalDeviceProperties, ClientInvariantResourceRuntime.Get(1355860465), out var nestedDeviceName))
                {
                    return nestedDeviceName;
                }
            }
        }
        catch (JsonException)
        {
        }

        return null;
    }

    /// <summary>
    /// Scans lines with the resource prefix, splits the rest on commas, and returns the first
    /// fragment holding a Mali or Adreno marker. A prefixed line without such a fragment does not
    /// stop the scan.
    /// </summary>
    private static string? ParseGlesRenderer(string? rawOutput)
    {
        if (string.IsNullOrWhiteSpace(rawOutput))
        {
            return null;
        }

        var lines = rawOutput.Split([StringDecoder.EC(), StringDecoder.G()], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var line in lines)
        {
            if (line.StartsWith(ClientInvariantResourceRuntime.Get(1533830141), StringComparison.OrdinalIgnoreCase))
            {
                var parts = line[ClientInvariantResourceRuntime.Get(1533830141).Length..]
                    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                foreach (var part in parts)
                {
                    if (part.Contains(ClientInvariantResourceRuntime.Get(1636975629), StringComparison.OrdinalIgnoreCase)
                        || part.Contains(ClientInvariantResourceRuntime.Get(1621017061), StringComparison.OrdinalIgnoreCase))
                    {
                        return part.Trim();
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Succeeds only for a JSON string property that is non-blank after trimming; any other kind,
    /// such as a number, fails with value left empty.
    /// </summary>
    private static bool TryReadString(JsonElement element, string propertyName, out string value)
    {
        value = string.Empty;
        if (!element.TryGetProperty(propertyName, out var property) || property.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        value = property.GetString()?.Trim() ?? string.Empty;
        return !string.IsNullOrWhiteSpace(value);
    }

    /// <summary>
    /// Accepts the version as a JSON number or as numeric text; arrays, objects, booleans and null
    /// fail with value 0.
    /// </summary>
    private static bool TryReadInt32(JsonElement element, string propertyName, out int value)
    {
        value = 0;
        if (!element.TryGetProperty(propertyName, out var property))
        {
            return false;
        }

        switch (property.ValueKind)
        {
            case JsonValueKind.String:
                return TryParseVulkanApiLevelFromNumericValue(property.GetString(), out value);
            case JsonValueKind.Number:
                if (property.TryGetInt32(out value))
                {
                    return true;
                }

                // Non-integer numbers are rounded by Convert.ToInt32, which rounds ties to even,
                // so 4206592.5 becomes 4206592.
                return property.TryGetDouble(out var doubleValue) && TryConvertToInt32(doubleValue, out value);
            default:
                return false;
        }
    }

    /// <summary>
    /// Tries an invariant integer parse first, then a float parse with the same range check and
    /// rounding as JSON numbers, so "4206592.0" is accepted.
    /// </summary>
    private static bool TryParseVulkanApiLevelFromNumericValue(string? rawValue, out int apiVersion)
    {
        if (int.TryParse(rawValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out apiVersion))
        {
            return true;
        }

        if (double.TryParse(rawValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var doubleValue))
        {
            return TryConvertToInt32(doubleValue, out apiVersion);
        }

        apiVersion = 0;
        return false;
    }

    /// <summary>
    /// Values outside the int range are rejected with 0 instead of letting Convert.ToInt32 throw.
    /// </summary>
    private static bool TryConvertToInt32(double value, out int apiVersion)
    {
        if (value < int.MinValue || value > int.MaxValue)
        {
            apiVersion = 0;
            return false;
        }

        apiVersion = Convert.ToInt32(value);
        return true;
    }
}
