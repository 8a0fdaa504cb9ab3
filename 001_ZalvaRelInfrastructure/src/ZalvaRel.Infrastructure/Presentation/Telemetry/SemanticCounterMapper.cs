/*
 * Maps each normalized counter to a GpuSemanticCounter, replacing its name with a native name when
 * AdrenoCounterNames has one. It builds a readable display name from underscore-separated parts.
 * The category, unit and source fields come from fixed resource strings, while the value and name
 * come from the counter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZalvaRel.Contracts.Messages;
using ZalvaRel.Contracts.Resources;

namespace App.Counters
{
    internal static class SemanticCounterMapper
    {
        public static IReadOnlyList<GpuSemanticCounter> ToSemanticCounters(IReadOnlyDictionary<string, double>? normalizedCounters)
        {
            // The parameter is nullable, but null is rejected. ToArray runs the lazy iterator
            // once, so the output follows the dictionary's enumeration order.
            ArgumentNullException.ThrowIfNull(normalizedCounters);
            return EnumerateSemanticCounters(normalizedCounters).ToArray();
        }

        private static IEnumerable<GpuSemanticCounter> EnumerateSemanticCounters(IReadOnlyDictionary<string, double> normalizedCounters)
        {
            foreach (var counter in normalizedCounters)
            {
                var rawCounterName = counter.Key;
                // Unmapped names are kept as they are.
                if (AdrenoCounterNames.TryGetMappedName(rawCounterName, out var nativeCounterName))
                {
                    rawCounterName = nativeCounterName;
                }

                // The possibly mapped name feeds the display name, the formatted description and
                // the raw-name field alike.
                yield return new GpuSemanticCounter(
                    ClientTextResourceRuntime.GetSourceText(350684673),
                    HumanizeCounterName(rawCounterName),
                    counter.Value,
                    ClientInvariantResourceRuntime.Get(1682419483),
                    string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1365508875), rawCounterName),
                    rawCounterName,
                    ClientInvariantResourceRuntime.Get(1650219771));
            }
        }

        /// <summary>
        /// Names without the first prefix come back unchanged. Otherwise a second prefix is
        /// stripped if present, and the whole name is used if not.
        /// </summary>
        private static string HumanizeCounterName(string counterName)
        {
            if (!counterName.StartsWith(
                    ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1325598668),
                    StringComparison.Ordinal))
            {
                return counterName;
            }

            var suffix = counterName.StartsWith(
                             ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(674882766),
                             StringComparison.Ordinal)
                ? counterName[ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(674882766).Length..]
                : counterName;

            // The name is split on underscores with empty parts dropped, then each part is
            // capitalized. So "FRAG__ALU_BUSY" becomes "Frag Alu Busy".
            return string.Join(
                " ",
                suffix.Split('_', StringSplitOptions.RemoveEmptyEntries)
                    .Select(part => part.Length == 0
                        ? part
                        : char.ToUpperInvariant(part[0]) + part[1..].ToLowerInvariant()));
        }
    }
}
