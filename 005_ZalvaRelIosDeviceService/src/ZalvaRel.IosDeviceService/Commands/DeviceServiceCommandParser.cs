/*
 * Turns a CLI argument array into one command record. The first argument names the command kind
 * and is resolved through DeviceServiceCommandNames. Every later argument is read as an option
 * name followed by its value, and each value goes into a local variable. A switch on the kind then
 * builds the matching record, and the Required helper rejects any missing or blank mandatory
 * option. Any failure throws InvalidOperationException.
 */
using System.Globalization;

namespace ZalvaRel.IosDeviceService.Commands;

/// <summary>
/// Parses CLI arguments into iOS Device Service commands.
/// </summary>
public static class DeviceServiceCommandParser
{
    /// <summary>
    /// Parses CLI arguments into a command.
    /// </summary>
    /// <param name="args">Command arguments.</param>
    /// <returns>Parsed command.</returns>
    /// <exception cref="InvalidOperationException">The command arguments are invalid.</exception>
    public static DeviceServiceCommand Parse(string[] args)
    {
        // An empty array would make args[0] below go out of range, so this check throws a clearer
        // error first.
        if (args.Length == 0)
        {
            throw new InvalidOperationException("Expected an iOS Device Service command.");
        }

        // The lookup ignores case, so "readdevice" resolves to ReadDevice. An unknown name throws
        // here, before any option is looked at.
        var kind = DeviceServiceCommandNames.ParseKind(args[0]);
        string? udid = null;
        string? bundleId = null;
        string? sessionId = null;
        var sampleCount = 0;
        string? processesJson = null;
        string? bundleIdsJson = null;
        int? intervalMs = null;
        // If the option is absent, the sampling flags stay 0, and 0 is what reaches SampleCommand.
        var samplingFlags = 0;

        // The loop starts at 1 to skip the command name. Each matched option advances i again with
        // ++i, so every pass consumes a name and its value.
        for (var i = 1; i < args.Length; i++)
        {
            var name = args[i];
            // This check runs before the name is matched, so a dangling last token fails as a
            // missing value even when it is not a known option. For example,
            // ["ReadDevice","--udid"] gives i=1, and 1+1 >= 2 throws.
            if (i + 1 >= args.Length)
            {
                throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, "Expected a value for '{0}'.", name));
            }

            // Option names are compared ordinally, so they are case-sensitive, while command names
            // are not. If an option repeats, its last value wins.
            if (string.Equals(name, "--udid", StringComparison.Ordinal))
            {
                udid = args[++i];
            }
            else if (string.Equals(name, "--bundle-id", StringComparison.Ordinal))
            {
                bundleId = args[++i];
            }
            else if (string.Equals(name, "--session", StringComparison.Ordinal))
            {
                sessionId = args[++i];
            }
            else if (string.Equals(name, "--count", StringComparison.Ordinal))
            {
                if (!int.TryParse(args[++i], NumberStyles.Integer, CultureInfo.InvariantCulture, out sampleCount))
                {
                    throw new InvalidOperationException("'--count' must be an integer.");
                }
            }
            else if (string.Equals(name, "--sampling-flags", StringComparison.Ordinal))
            {
                // Parsing uses the invariant culture with NumberStyles.Integer. This accepts a
                // leading sign and surrounding whitespace but not hex, so "0x4" throws.
                if (!int.TryParse(args[++i], NumberStyles.Integer, CultureInfo.InvariantCulture, out samplingFlags))
                {
                    throw new InvalidOperationException("'--sampling-flags' must be an integer.");
                }
            }
            else if (string.Equals(name, "--processes", StringComparison.Ordinal))
            {
                processesJson = args[++i];
            }
            else if (string.Equals(name, "--bundle-ids", StringComparison.Ordinal))
            {
                bundleIdsJson = args[++i];
            }
            else if (string.Equals(name, "--interval-ms", StringComparison.Ordinal))
            {
                if (!int.TryParse(args[++i], NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedInterval))
                {
                    throw new InvalidOperationException("'--interval-ms' must be an integer.");
                }

                intervalMs = parsedInterval;
            }
            else
            {
                // Any token in a name position that is not listed above is rejected.
                throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, "Unknown iOS Device Service option '{0}'.", name));
            }
        }

        // Each kind reads only the options it needs, and any others that were supplied are
        // ignored. ProbeSampling passes sessionId and ProbeCapabilities passes bundleId without
        // Required, so they may be null. Sample requires all three identifiers. The discard arm
        // fires only for a kind that ParseKind returns but this switch does not list.
        return kind switch
        {
            DeviceServiceCommandKind.ListDevices => new ListDevicesCommand(),
            DeviceServiceCommandKind.ReadDevice => new ReadDeviceCommand(Required(udid, "--udid")),
            DeviceServiceCommandKind.ListApps => new ListAppsCommand(Required(udid, "--udid")),
            DeviceServiceCommandKind.Sample => new SampleCommand(
                Required(udid, "--udid"),
                Required(bundleId, "--bundle-id"),
                Required(sessionId, "--session"),
                RequestedSamplingFlags: samplingFlags),
            DeviceServiceCommandKind.ProbeSampling => new ProbeSamplingCommand(
                Required(udid, "--udid"),
                Required(bundleId, "--bundle-id"),
                sessionId),
            DeviceServiceCommandKind.ProbeCapabilities => new ProbeCapabilitiesCommand(
                Required(udid, "--udid"),
                bundleId),
            DeviceServiceCommandKind.ProbeTransport => new ProbeTransportCommand(Required(udid, "--udid")),
            DeviceServiceCommandKind.PrewarmTunnel => new PrewarmTunnelCommand(Required(udid, "--udid")),
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null)
        };
    }

    /// <summary>
    /// The value counts as present only if it is non-null and not whitespace. The returned string
    /// is therefore never null, which the non-nullable record parameters rely on.
    /// </summary>
    private static string Required(string? value, string name)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        // The message names the CLI option, such as "--udid", so the caller knows which flag to
        // add.
        throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, "Missing required option '{0}'.", name));
    }
}
