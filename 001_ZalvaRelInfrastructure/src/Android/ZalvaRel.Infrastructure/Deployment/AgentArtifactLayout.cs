/*
 * Describes where the agent's files live on the host and on the device, and builds the shell
 * command that starts the console jar there. CreateVersioned puts every device path under one
 * directory and versions the jar name with a token or the local jar's UTC last-write time.
 * GetDeployableArtifacts turns the layout into the ordered list of pushes, adding a second jar
 * copy at a fixed path when the versioned path differs. Both command templates start with
 * environment assignments for whichever GPU counter device paths are set. The native and Mali
 * counters are optional, but each local path must come with its device path.
 */
using System.Globalization;
using ZalvaRel.Contracts.Resources;

namespace ZalvaRel.Infrastructure.Android.Deployment;

public sealed record AgentArtifactLayout(
    string LocalConsoleJarPath,
    string DeviceConsoleJarPath,
    string? LocalNativeGpuCounterPath = null,
    string? DeviceNativeGpuCounterPath = null,
    string? LocalMaliGpuCounterPath = null,
    string? DeviceMaliGpuCounterPath = null)
{
    /// <summary>
    /// Fixed device location for the console jar; a second copy goes here unless the device jar
    /// path already equals it.
    /// </summary>
    private const string StableConsoleJarPath = "/data/local/tmp/zalvarel-console.jar";

    /// <summary>
    /// Recomputed on each read: the resource template gets the telemetry prefix (empty when no
    /// counter paths are set) and an assignment holding the device jar path, quoted only if needed.
    /// </summary>
    public string ConsoleCommandTemplate =>
        string.Format(CultureInfo.CurrentCulture, AndroidDeploymentRuntime.AgentArtifactLayoutCLI000, BuildTelemetryEnvironmentPrefix(), AndroidShellQuoter.FormatAssignment(AndroidDeploymentRuntime.AgentArtifactLayoutCLI001, DeviceConsoleJarPath));

    /// <summary>
    /// Built the same way as ConsoleCommandTemplate, but with its own resource template and
    /// assignment name.
    /// </summary>
    public string PackagePresentationCommandTemplate =>
        string.Format(CultureInfo.CurrentCulture, AndroidDeploymentRuntime.AgentArtifactLayoutCLI002, BuildTelemetryEnvironmentPrefix(), AndroidShellQuoter.FormatAssignment(AndroidDeploymentRuntime.AgentArtifactLayoutCLI003, DeviceConsoleJarPath));

    /// <summary>
    /// Trailing slashes are trimmed from deviceDirectory, so "/data/local/tmp/" and
    /// "/data/local/tmp" give the same paths. Only the jar name carries the version, so the counter
    /// device paths stay the same between builds.
    /// </summary>
    public static AgentArtifactLayout CreateVersioned(
        string localConsoleJarPath,
        string? localNativeGpuCounterPath = null,
        string? localMaliGpuCounterPath = null,
        string deviceDirectory = "/data/local/tmp",
        string? versionToken = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(localConsoleJarPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceDirectory);

        var normalizedDirectory = deviceDirectory.TrimEnd('/');
        // With no token, the version comes from the local jar's last write time, so a rebuilt jar
        // gets a new device file name.
        var version = string.IsNullOrWhiteSpace(versionToken)
            ? File.GetLastWriteTimeUtc(localConsoleJarPath).ToString(AndroidDeploymentRuntime.InvariantDateTimeFormatCLI000)
            : versionToken;

        // A blank local counter path sets both its local and device path to null, so
        // AddOptionalArtifact later skips that counter instead of throwing.
        return new AgentArtifactLayout(
            LocalConsoleJarPath: localConsoleJarPath,
            DeviceConsoleJarPath: string.Format(CultureInfo.CurrentCulture, AndroidDeploymentRuntime.AgentArtifactLayoutCLI004, normalizedDirectory, version),
            LocalNativeGpuCounterPath: string.IsNullOrWhiteSpace(localNativeGpuCounterPath) ? null : localNativeGpuCounterPath,
            DeviceNativeGpuCounterPath: string.IsNullOrWhiteSpace(localNativeGpuCounterPath) ? null : string.Format(CultureInfo.CurrentCulture, AndroidDeploymentRuntime.AgentArtifactLayoutCLI005, normalizedDirectory),
            LocalMaliGpuCounterPath: string.IsNullOrWhiteSpace(localMaliGpuCounterPath) ? null : localMaliGpuCounterPath,
            DeviceMaliGpuCounterPath: string.IsNullOrWhiteSpace(localMaliGpuCounterPath) ? null : string.Format(CultureInfo.CurrentCulture, AndroidDeploymentRuntime.AgentArtifactLayoutCLI006, normalizedDirectory));
    }

    /// <summary>
    /// Order is the versioned jar, the stable jar copy when needed, then native and Mali counters;
    /// the deployment service pushes them in this order.
    /// </summary>
    public IReadOnlyList<DeployableArtifact> GetDeployableArtifacts()
    {
        var artifacts = new List<DeployableArtifact>
        {
            new(LocalConsoleJarPath, DeviceConsoleJarPath, AndroidDeploymentRuntime.AgentArtifactLayoutCLI007)
        };

        // Ordinal match: a layout whose device jar path is already the stable path yields one jar
        // entry instead of two.
        if (!string.Equals(DeviceConsoleJarPath, StableConsoleJarPath, StringComparison.Ordinal))
        {
            artifacts.Add(new DeployableArtifact(LocalConsoleJarPath, StableConsoleJarPath, AndroidDeploymentRuntime.AgentArtifactLayoutCLI008));
        }

        // Throws if only one path of a counter pair is set, e.g. a layout built directly with a
        // local native path but no device path.
        AddOptionalArtifact(artifacts, LocalNativeGpuCounterPath, DeviceNativeGpuCounterPath, AndroidDeploymentRuntime.AgentArtifactLayoutCLI009);
        AddOptionalArtifact(artifacts, LocalMaliGpuCounterPath, DeviceMaliGpuCounterPath, AndroidDeploymentRuntime.AgentArtifactLayoutCLI010);

        return artifacts;
    }

    /// <summary>
    /// The native counter adds one assignment, and the Mali counter adds two: its path and a fixed
    /// value from the resources. The assignments are joined with a separator and a trailing literal
    /// is appended, so the result can sit right before the command. With neither counter the result
    /// is empty.
    /// </summary>
    private string BuildTelemetryEnvironmentPrefix()
    {
        var assignments = new List<string>();
        if (!string.IsNullOrWhiteSpace(DeviceNativeGpuCounterPath))
        {
            assignments.Add(AndroidShellQuoter.FormatAssignment(AndroidDeploymentRuntime.AgentArtifactLayoutCLI011, DeviceNativeGpuCounterPath));
        }

        if (!string.IsNullOrWhiteSpace(DeviceMaliGpuCounterPath))
        {
            assignments.Add(AndroidShellQuoter.FormatAssignment(AndroidDeploymentRuntime.AgentArtifactLayoutCLI012, DeviceMaliGpuCounterPath));
            assignments.Add(AndroidShellQuoter.FormatAssignment(AndroidDeploymentRuntime.AgentArtifactLayoutCLI013, AndroidDeploymentRuntime.AgentArtifactLayoutCLI014));
        }

        return assignments.Count == 0
            ? string.Empty
            : string.Join(AndroidDeploymentRuntime.StringLiteralCLI000, assignments) + AndroidDeploymentRuntime.StringLiteralCLI001;
    }

    /// <summary>
    /// A pair that is all blank adds nothing, a pair with one side blank throws with the label, and
    /// a full pair is added and marked executable.
    /// </summary>
    private static void AddOptionalArtifact(
        ICollection<DeployableArtifact> artifacts,
        string? localPath,
        string? devicePath,
        string label)
    {
        var hasLocalPath = !string.IsNullOrWhiteSpace(localPath);
        var hasDevicePath = !string.IsNullOrWhiteSpace(devicePath);
        if (hasLocalPath != hasDevicePath)
        {
            throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, AndroidDeploymentRuntime.AgentArtifactLayoutCLI015, label));
        }

        if (hasLocalPath)
        {
            artifacts.Add(new DeployableArtifact(localPath!, devicePath!, label, MarkExecutable: true));
        }
    }
}
