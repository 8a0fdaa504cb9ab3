/*
 * Locates the external tools the client launches by probing candidate paths in a fixed priority
 * order. Every resolver except the iOS one first rereads the env config through
 * EnvConfigLoader.Load, then combines its SDK roots with environment variables. File existence
 * checks go through an injectable fileExists delegate, while directory checks and enumeration
 * always use the real file system. Executable names come from the resource catalog and pass
 * through ExecutableName.
 */
using System.Linq;
using ZalvaRel.Contracts.Resources;

namespace ZalvaRel.Infrastructure.Tooling;

public static class ToolPathResolver
{
    public static string ResolveAdbExecutablePath(
        string baseDirectory,
        Func<string, string?>? getEnvironmentVariable = null,
        Func<string, bool>? fileExists = null)
    {
        getEnvironmentVariable ??= System.Environment.GetEnvironmentVariable;
        fileExists ??= File.Exists;
        // The caller's unresolved directory is kept because the bundled fallback below is built
        // from it, not from the runtime directory.
        var requestedBaseDirectory = baseDirectory;
        baseDirectory = ZalvaRel.Contracts.Resources.ClientRuntimeLayout.ResolveRuntimeDirectory(baseDirectory);

        var envConfig = EnvConfigLoader.Load(baseDirectory);
        // The whole array is built before the loop, so the search-path scan runs even when an
        // earlier candidate wins. The order is: configured path, configured SDK root, the SDK
        // roots from two environment variables, the search path, then the bundled copy.
        foreach (var candidate in new[]
        {
            envConfig.AdbPath,
            BuildAndroidSdkExecutablePath(envConfig.AndroidSdkRoot),
            BuildAndroidSdkExecutablePath(
                getEnvironmentVariable(ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1690156664))),
            BuildAndroidSdkExecutablePath(
                getEnvironmentVariable(ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1379055557))),
            FindAdbOnPath(
                getEnvironmentVariable(ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1357692425)),
                fileExists),
            BuildBundledExecutablePath(requestedBaseDirectory)
        })
        {
            // A candidate counts only if it is non-blank and reported as existing; a configured
            // path to a missing file is skipped silently.
            if (string.IsNullOrWhiteSpace(candidate) || !fileExists(candidate))
            {
                continue;
            }

            return candidate;
        }

        // Falls back to a fixed catalog string rather than null, so callers always receive a value
        // even when nothing was found.
        return ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1356793066);
    }

    public static string? ResolveAaptExecutablePath(
        string baseDirectory,
        Func<string, string?>? getEnvironmentVariable = null,
        Func<string, bool>? fileExists = null)
    {
        // Unlike adb, the build tools resolve to null when no SDK root holds them.
        return ResolveBuildToolExecutablePath(
            baseDirectory,
            ExecutableName(1435193573),
            getEnvironmentVariable,
            fileExists);
    }

    public static string? ResolveAapt2ExecutablePath(
        string baseDirectory,
        Func<string, string?>? getEnvironmentVariable = null,
        Func<string, bool>? fileExists = null)
    {
        return ResolveBuildToolExecutablePath(
            baseDirectory,
            ExecutableName(1374809428),
            getEnvironmentVariable,
            fileExists);
    }

    public static string ResolveIosDeviceServiceExecutablePath(
        string baseDirectory,
        Func<string, bool>? fileExists = null)
    {
        fileExists ??= File.Exists;
        baseDirectory = ZalvaRel.Contracts.Resources.ClientRuntimeLayout.ResolveRuntimeDirectory(baseDirectory);
        var bundledPath = Path.Combine(
            baseDirectory,
            ExecutableName(1347184927));
        // Prefers a copy in the runtime directory; otherwise the bare executable name is returned
        // without any check.
        return fileExists(bundledPath)
            ? bundledPath
            : ExecutableName(1347184927);
    }

    // The catalog names the Windows executables; where the OS has no ".exe" the same file has none.
    private static string ExecutableName(int resourceId)
    {
        var name = ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(resourceId);
        // For example, a catalog name x.exe stays x.exe on Windows and becomes x elsewhere.
        return OperatingSystem.IsWindows() ? name : Path.ChangeExtension(name, null);
    }

    private static string? ResolveBuildToolExecutablePath(
        string baseDirectory,
        string executableName,
        Func<string, string?>? getEnvironmentVariable,
        Func<string, bool>? fileExists)
    {
        getEnvironmentVariable ??= System.Environment.GetEnvironmentVariable;
        fileExists ??= File.Exists;
        baseDirectory = ZalvaRel.Contracts.Resources.ClientRuntimeLayout.ResolveRuntimeDirectory(baseDirectory);
        var envConfig = EnvConfigLoader.Load(baseDirectory);
        var sdkRoots = new[]
        {
            envConfig.AndroidSdkRoot,
            getEnvironmentVariable(ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1690156664)),
            getEnvironmentVariable(ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1379055557))
        };
        // SDK roots are tried in order, configured root first, and blank ones are skipped. The
        // first root with a match decides the result.
        foreach (var sdkRoot in sdkRoots.Where(path => !string.IsNullOrWhiteSpace(path)))
        {
            var resolved = ResolveBuildToolsExecutable(sdkRoot!, executableName, fileExists);
            if (!string.IsNullOrWhiteSpace(resolved))
            {
                return resolved;
            }
        }

        return null;
    }

    private static string? BuildAndroidSdkExecutablePath(string? sdkRoot)
    {
        if (string.IsNullOrWhiteSpace(sdkRoot))
        {
            return null;
        }

        return Path.Combine(
            sdkRoot,
            ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1327609651),
            ExecutableName(1478877402));
    }

    private static string BuildBundledExecutablePath(string baseDirectory)
    {
        return Path.Combine(
            baseDirectory,
            ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1356793066),
            ExecutableName(1478877402));
    }

    private static string? FindAdbOnPath(string? pathValue, Func<string, bool>? fileExists)
    {
        if (string.IsNullOrWhiteSpace(pathValue))
        {
            return null;
        }

        // Entries are split on the platform separator and stripped of spaces and quotes, so a
        // quoted entry such as "tools dir" still works. The first directory containing the file
        // wins.
        foreach (var directory in pathValue.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = Path.Combine(
                directory.Trim().Trim('"'),
                ExecutableName(1478877402));
            // fileExists is non-null here because ResolveAdbExecutablePath substitutes File.Exists
            // before calling.
            if (fileExists!(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    private static string? ResolveBuildToolsExecutable(string sdkRoot, string executableName, Func<string, bool> fileExists)
    {
        var buildToolsRoot = Path.Combine(
            sdkRoot,
            ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1501141902));
        // An SDK root without the catalog subdirectory contributes nothing.
        if (!Directory.Exists(buildToolsRoot))
        {
            return null;
        }

        return Directory
            .EnumerateDirectories(buildToolsRoot)
            .Select(directory => Path.Combine(directory, executableName))
            .Where(fileExists)
            .OrderByDescending(path => path, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();
    }
}
