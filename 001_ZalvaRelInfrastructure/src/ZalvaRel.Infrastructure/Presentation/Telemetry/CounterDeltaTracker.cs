/*
 * Converts cumulative counter readings into per-interval deltas, keeping one previous snapshot
 * under a lock as the baseline. When the raw counters carry the prefix checked by
 * CounterDictionaryFilter.HasCounterPrefix, prefixed counters are compared with the previous
 * snapshot of the same session, other counters are copied unchanged, and effectiveSeconds reports
 * the elapsed time. The first call for a session only stores a baseline and returns an empty
 * dictionary.
 */
using System;
using System.Collections.Generic;

namespace App.Counters
{
    internal sealed class CounterDeltaTracker
    {
        private readonly Func<long> timestampProvider;
        private readonly object syncRoot = new object();
        /// <summary>
        /// Holds the last snapshot from any session. A call from another session replaces it, so
        /// the next call for the first session has no baseline.
        /// </summary>
        private CounterSnapshot? previous;

        public CounterDeltaTracker(Func<long> timestampProvider)
        {
            this.timestampProvider = timestampProvider ?? throw new ArgumentNullException(nameof(timestampProvider));
        }

        public IReadOnlyDictionary<string, double> ComputeCounterDeltas(
            string sessionId,
            IReadOnlyDictionary<string, double> counters,
            IReadOnlyDictionary<string, double> resolvedCounters,
            double safeSeconds,
            long? timestampMs,
            out double effectiveSeconds)
        {
            effectiveSeconds = safeSeconds;

            if (!CounterDictionaryFilter.HasCounterPrefix(counters))
            {
                // Without prefixed counters the resolved values go out untouched, and the interval
                // is a fixed one second.
                effectiveSeconds = 1.0d;
                return resolvedCounters;
            }

            Dictionary<string, double>? intervalCounters = null;
            lock (syncRoot)
            {
                // The caller's timestamp wins, and the provider's value is used when none is
                // given.
                var currentTimestampMs = timestampMs.GetValueOrDefault(timestampProvider());
                var current = new CounterSnapshot(sessionId, resolvedCounters, currentTimestampMs);
                if (previous is { } observation &&
                    string.Equals(observation.SessionId, sessionId, StringComparison.Ordinal))
                {
                    intervalCounters = CreateIntervalCounters(observation.Counters, resolvedCounters);
                    // For example, a previous reading at 10000 ms and a current one at 12500 ms
                    // give 2.5 seconds. A zero or negative gap keeps safeSeconds.
                    var deltaMs = currentTimestampMs - observation.TimestampMs;
                    if (deltaMs > 0)
                    {
                        effectiveSeconds = deltaMs / 1000.0d;
                    }
                }

                // The snapshot is stored even when its deltas were rejected, so the next call
                // measures against this reading.
                previous = current;
            }

            if (intervalCounters is null)
            {
                return new Dictionary<string, double>(StringComparer.Ordinal);
            }

            // Only non-prefixed counters are copied here, so they never overwrite the deltas. This
            // still happens when CreateIntervalCounters returned an empty dictionary.
            foreach (var counter in resolvedCounters)
            {
                if (!counter.Key.StartsWith(
                        ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1344971856),
                        StringComparison.Ordinal))
                {
                    intervalCounters[counter.Key] = counter.Value;
                }
            }

            return intervalCounters;
        }

        /// <summary>
        /// Works all-or-nothing over the prefixed counters. With a previous value of 100 and a
        /// current value of 130, the delta is 30. If any prefixed counter is missing from the
        /// baseline or has dropped, for example from 100 to 90, every delta is discarded.
        /// </summary>
        private static Dictionary<string, double> CreateIntervalCounters(
            IReadOnlyDictionary<string, double> previousCounters,
            IReadOnlyDictionary<string, double> currentCounters)
        {
            var result = new Dictionary<string, double>(StringComparer.Ordinal);
            foreach (var counter in currentCounters)
            {
                if (!counter.Key.StartsWith(
                        ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1344971856),
                        StringComparison.Ordinal))
                {
                    continue;
                }

                if (!previousCounters.TryGetValue(counter.Key, out var previousValue))
                {
                    return new Dictionary<string, double>(StringComparer.Ordinal);
                }

                var delta = counter.Value - previousValue;
                if (delta < 0)
                {
                    return new Dictionary<string, double>(StringComparer.Ordinal);
                }

                result[counter.Key] = delta;
            }

            return result;
        }

        /// <summary>
        /// Stores the resolved dictionary reference as passed, together with its session and
        /// timestamp in milliseconds.
        /// </summary>
        private sealed record CounterSnapshot(
            string SessionId,
            IReadOnlyDictionary<string, double> Counters,
            long TimestampMs);
    }
}
