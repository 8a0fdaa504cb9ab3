/*
 * Reduces a counter dictionary to recognized Adreno counters plus two aggregate sums, and checks
 * whether any key carries the cycle-count prefix.
 */
namespace App.Counters;

internal static class CounterDictionaryFilter
{
    public static IReadOnlyDictionary<string, double> FilterCounters(IReadOnlyDictionary<string, double> values)
    {
        var selected = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var pair in values)
        {
            if (AdrenoCounterNames.TryFormatCounterName(pair.Key, out var normalized))
            {
                // If two raw keys format to the same name, the one enumerated later wins.
                selected[normalized] = pair.Value;
            }
            // This check runs independently of the name match, so these sums are kept verbatim.
            if (string.Equals(pair.Key, "timeElapsedSum", StringComparison.Ordinal) ||
                string.Equals(pair.Key, "preemptSum", StringComparison.Ordinal))
            {
                selected[pair.Key] = pair.Value;
            }
        }
        return selected;
    }

    public static bool HasCounterPrefix(IReadOnlyDictionary<string, double> values)
    {
        // This is an ordinal, case-sensitive prefix test, and an empty dictionary returns false.
        return values.Keys.Any(key => key.StartsWith("CP_Cycle_Count", StringComparison.Ordinal));
    }
}
