/*
 * Pass-through enricher exposed as one shared instance. It adds no semantic counters to a
 * capability and returns each sample unchanged, as the same object.
 */
using ZalvaRel.Contracts.Messages;

namespace ZalvaRel.Infrastructure.Android.GpuCounters.PerfSemantic;

public sealed class NoOpGpuSemanticSampleEnricher : IGpuSemanticSampleEnricher
{
    public static readonly NoOpGpuSemanticSampleEnricher Instance = new();

    private NoOpGpuSemanticSampleEnricher()
    {
    }

    public IReadOnlyList<GpuSemanticCounter> PrimeCapability(CapabilitySnapshot capability)
    {
        // A null argument throws ArgumentNullException, both here and in Enrich.
        ArgumentNullException.ThrowIfNull(capability);
        return Array.Empty<GpuSemanticCounter>();
    }

    public SampleNotification Enrich(SampleNotification sample)
    {
        ArgumentNullException.ThrowIfNull(sample);
        return sample;
    }
}
