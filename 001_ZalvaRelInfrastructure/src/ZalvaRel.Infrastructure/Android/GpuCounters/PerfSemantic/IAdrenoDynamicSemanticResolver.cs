/*
 * Resolves normalized GPU counter values, keyed by name, into semantic metrics for a named GPU.
 * Callers can check enablement and sessions, warm up, and query the supported metrics and counter
 * request specs before resolving each sample with its elapsed seconds.
 */
using ZalvaRel.Contracts.Messages;

namespace ZalvaRel.Infrastructure.Android.GpuCounters.PerfSemantic;

public interface IAdrenoDynamicSemanticResolver
{
    bool IsEnabled { get; }
    bool HasSession(string gpuName);
    void Warmup(string gpuName);
    IReadOnlyList<GpuSemanticCounter> GetSupportedMetrics(string gpuName);
    IReadOnlyList<string> GetRequiredCounterRequestSpecs(string gpuName);
    IReadOnlyDictionary<string, IReadOnlyList<string>> GetMetricRequestSpecs(string gpuName);
    IReadOnlyList<GpuSemanticCounter> Resolve(
        string gpuName,
        IReadOnlyDictionary<string, double> normalizedCounters,
        double elapsedSeconds);
    Action<string>? DiagnosticTrace { get; set; }
}
