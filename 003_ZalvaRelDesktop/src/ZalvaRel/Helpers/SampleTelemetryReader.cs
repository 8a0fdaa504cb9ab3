/*
 * Maps a sample's numeric per-field state counters to CounterState values, using keys built as
 * "ios.field." + name + ".state".
 */
using ZalvaRel.Contracts.Messages;

namespace JsonContexts;

internal static class MetricStateResolver
{
    private const string GpuFieldPrefix = "ios.field.";
    private const string GpuStateSuffix = ".state";

    public static CounterState GetState(
        SampleNotification sample,
        string fieldName)
    {
        ArgumentNullException.ThrowIfNull(sample);
        ArgumentException.ThrowIfNullOrWhiteSpace(fieldName);

        if (sample.GpuCounters is null)
        {
            return CounterState.Idle;
        }

        // Only the exact values 1 to 4 map to named states. A missing key, null counters, 0 or any
        // other value such as 2.5 gives Idle.
        return sample.GpuCounters.TryGetValue(BuildKey(fieldName), out var state)
            ? state switch
            {
                1 => CounterState.Active,
                2 => CounterState.Paused,
                3 => CounterState.Stopped,
                4 => CounterState.Failed,
                _ => CounterState.Idle
            }
            : CounterState.Idle;
    }

    public static string BuildKey(string fieldName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fieldName);
        // For example, "fps" becomes "ios.field.fps.state".
        return GpuFieldPrefix + fieldName + GpuStateSuffix;
    }
}
