using System.Globalization;
using ZalvaRel.Contracts.Resources;

namespace ZalvaRel.Infrastructure.Android.Adb;

/// <summary>
/// Only one transport mode is accepted. Any other value throws instead of falling back to a
/// default.
/// </summary>
public static class AndroidAgentTransportModes
{
    public const string SocketProtobuf = "socket-protobuf";

    /// <summary>
    /// Normalizes a caller-supplied transport mode to its canonical transport string.
    /// </summary>
    /// <param name="mode">Transport mode as supplied by the caller; match is case-insensitive.</param>
    /// <returns>The canonical transport string.</returns>
    /// <exception cref="ArgumentException"><paramref name="mode"/> is an unsupported value.</exception>
    public static string Normalize(string? mode)
    {
        // Blank input selects the canonical mode, so callers may omit the setting. The returned
        // string is always the canonical spelling, never the caller's casing.
        if (string.IsNullOrWhiteSpace(mode) || string.Equals(mode, ClientInvariantResourceRuntime.Get(1531707314), StringComparison.OrdinalIgnoreCase))
        {
            return ClientInvariantResourceRuntime.Get(1531707314);
        }

        throw new ArgumentException(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1378199446), mode), PageText.StringDecoder.Ea());
    }
}
