using System.Globalization;
using System.Text.Json;
using ZalvaRel.Contracts.Messages;
using ZalvaRel.Contracts.Resources;
using ZalvaRel.Contracts.Sessions;
using ZalvaRel.Application.Sessions;

namespace ZalvaRel.Infrastructure.Android.Adb;

/// <summary>
/// Parses the JSON capability snapshot emitted by the bundled agent handshake.
/// </summary>
public static class CapabilityParser
{
    private const string HelloResponseKind = "HELLO_RSP";

    /// <summary>
    /// Converts raw handshake stdout into a <see cref="SessionStartResult"/>.
    /// </summary>
    /// <param name="stdout">Stdout returned from the agent handshake command.</param>
    /// <returns>
    /// A <see cref="SessionStartResult"/> wrapping the parsed <see cref="CapabilitySnapshot"/> when the hello response
    /// includes one, otherwise the outcome returned by the direct snapshot compatibility parser.
    /// </returns>
    public static SessionStartResult Parse(string stdout)
    {
        // The enveloped hello response is tried first. Invalid JSON, a missing payload and a kind
        // other than the hello response all fall through to the direct snapshot parse.
        try
        {
            var envelope = JsonSerializer.Deserialize<AgentEnvelope<CapabilitySnapshot>>(stdout);
            if (envelope is not null
                && envelope.Payload is not null
                && string.Equals(envelope.Kind, HelloResponseKind, StringComparison.Ordinal))
            {
                return StartResultFromHello(envelope.Payload, stdout);
            }
        }
        catch (JsonException)
        {
            // Compatibility snapshot output is decoded below.
        }

        // The direct form counts only when Status is not blank, so an object that merely
        // deserializes is rejected.
        if (TryParseCompatibilitySnapshot(stdout, out var snapshot))
        {
            return StartResultFromHello(snapshot, stdout);
        }

        // A failed parse still carries the raw stdout.
        return new SessionStartResult(false, null, stdout, ClientTextResourceRuntime.GetSourceText(332067576));
    }

    private static bool TryParseCompatibilitySnapshot(string stdout, out CapabilitySnapshot? snapshot)
    {
        try
        {
            snapshot = JsonSerializer.Deserialize<CapabilitySnapshot>(stdout);
            return snapshot is not null && !string.IsNullOrWhiteSpace(snapshot.Status);
        }
        catch (JsonException)
        {
            snapshot = null;
            return false;
        }
    }

    /// <summary>
    /// Both callers pass a non-null snapshot, which the null-forgiving operator relies on. Status
    /// matching is ordinal and case-sensitive. Two values succeed, one fails with its own message,
    /// and any other value fails with the status in the message. Only successful results carry the
    /// snapshot.
    /// </summary>
    private static SessionStartResult StartResultFromHello(CapabilitySnapshot? hello, string rawStdout)
    {
        return hello!.Status switch
        {
            var status when status == ClientInvariantResourceRuntime.Get(1451515734) => new SessionStartResult(true, hello, rawStdout, null),
            var status when status == ClientInvariantResourceRuntime.Get(1451515776) => new SessionStartResult(true, hello, rawStdout, null),
            var status when status == ClientInvariantResourceRuntime.Get(1363142015) => new SessionStartResult(false, null, rawStdout, ClientTextResourceRuntime.GetSourceText(271814937)),
            _ => new SessionStartResult(false, null, rawStdout, string.Format(CultureInfo.CurrentCulture, ClientTextResourceRuntime.GetSourceText(440716620), hello.Status)),
        };
    }
}
