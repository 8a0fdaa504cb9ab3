using ZalvaRel.Contracts.Messages;
using ZalvaRel.Contracts.Resources;

namespace ZalvaRel.Infrastructure.Android.GpuCounters.PerfSemantic;

/// <summary>
/// Enriches the android backend sample with runtime diagnostics (log appender status).
/// Kept away from the contracts DTO so the wire schema stays a pure semantic-counter contract.
/// </summary>
public static class RuntimeGpuDiagnosticsEnricher
{
    public static SampleNotification Enrich(SampleNotification sample, bool logAppendSucceeded, bool logAppenderDisabled)
    {
        // The match is ordinal, so any other backend, including a differently cased name, gets the
        // same instance back untouched.
        if (!string.Equals(sample.GpuBackend, ClientInvariantResourceRuntime.Get(1404561211), StringComparison.Ordinal))
        {
            return sample;
        }

        // The copy replaces only GpuCounters; every other field carries over.
        return sample with
        {
            GpuCounters = App.Counters.CounterUtilities.BuildSummaryCounters(
                sample.GpuCounters,
                sample.GpuSemanticCounters,
                logAppendSucceeded,
                logAppenderDisabled)
        };
    }
}
