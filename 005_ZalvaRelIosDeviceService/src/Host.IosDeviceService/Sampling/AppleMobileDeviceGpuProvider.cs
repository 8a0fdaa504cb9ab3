/*
 * Tracks a state for each named metric field and flattens those states into a numeric counter map.
 * Field names compare ordinally, and a field that was never set reads as Unknown.
 */
using ZalvaRel.IosDeviceService.Commands;

namespace ZalvaRel.IosDeviceService.Sampling;

public sealed class IosSampleAvailability
{
    private readonly Dictionary<string, IosMetricFieldState> _states =
        new(StringComparer.Ordinal);

    public void Set(string fieldName, IosMetricFieldState state)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fieldName);
        _states[fieldName] = state;
    }

    public IosMetricFieldState Get(string fieldName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fieldName);
        return _states.TryGetValue(fieldName, out var state) ? state : IosMetricFieldState.Unknown;
    }

    /// <summary>
    /// Returns the backing dictionary itself, not a copy, so later Set calls show through it.
    /// </summary>
    public IReadOnlyDictionary<string, IosMetricFieldState> AsReadOnlyDictionary()
    {
        return _states;
    }
}

public static class IosSampleAvailabilityCodec
{
    private const string CounterPrefix = "ios.field.";
    private const string CounterSuffix = ".state";

    public static void EncodeInto(IosSampleAvailability availability, IDictionary<string, double> counters)
    {
        ArgumentNullException.ThrowIfNull(availability);
        ArgumentNullException.ThrowIfNull(counters);

        foreach (var state in availability.AsReadOnlyDictionary())
        {
            // The key wraps the field name, so field "cpu" becomes "ios.field.cpu.state". The
            // value is the enum's numeric value, and it overwrites any existing counter with the
            // same key.
            counters[$"{CounterPrefix}{state.Key}{CounterSuffix}"] = (double)state.Value;
        }
    }
}
