/*
 * Finds optional GPU counter binaries on the host and returns the first path that exists, or null.
 * An existing override path wins. Otherwise candidates are tried in a fixed order: the bundled
 * artifact root when given, then locations under the repository root. Callers may pass their own
 * existence check in place of File.Exists.
 */
using ZalvaRel.Contracts.Resources;

namespace ZalvaRel.Infrastructure.Android.Deployment;

public static class AgentArtifactLocator
{
    public static string? ResolveOptionalNativeGpuCounterPath(
        string repositoryRoot,
        string? bundledArtifactRoot = null,
        string? overridePath = null,
        Func<string, bool>? fileExists = null)
    {
        return ResolveOptionalArtifactPath(
            repositoryRoot,
            bundledArtifactRoot,
            AndroidDeploymentRuntime.AgentArtifactLocatorCLI000,
            overridePath,
            fileExists);
    }

    public static string? ResolveOptionalMaliGpuCounterPath(
        string repositoryRoot,
        string? bundledArtifactRoot = null,
        string? overridePath = null,
        Func<string, bool>? fileExists = null)
    {
        return ResolveOptionalArtifactPath(
            repositoryRoot,
            bundledArtifactRoot,
            AndroidDeploymentRuntime.AgentArtifactLocatorCLI001,
            overridePath,
            fileExists);
    }

    /// <summary>
    /// repositoryRoot is validated before the override is checked, so a blank root throws even when
    /// the override exists. An override that does not exist is skipped without error, and the
    /// search continues.
    /// </summary>
    private static string? ResolveOptionalArtifactPath(
        string repositoryRoot,
        string? bundledArtifactRoot,
        string fileName,
        string? overridePath,
        Func<string, bool>? fileExists)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(repositoryRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);

        var exists = fileExists ?? File.Exists;
        if (!string.IsNullOrWhiteSpace(overridePath) && exists(overridePath))
        {
            return overridePath;
        }

        // The candidates are produced lazily, so probing stops at the first path that exists.
        foreach (var candidate in EnumerateCandidatePaths(repositoryRoot, bundledArtifactRoot, fileName))
        {
            if (exists(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Yields at most five paths: the bundled root's file when that root is set, then four
    /// locations relative to the repository root. The last two share their first three segments,
    /// and the last one adds one more directory before the file name.
    /// </summary>
    private static IEnumerable<string> EnumerateCandidatePaths(
        string repositoryRoot,
        string? bundledArtifactRoot,
        string fileName)
    {
        if (!string.IsNullOrWhiteSpace(bundledArtifactRoot))
        {
            yield return Path.Combine(bundledArtifactRoot, fileName);
        }

        yield return Path.Combine(repositoryRoot, AndroidDeploymentRuntime.AgentArtifactLocatorCLI002, AndroidDeploymentRuntime.AgentArtifactLocatorCLI003, fileName);
        yield return Path.Combine(
            repositoryRoot,
            ClientInvariantResourceRuntime.Get(1474858508),
            ClientInvariantResourceRuntime.Get(1362852379),
            ClientInvariantResourceRuntime.Get(1433364523),
            fileName);
        yield return Path.Combine(
            repositoryRoot,
            ClientInvariantResourceRuntime.Get(1692359955),
            ClientInvariantResourceRuntime.Get(1584319306),
            ClientInvariantResourceRuntime.Get(1519067203),
            fileName);
        yield return Path.Combine(
            repositoryRoot,
            ClientInvariantResourceRuntime.Get(1692359955),
            ClientInvariantResourceRuntime.Get(1584319306),
            ClientInvariantResourceRuntime.Get(1519067203),
            ClientInvariantResourceRuntime.Get(1433364523),
            fileName);
    }
}
