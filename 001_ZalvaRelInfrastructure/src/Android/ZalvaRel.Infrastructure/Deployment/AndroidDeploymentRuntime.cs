/*
 * Supplies the constant texts that the agent deployment code builds commands and messages from:
 * adb argument words, string.Format templates for the agent's app_process command lines and device
 * artifact paths, environment variable names, error message templates, and the parts of
 * single-quote shell quoting.
 */
namespace ZalvaRel.Infrastructure.Android.Deployment;

/// <summary>
/// Fixed texts of the agent deployment: device paths, file names, adb words, the agent command templates and messages.
/// </summary>
public static class AndroidDeploymentRuntime
{
    public const string TargetSelectorSelector = "-s";
    public const string PushSubcommand = "push";
    public const string ShellSubcommand = "shell";
    public const string StringLiteralCLI000 = " ";
    public const string StringLiteralCLI001 = " ";
    /// <summary>
    /// Gives fourteen digits with the largest unit first, so stamps made with it sort as text in
    /// time order; HH is the 24-hour clock, which keeps afternoon stamps after morning ones.
    /// </summary>
    public const string InvariantDateTimeFormatCLI000 = "yyyyMMddHHmmss";

    // {0}: environment prefix, {1}: CLASSPATH assignment; {serial} stays for AgentShellCommandBuilder.
    public const string AgentArtifactLayoutCLI000 = "{0}{1} app_process /data/local/tmp com.example.zalvarel.ConsoleMain {{serial}}";
    public const string AgentArtifactLayoutCLI001 = "CLASSPATH";
    public const string AgentArtifactLayoutCLI002 = "{0}{1} app_process /data/local/tmp com.example.zalvarel.PackagePresentationMain {{serial}}";
    public const string AgentArtifactLayoutCLI003 = "CLASSPATH";
    public const string AgentArtifactLayoutCLI004 = "{0}/zalvarel-console-{1}.jar";
    /// <summary>
    /// The file name is joined from AgentArtifactLocatorCLI000 at compile time, so both always
    /// agree; with {0} = "/dir" this gives "/dir/zalvarel-gpu-counters".
    /// </summary>
    public const string AgentArtifactLayoutCLI005 = "{0}/" + AgentArtifactLocatorCLI000;
    public const string AgentArtifactLayoutCLI006 = "{0}/" + AgentArtifactLocatorCLI001;
    public const string AgentArtifactLayoutCLI007 = "console jar";
    public const string AgentArtifactLayoutCLI008 = "stable console jar";
    public const string AgentArtifactLayoutCLI009 = "native GPU counter reader";
    public const string AgentArtifactLayoutCLI010 = "Mali GPU counter reader";
    public const string AgentArtifactLayoutCLI011 = "ZALVAREL_NATIVE_GPU_COUNTER_PATH";
    public const string AgentArtifactLayoutCLI012 = "ZALVAREL_MALI_GPU_COUNTER_PATH";
    public const string AgentArtifactLayoutCLI013 = "ZALVAREL_MALI_GPU_COUNTERS";
    public const string AgentArtifactLayoutCLI014 = "1";
    public const string AgentArtifactLayoutCLI015 = "The {0} needs both a local and a device path.";

    public const string AgentArtifactLocatorCLI000 = "zalvarel-gpu-counters";
    public const string AgentArtifactLocatorCLI001 = "zalvarel-mali-counters";
    public const string AgentArtifactLocatorCLI002 = "artifacts";
    public const string AgentArtifactLocatorCLI003 = "android";

    public const string AgentDeploymentServiceCLI000 = "A device serial is required.";
    public const string AgentDeploymentServiceCLI001 = "mkdir -p {0}";
    public const string AgentDeploymentServiceCLI002 = "Could not create the device directory for the {0} on {1}: {2} {3}";
    public const string AgentDeploymentServiceCLI003 = "Could not push the {0} to {1}: {2} {3}";
    public const string AgentDeploymentServiceCLI004 = "chmod 755 {0}";
    public const string AgentDeploymentServiceCLI005 = "Could not mark the {0} executable on {1}: {2} {3}";
    public const string AgentDeploymentServiceCLI006 = "The device path {0} has no directory.";

    public const string AndroidShellQuoterCLI000 = "{0}={1}";
    public const string AndroidShellQuoterCLI001 = "'{0}'";
    public const string AndroidShellQuoterCLI002 = "'";
    /// <summary>
    /// The C# literal is the four characters '\'', which close the quote, add an escaped quote and
    /// reopen it; replacing each ' in a value with it before wrapping turns it's into 'it'\''s'.
    /// </summary>
    public const string AndroidShellQuoterCLI003 = "'\\''";
}
