namespace JsonContexts;

/// <summary>
/// One summary figure of a session: its key, display name, unit and value (null when the session has none).
/// </summary>
internal sealed record Metric(string Key, string DisplayName, string Unit, double? Value);

/// <summary>
/// The summary figures of a session, in display order.
/// </summary>
internal sealed record MetricSet(IReadOnlyList<Metric> Metrics)
{
    public double? GetValue(string key) => Metrics.FirstOrDefault(metric => metric.Key == key)?.Value;
}
