using System.Globalization;

namespace ZalvaRel.Infrastructure.Android.Adb;

/// <summary>
/// Represents a forwarded TCP port that should be removed as soon as the session ends.
/// </summary>
public sealed class ForwardedPortLease : IDisposable
{
    private readonly IAdbCommandRunner _runner;
    private bool _isDisposed;

    /// <summary>
    /// Internal, so leases can only be created within this assembly.
    /// </summary>
    internal ForwardedPortLease(IAdbCommandRunner runner, string deviceSerial, int localPort, string deviceEndpoint)
    {
        _runner = runner;
        DeviceSerial = deviceSerial;
        LocalPort = localPort;
        DeviceEndpoint = deviceEndpoint;
    }

    /// <summary>
    /// Gets the Android device serial used to establish the forward.
    /// </summary>
    public string DeviceSerial { get; }

    /// <summary>
    /// Gets the local loopback port exposed to the desktop host.
    /// </summary>
    public int LocalPort { get; }

    /// <summary>
    /// Gets the device-side socket targeted by the forward.
    /// </summary>
    public string DeviceEndpoint { get; }

    /// <summary>
    /// Gets the loopback URI exposed to the desktop host.
    /// </summary>
    public Uri LocalUri => new(
        string.Format(System.Globalization.CultureInfo.CurrentCulture, global::ZalvaRel.Contracts.Resources.Strings.common_localhost_tcp_port, LocalPort));

    /// <summary>
    /// Removes the forwarded port if it has not already been removed.
    /// </summary>
    public void Dispose()
    {
        if (_isDisposed) {
            return;
        }

        // The flag is set before adb runs, so if the removal throws, a later Dispose does not try
        // again.
        _isDisposed = true;
        // Removes only the forward for this local port on this serial; other forwards on the
        // device stay in place.
        _runner.Run("-s", DeviceSerial, "forward", "--remove", $"tcp:{LocalPort}");
    }
}
