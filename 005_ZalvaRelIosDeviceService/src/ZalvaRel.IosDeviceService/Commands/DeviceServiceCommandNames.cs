using System.Globalization;

namespace ZalvaRel.IosDeviceService.Commands;

/// <summary>
/// Maps stable iOS Device Service command names to command kinds.
/// </summary>
public static class DeviceServiceCommandNames
{
    /// <summary>
    /// Keys match case-insensitively, so "listdevices" parses the same as "ListDevices". Keep each
    /// key spelled exactly as ToName returns it, so a name produced by ToName always parses back to
    /// the same kind.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, DeviceServiceCommandKind> Map = new Dictionary<string, DeviceServiceCommandKind>(StringComparer.OrdinalIgnoreCase)
    {
        ["ListDevices"] = DeviceServiceCommandKind.ListDevices,
        ["ReadDevice"] = DeviceServiceCommandKind.ReadDevice,
        ["ListApps"] = DeviceServiceCommandKind.ListApps,
        ["Sample"] = DeviceServiceCommandKind.Sample,
        ["ProbeSampling"] = DeviceServiceCommandKind.ProbeSampling,
        ["ProbeCapabilities"] = DeviceServiceCommandKind.ProbeCapabilities,
        ["ProbeTransport"] = DeviceServiceCommandKind.ProbeTransport,
        ["PrewarmTunnel"] = DeviceServiceCommandKind.PrewarmTunnel
    };

    /// <summary>
    /// Parses a stable command name into a command kind.
    /// </summary>
    /// <param name="name">Command name.</param>
    /// <returns>Command kind.</returns>
    /// <exception cref="InvalidOperationException">The command name is not supported.</exception>
    public static DeviceServiceCommandKind ParseKind(string name)
    {
        if (Map.TryGetValue(name, out var kind))
        {
            return kind;
        }

        // Only names in Map reach this point, and the message echoes the rejected name as given.
        throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, "Unsupported iOS Device Service command '{0}'.", name));
    }

    /// <summary>
    /// Gets the stable command name for a command kind.
    /// </summary>
    /// <param name="kind">Command kind.</param>
    /// <returns>Stable command name.</returns>
    /// <exception cref="ArgumentOutOfRangeException">The command kind is not supported.</exception>
    public static string ToName(DeviceServiceCommandKind kind)
    {
        // Keep this list in step with Map. A kind added to only one of them fails either in
        // parsing or in naming.
        return kind switch
        {
            DeviceServiceCommandKind.ListDevices => "ListDevices",
            DeviceServiceCommandKind.ReadDevice => "ReadDevice",
            DeviceServiceCommandKind.ListApps => "ListApps",
            DeviceServiceCommandKind.Sample => "Sample",
            DeviceServiceCommandKind.ProbeSampling => "ProbeSampling",
            DeviceServiceCommandKind.ProbeCapabilities => "ProbeCapabilities",
            DeviceServiceCommandKind.ProbeTransport => "ProbeTransport",
            DeviceServiceCommandKind.PrewarmTunnel => "PrewarmTunnel",
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null)
        };
    }
}
