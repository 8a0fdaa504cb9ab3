/*
 * Exposes sample metrics through Try-style getters that return the sample's raw property only when
 * that metric's state counter reads Active. Each public getter pairs a resolved field name with
 * the matching property and passes both to one of three typed helpers. Those helpers ask
 * MetricStateResolver for the state, and any state other than Active yields a zero value and
 * false. IsMetricDegraded separates problem states from Idle, which also covers a state that is
 * absent.
 */
using ZalvaRel.Contracts.Messages;
using ZalvaRel.Contracts.Resources;

namespace JsonContexts;

internal static class SampleMetricReader
{
    /// <summary>
    /// When this returns false, fps is 0 whatever the sample's Fps property holds.
    /// </summary>
    public static bool TryGetFps(SampleNotification sample, out double fps)
        => TryGetDouble(
            sample,
            ClientInvariantResourceRuntime.Get(1317578963),
            sample.Fps,
            out fps);

    public static bool TryGetFrameTimeMs(SampleNotification sample, out double frameTimeMs)
        => TryGetDouble(
            sample,
            ClientInvariantResourceRuntime.Get(1380049119),
            sample.FrameTimeMs,
            out frameTimeMs);

    public static bool TryGetCpuTemperature(SampleNotification sample, out double temperatureCelsius)
        => TryGetDouble(
            sample,
            ClientInvariantResourceRuntime.Get(1410023398),
            sample.CpuTemperatureCelsius,
            out temperatureCelsius);

    public static bool TryGetGpuTemperature(SampleNotification sample, out double temperatureCelsius)
        => TryGetDouble(
            sample,
            ClientInvariantResourceRuntime.Get(1334996606),
            sample.GpuTemperatureCelsius,
            out temperatureCelsius);

    public static bool TryGetBatteryTemperature(SampleNotification sample, out double temperatureCelsius)
        => TryGetDouble(
            sample,
            ClientInvariantResourceRuntime.Get(1566906471),
            sample.BatteryTemperatureCelsius,
            out temperatureCelsius);

    /// <summary>
    /// Applies the same rule as the typed helpers, written inline for the int thermal status: any
    /// state other than Active gives 0 and false.
    /// </summary>
    public static bool TryGetThermalStatus(SampleNotification sample, out int thermalStatus)
    {
        if (MetricStateResolver.GetState(
                sample,
                ClientInvariantResourceRuntime.Get(1451300796)) == CounterState.Active)
        {
            thermalStatus = sample.ThermalStatus;
            return true;
        }

        thermalStatus = 0;
        return false;
    }

    /// <summary>
    /// The memory getters return kilobyte values through TryGetInt32. A Paused memory state still
    /// returns false, even if MemoryNativeKb is nonzero.
    /// </summary>
    public static bool TryGetMemoryNativeKb(SampleNotification sample, out int memoryKb)
        => TryGetInt32(
            sample,
            ClientInvariantResourceRuntime.Get(1619968830),
            sample.MemoryNativeKb,
            out memoryKb);

    public static bool TryGetMemoryPssKb(SampleNotification sample, out int memoryKb)
        => TryGetInt32(
            sample,
            ClientInvariantResourceRuntime.Get(1448507555),
            sample.MemoryPssKb,
            out memoryKb);

    public static bool TryGetMemoryRssKb(SampleNotification sample, out int memoryKb)
        => TryGetInt32(
            sample,
            ClientInvariantResourceRuntime.Get(1347367909),
            sample.MemoryRssKb,
            out memoryKb);

    public static bool TryGetMemorySwapKb(SampleNotification sample, out int memoryKb)
        => TryGetInt32(
            sample,
            ClientInvariantResourceRuntime.Get(1589345843),
            sample.MemorySwapKb,
            out memoryKb);

    public static bool TryGetMemoryUssKb(SampleNotification sample, out int memoryKb)
        => TryGetInt32(
            sample,
            ClientInvariantResourceRuntime.Get(1445777957),
            sample.MemoryUssKb,
            out memoryKb);

    public static bool TryGetMemoryVirtualKb(SampleNotification sample, out int memoryKb)
        => TryGetInt32(
            sample,
            ClientInvariantResourceRuntime.Get(1342441348),
            sample.MemoryVirtualKb,
            out memoryKb);

    /// <summary>
    /// TryGetInt64 carries the count as a long.
    /// </summary>
    public static bool TryGetWakeups(SampleNotification sample, out long wakeups)
        => TryGetInt64(
            sample,
            ClientInvariantResourceRuntime.Get(1323672238),
            sample.Wakeups,
            out wakeups);

    public static bool TryGetContextSwitches(SampleNotification sample, out long contextSwitches)
        => TryGetInt64(
            sample,
            ClientInvariantResourceRuntime.Get(1663307312),
            sample.ContextSwitches,
            out contextSwitches);

    /// <summary>
    /// fieldName is the bare field name, since GetState builds the full key. For example, a state
    /// of 4 maps to Failed and returns true, while a missing state maps to Idle and returns false.
    /// </summary>
    public static bool IsMetricDegraded(SampleNotification sample, string fieldName)
    {
        var state = MetricStateResolver.GetState(sample, fieldName);
        return state is CounterState.Paused or
            CounterState.Stopped or
            CounterState.Failed;
    }

    /// <summary>
    /// Shared by the double getters. Only an Active state passes, returning the value unchanged;
    /// Idle, Paused, Stopped and Failed all give 0 and false, so a 0 that comes with a false result
    /// is never a measured zero.
    /// </summary>
    private static bool TryGetDouble(
        SampleNotification sample,
        string fieldName,
        double value,
        out double resolvedValue)
    {
        if (MetricStateResolver.GetState(sample, fieldName) == CounterState.Active)
        {
            resolvedValue = value;
            return true;
        }

        resolvedValue = 0d;
        return false;
    }

    /// <summary>
    /// Applies the same Active-only rule as TryGetDouble, for int values.
    /// </summary>
    private static bool TryGetInt32(
        SampleNotification sample,
        string fieldName,
        int value,
        out int resolvedValue)
    {
        if (MetricStateResolver.GetState(sample, fieldName) == CounterState.Active)
        {
            resolvedValue = value;
            return true;
        }

        resolvedValue = 0;
        return false;
    }

    /// <summary>
    /// Applies the same Active-only rule for long values, returning 0L on any other state.
    /// </summary>
    private static bool TryGetInt64(
        SampleNotification sample,
        string fieldName,
        long value,
        out long resolvedValue)
    {
        if (MetricStateResolver.GetState(sample, fieldName) == CounterState.Active)
        {
            resolvedValue = value;
            return true;
        }

        resolvedValue = 0L;
        return false;
    }
}
