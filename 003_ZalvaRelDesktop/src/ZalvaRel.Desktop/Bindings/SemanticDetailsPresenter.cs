/*
 * Implements ISemanticDetailsFormatter mostly by handing counter lines, value descriptions and key
 * checks to SampleReportFormatter. FormatSampleDetails returns no lines, and a counter's
 * description is its display name.
 */
using ZalvaRel.Contracts.Resources;

using ZalvaRel.Contracts.Messages;
using ZalvaRel.Contracts.Resources;
using JsonContexts;

namespace SessionExport;

internal sealed class SemanticDetailsPresenter : ISemanticDetailsFormatter
{
    public string SemanticDetailsTitle => Localizer.Service.Get(232798218);

    /// <summary>
    /// Ordinal match against a single fixed category ID.
    /// </summary>
    public bool IsSemanticName(string categoryId) =>
        string.Equals(categoryId, ClientInvariantResourceRuntime.Get(1404561211), StringComparison.Ordinal);

    public IEnumerable<string> FormatSampleDetails(SampleNotification sample) => [];

    public IEnumerable<string> GetSampleDetailLines(SampleNotification sample) =>
        SampleReportFormatter.EnumerateCounterLines(sample);

    public string FormatCounterName(GpuSemanticCounter counter) =>
        SampleReportFormatter.DescribeValue(counter);

    public string GetCounterDescription(GpuSemanticCounter counter) =>
        counter.DisplayName;

    /// <summary>
    /// A key counts as known only when TryParseRatio accepts it; its parsed parts are discarded.
    /// </summary>
    public bool IsKnownSemanticName(string metricKey) =>
        SampleReportFormatter.TryParseRatio(metricKey, out _, out _);
}
