/*
 * Immutable snapshot of an export phase with its pending and skipped sample sources.
 */
using System.Collections.Generic;

namespace JsonContexts;

internal sealed record PhaseSnapshot(
    GpuMetricKind Phase,
    IReadOnlyList<SampleSource> PendingMetrics,
    IReadOnlyList<SampleSource> SkippedMetrics);
