using System.Globalization;
using ZalvaRel.Contracts.Resources;

namespace ZalvaRel.Infrastructure.Android.Adb;

/// <summary>
/// Builds the shell command used to launch the on-device ZalvaRel agent.
/// </summary>
public sealed class AgentShellCommandBuilder
{
    /// <summary>
    /// Default command template for the released shell-based agent.
    /// The <c>{serial}</c> placeholder is replaced with the selected ADB device serial.
    /// </summary>
    public const string DefaultConsoleCommandTemplate = "CLASSPATH=/data/local/tmp/zalvarel-console.jar app_process /data/local/tmp com.example.zalvarel.ConsoleMain {serial}";

    private readonly string _agentConsoleCommand;
    private readonly string _androidTransport;

    /// <summary>
    /// Initializes a new instance of the <see cref="AgentShellCommandBuilder"/> class.
    /// </summary>
    /// <param name="consoleCommandTemplate">Agent command template containing the <c>{serial}</c> placeholder.</param>
    /// <param name="androidTransport">Transport mode; normalized through <see cref="AndroidAgentTransportModes.Normalize"/>, which accepts null or empty.</param>
    /// <exception cref="ArgumentNullException"><paramref name="consoleCommandTemplate"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException">
    /// <paramref name="androidTransport"/> is an unsupported value.
    /// </exception>
    public AgentShellCommandBuilder(string consoleCommandTemplate, string? androidTransport = null)
    {
        _agentConsoleCommand = consoleCommandTemplate ?? throw new ArgumentNullException(nameof(consoleCommandTemplate));
        _androidTransport = AndroidAgentTransportModes.Normalize(androidTransport);
    }

    /// <summary>
    /// Builds the on-device shell command for one ADB session.
    /// </summary>
    /// <param name="deviceSerial">ADB serial selected for the current device.</param>
    /// <param name="gpuCounterBackend">GPU counter backend label sampled on the host.</param>
    /// <param name="socketName">Optional socket name; appended as a session argument when it is not blank.</param>
    /// <returns>The shell command string.</returns>
    public string Build(string deviceSerial, string gpuCounterBackend, string? socketName = null)
    {
        // Every occurrence of the placeholder is replaced using an ordinal, case-sensitive match.
        // A template without the placeholder passes through unchanged. The substitution happens
        // before the transport and socket arguments are added, so those always follow the template
        // text.
        var command = Command(_agentConsoleCommand.Replace(ClientInvariantResourceRuntime.Get(1381752893), deviceSerial, StringComparison.Ordinal));
        command = AppendSocketName(command, socketName);
        // Only a backend label that differs ordinally from this resource value gets the prefixed
        // assignment. The comparison is case-sensitive, so a label differing only in case is still
        // prefixed.
        if (!string.Equals(gpuCounterBackend, ClientInvariantResourceRuntime.Get(762961827), StringComparison.Ordinal))
        {
            return string.Format(
                CultureInfo.CurrentCulture,
                ClientInvariantResourceRuntime.Get(1610500496),
                Deployment.AndroidShellQuoter.FormatAssignment(ClientInvariantResourceRuntime.Get(1620722434), gpuCounterBackend),
                command);
        }

        return command;
    }

    /// <summary>
    /// Wraps the command with the transport normalized in the constructor. An unsupported mode has
    /// already thrown there, so Build never fails on transport.
    /// </summary>
    private string Command(string command)
    {
        return string.Format(
            CultureInfo.CurrentCulture,
            ClientInvariantResourceRuntime.Get(1443341433),
            command,
            _androidTransport);
    }

    /// <summary>
    /// A null, empty or whitespace socket name leaves the command unchanged. Any other value is
    /// inserted exactly as given, with no trimming.
    /// </summary>
    private static string AppendSocketName(string command, string? socketName)
    {
        if (!string.IsNullOrWhiteSpace(socketName))
        {
            return string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1505747235), command, socketName);
        }

        return command;
    }
}
