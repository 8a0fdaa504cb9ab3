/*
 * Primes semantic GPU counters from a capability snapshot, then returns each sample notification
 * enriched.
 */
using ZalvaRel.Contracts.Messages;

namespace ZalvaRel.Infrastructure.Android.GpuCounters.PerfSemantic;

public interface IGpuSemanticSampleEnricher
{
    IReadOnlyList<GpuSemanticCounter> PrimeCapability(CapabilitySnapshot capability);
    SampleNotification Enrich(SampleNotification sample);
}
