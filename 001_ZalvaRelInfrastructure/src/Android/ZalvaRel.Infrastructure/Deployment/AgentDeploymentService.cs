/*
 * Pushes the layout's artifacts to an Android device through adb, at most once per device serial
 * while it succeeds. Deploy stores a Lazy per trimmed serial in a concurrent dictionary, so
 * parallel calls for one device share a single run. A failed run drops its entry so the next call
 * retries. DeployCore works through the artifacts in layout order: it creates each distinct device
 * directory once, pushes the file, and marks it executable when flagged. Any nonzero adb exit code
 * throws with the label, serial, stderr and stdout, and the remaining artifacts are not sent.
 */
using System.Collections.Concurrent;
using System.Globalization;
using ZalvaRel.Contracts.Resources;
using ZalvaRel.Infrastructure.Android.Adb;

namespace ZalvaRel.Infrastructure.Android.Deployment;

public sealed class AgentDeploymentService
{
    private readonly IAdbCommandRunner _runner;
    private readonly AgentArtifactLayout _layout;
    /// <summary>
    /// Keyed by trimmed serial, so " abc " and "abc" share one entry. An entry is removed only when
    /// its deployment throws; a successful one stays for the life of the service.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<bool>> _deploymentStates = new(StringComparer.Ordinal);

    public AgentDeploymentService(IAdbCommandRunner runner, AgentArtifactLayout layout)
    {
        _runner = runner;
        _layout = layout;
    }

    public void Deploy(string serial)
    {
        if (string.IsNullOrWhiteSpace(serial))
        {
            throw new ArgumentException(AndroidDeploymentRuntime.AgentDeploymentServiceCLI000, nameof(serial));
        }

        var normalizedSerial = serial.Trim();
        // GetOrAdd may build more than one Lazy under a race, but only one is stored and returned
        // to all callers. Building it runs nothing; reading Value runs DeployCore, and
        // ExecutionAndPublication lets one thread run it while the others wait.
        var deployment = _deploymentStates.GetOrAdd(
            normalizedSerial,
            _ => new Lazy<bool>(() =>
            {
                DeployCore(normalizedSerial);
                return true;
            }, LazyThreadSafetyMode.ExecutionAndPublication));

        try
        {
            _ = deployment.Value;
        }
        catch
        {
            // An ExecutionAndPublication Lazy caches its exception, so without this removal every
            // later call for this serial would rethrow the first failure and never retry.
            _deploymentStates.TryRemove(normalizedSerial, out _);
            throw;
        }
    }

    private void DeployCore(string serial)
    {
        // Tracks directories for one run only. The versioned and stable jars both under
        // /data/local/tmp lead to one directory command, not two.
        var createdDirectories = new HashSet<string>(StringComparer.Ordinal);
        foreach (var artifact in _layout.GetDeployableArtifacts())
        {
            EnsureDeviceDirectory(serial, artifact, createdDirectories);
            PushArtifact(serial, artifact);
            if (artifact.MarkExecutable)
            {
                MarkExecutable(serial, artifact);
            }
        }
    }

    private void EnsureDeviceDirectory(string serial, DeployableArtifact artifact, ISet<string> createdDirectories)
    {
        var directory = GetDirectoryName(artifact.DevicePath);
        // The directory is marked as done before its command runs; if the command fails, the
        // exception ends the run anyway.
        if (!createdDirectories.Add(directory))
        {
            return;
        }

        // The directory is quoted because it becomes part of one shell command string on the
        // device.
        var result = _runner.Run([AndroidDeploymentRuntime.TargetSelectorSelector, serial, AndroidDeploymentRuntime.ShellSubcommand, string.Format(CultureInfo.CurrentCulture, AndroidDeploymentRuntime.AgentDeploymentServiceCLI001, AndroidShellQuoter.QuoteArgument(directory))]);
        if (result.ExitCode != 0)
        {
            throw new InvalidOperationException(
                string.Format(
                    CultureInfo.CurrentCulture,
                    AndroidDeploymentRuntime.AgentDeploymentServiceCLI002,
                    artifact.Label,
                    serial,
                    result.Stderr,
                    result.Stdout));
        }
    }

    private void PushArtifact(string serial, DeployableArtifact artifact)
    {
        // Local and device paths go to push as separate arguments, so they are not shell-quoted
        // here.
        var result = _runner.Run([AndroidDeploymentRuntime.TargetSelectorSelector, serial, AndroidDeploymentRuntime.PushSubcommand, artifact.LocalPath, artifact.DevicePath]);
        if (result.ExitCode != 0)
        {
            throw new InvalidOperationException(
                string.Format(
                    CultureInfo.CurrentCulture,
                    AndroidDeploymentRuntime.AgentDeploymentServiceCLI003,
                    artifact.Label,
                    serial,
                    result.Stderr,
                    result.Stdout));
        }
    }

    private void MarkExecutable(string serial, DeployableArtifact artifact)
    {
        // The device path is quoted because it is embedded in a shell command, like the directory
        // command above.
        var result = _runner.Run([AndroidDeploymentRuntime.TargetSelectorSelector, serial, AndroidDeploymentRuntime.ShellSubcommand, string.Format(CultureInfo.CurrentCulture, AndroidDeploymentRuntime.AgentDeploymentServiceCLI004, AndroidShellQuoter.QuoteArgument(artifact.DevicePath))]);
        if (result.ExitCode != 0)
        {
            throw new InvalidOperationException(
                string.Format(
                    CultureInfo.CurrentCulture,
                    AndroidDeploymentRuntime.AgentDeploymentServiceCLI005,
                    artifact.Label,
                    serial,
                    result.Stderr,
                    result.Stdout));
        }
    }

    /// <summary>
    /// Returns the text before the last '/': "/data/local/tmp/a.jar" gives "/data/local/tmp". A
    /// path with no slash (index -1) or only a leading one like "/a.jar" (index 0) throws.
    /// </summary>
    private static string GetDirectoryName(string path)
    {
        var separatorIndex = path.LastIndexOf('/');
        if (separatorIndex <= 0)
        {
            throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, AndroidDeploymentRuntime.AgentDeploymentServiceCLI006, path));
        }

        return path[..separatorIndex];
    }
}
