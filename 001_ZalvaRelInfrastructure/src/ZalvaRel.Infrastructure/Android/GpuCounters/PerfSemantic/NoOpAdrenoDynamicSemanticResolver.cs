/*
 * Resolver that does nothing, exposed as one shared instance. It reports itself disabled and has
 * no session for any GPU. Every query returns an empty list or map, so callers can use it wherever
 * dynamic resolution is switched off.
 */
using ZalvaRel.Contracts.Messages;

namespace ZalvaRel.Infrastructure.Android.GpuCounters.PerfSemantic;

public sealed class NoOpAdrenoDynamicSemanticResolver : IAdrenoDynamicSemanticResolver
{
    public static readonly NoOpAdrenoDynamicSemanticResolver Instance = new();

    private NoOpAdrenoDynamicSemanticResolver()
    {
    }

    /// <summary>
    /// Callers can store a trace here, but this class never invokes it.
    /// </summary>
    public Action<string>? DiagnosticTrace { get; set; }

    public bool IsEnabled => false;

    public bool HasSession(string gpuName) => false;

    public void Warmup(string gpuName)
    {
    }

    public IReadOnlyList<GpuSemanticCounter> GetSupportedMetrics(string gpuName) => [];

    public IReadOnlyList<string> GetRequiredCounterRequestSpecs(string gpuName) => [];

    /// <summary>
    /// Returns a new, empty, ordinal-keyed dictionary on each call.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyList<string>> GetMetricRequestSpecs(string gpuName) => new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);

    public IReadOnlyList<GpuSemanticCounter> Resolve(string gpuName, IReadOnlyDictionary<string, double> normalizedCounters, double elapsedSeconds)
    {
        // Still rejects a null counters map with ArgumentNullException before returning nothing.
        ArgumentNullException.ThrowIfNull(normalizedCounters);
        return [];
    }
}
