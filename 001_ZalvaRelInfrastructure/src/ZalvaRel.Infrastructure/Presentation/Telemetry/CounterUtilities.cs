/*
 * Combines counter dictionaries into one map with ordinal keys, and adds summary entries for a
 * snapshot: counts, readiness and degradation flags.
 */
using System.Collections.Generic;
using ZalvaRel.Contracts.Messages;

namespace App.Counters
{
    internal static class CounterUtilities
    {
        /// <summary>
        /// Copies counters into a new dictionary, treating null as empty, then applies the runtime
        /// values. For {a:1} merged with {a:2, b:3}, the result is {a:2, b:3}.
        /// </summary>
        public static IReadOnlyDictionary<string, double> MergeCounters(
            IReadOnlyDictionary<string, double>? counters,
            IReadOnlyDictionary<string, double> runtimeTelemetry)
        {
            var combined = counters is null
                ? new Dictionary<string, double>(System.StringComparer.Ordinal)
                : new Dictionary<string, double>(counters, System.StringComparer.Ordinal);

            foreach (var item in runtimeTelemetry)
            {
                // The indexer overwrites, so the runtime value wins on any key clash.
                combined[item.Key] = item.Value;
            }

            return combined;
        }

        public static IReadOnlyDictionary<string, double> BuildSummaryCounters(
            IReadOnlyDictionary<string, double>? counters,
            IReadOnlyList<GpuSemanticCounter>? semanticCounters,
            bool isReady,
            bool isDegraded)
        {
            // The four summary entries overwrite any input key of the same name. The flags become
            // 1.0 or 0.0, and a null semantic list counts as 0.
            return MergeCounters(
                counters,
                new Dictionary<string, double>(System.StringComparer.Ordinal)
                {
                    [ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1321397567)] = CountSemanticCounters(counters),
                    [ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1485451717)] = semanticCounters?.Count ?? 0,
                    [ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1645690576)] = isReady ? 1.0 : 0.0,
                    [ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1634590502)] = isDegraded ? 1.0 : 0.0
                });
        }

        /// <summary>
        /// Counts keys beginning with one fixed prefix, using an ordinal comparison. A null
        /// dictionary returns 0.
        /// </summary>
        private static int CountSemanticCounters(IReadOnlyDictionary<string, double>? counters)
        {
            if (counters is null)
            {
                return 0;
            }

            var count = 0;
            foreach (var key in counters.Keys)
            {
                if (key.StartsWith(
                        ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1474565200),
                        System.StringComparison.Ordinal))
                {
                    count++;
                }
            }

            return count;
        }
    }
}
