using System.Globalization;

namespace ZalvaRel.Infrastructure.Android.Adb;

/// <summary>
/// Forwards a local TCP port to an abstract Unix socket on the device with <c>adb forward</c>.
/// </summary>
public sealed class AdbPortForwarder(IAdbCommandRunner runner) : IAdbPortForwarder
{
    /// <summary>
    /// Builds the abstract socket name the agent of one device listens on.
    /// </summary>
    public static string BuildLocalAbstractSocketName(string deviceSerial)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceSerial);
        return "zalvarel_" + string.Concat(deviceSerial.Select(c => char.IsAsciiLetterOrDigit(c) ? c : '_'));
    }

    public ForwardedPortLease ForwardToLocalAbstract(string deviceSerial, int localPort, string socketName)
    {
        var deviceEndpoint = "localabstract:" + socketName;
        var result = runner.Run("-s", deviceSerial, "forward", "tcp:" + localPort.ToString(CultureInfo.InvariantCulture), deviceEndpoint);
        if (result.ExitCode != 0)
        {
            throw new InvalidOperationException(result.Stderr + result.Stdout);
        }

        return new ForwardedPortLease(runner, deviceSerial, localPort, deviceEndpoint);
    }
}
