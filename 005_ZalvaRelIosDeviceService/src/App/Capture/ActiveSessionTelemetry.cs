/*
 * Keeps one latest-phase entry per session id in a process-wide concurrent map and turns it into a
 * flat dictionary of telemetry counters. Record replaces a session's entry on each call and
 * carries its update count forward. Remove drops the entry, and GetCounters reads it. Entries stay
 * in the map until Remove is called for that session.
 */
using System.Collections.Concurrent;
using System.Globalization;
using ZalvaRel.Contracts.Resources;

namespace App.Capture;

internal static class PhaseTracker
{
    /// <summary>
    /// The map is static, so every caller in the process shares the same entries, and session ids
    /// are matched case-sensitively.
    /// </summary>
    private static readonly ConcurrentDictionary<string, PhaseEntry> Observations = new(StringComparer.Ordinal);

    public static void Record(
        string sessionId,
        string phase,
        double phaseCode,
        IReadOnlyDictionary<string, double>? counters = null)
    {
        // Blank session ids are ignored without error, here and in Remove.
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            return;
        }

        var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Under contention AddOrUpdate may run the update delegate more than once. The count is
        // always derived from the entry being replaced, so a new session stores 1, the next call
        // stores 2, and so on. Counters are cloned so that later changes by the caller do not show
        // up in the stored entry.
        Observations.AddOrUpdate(
            sessionId,
            _ => new PhaseEntry(phase, phaseCode, nowMs, 1, Clone(counters)),
            (_, current) => new PhaseEntry(phase, phaseCode, nowMs, current.UpdateCount + 1, Clone(counters)));
    }

    public static void Remove(string sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            return;
        }

        Observations.TryRemove(sessionId, out _);
    }

    public static IReadOnlyDictionary<string, double> GetCounters(string? sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId) ||
            !Observations.TryGetValue(sessionId, out var observation))
        {
            // An unknown or blank session yields only the presence counter, set to 0.
            return new Dictionary<string, double>(StringComparer.Ordinal)
            {
                [ClientInvariantResourceRuntime.Get(1478854565)] = 0,
            };
        }

        var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The stored counters are copied first, and the fixed keys below overwrite any stored
        // counter with the same name. The age is clamped at zero in case the clock steps
        // backwards. For example, an entry updated at 1000 ms that is read at 1250 ms reports an
        // age of 250.
        return new Dictionary<string, double>(observation.Counters, StringComparer.Ordinal)
        {
            [ClientInvariantResourceRuntime.Get(1478854565)] = 1,
            [ClientInvariantResourceRuntime.Get(1590664640)] = observation.PhaseCode,
            [ClientInvariantResourceRuntime.Get(1309293609)] = observation.UpdatedUnixMs,
            [ClientInvariantResourceRuntime.Get(1617694436)] = Math.Max(0, nowMs - observation.UpdatedUnixMs),
            [ClientInvariantResourceRuntime.Get(1461045638)] = observation.UpdateCount,
            [string.Format(
                CultureInfo.CurrentCulture,
                ClientInvariantResourceRuntime.Get(1592751394),
                StableCounterSlug(observation.Phase))] = 1,
        };
    }

    private static Dictionary<string, double> Clone(IReadOnlyDictionary<string, double>? counters)
    {
        return counters == null
            ? new Dictionary<string, double>(StringComparer.Ordinal)
            : new Dictionary<string, double>(counters, StringComparer.Ordinal);
    }

    /// <summary>
    /// Every character that is not a letter or digit becomes '_', and underscores are trimmed only
    /// at the ends. For example, "Tunnel Open!" becomes "tunnel_open_" and then "tunnel_open".
    /// </summary>
    private static string StableCounterSlug(string value)
    {
        return new string(value.Select(character => char.IsLetterOrDigit(character) ? char.ToLowerInvariant(character) : '_').ToArray()).Trim('_');
    }

    private sealed record PhaseEntry(
        string Phase,
        double PhaseCode,
        long UpdatedUnixMs,
        long UpdateCount,
        IReadOnlyDictionary<string, double> Counters);
}
