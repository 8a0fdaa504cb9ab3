/*
 * Pairs a series name with one value, formatting the value with its suffix through SizeFormatter
 * and resolving a localized series name that falls back to the raw name.
 */
using System.Windows.Media;
using JsonContexts;
using ZalvaRel.Contracts.Resources;

namespace ZalvaRel.Desktop;

public sealed record MetricHoverRow(
    string SeriesName,
    double Value,
    Brush? SeriesBrush = null,
    string ValueSuffix = "",
    int? ResourceId = null)
{
    public string ValueText => SizeFormatter.FormatSize(Value, ValueSuffix);

    /// <summary>
    /// An explicit ResourceId wins; otherwise an id is looked up from the series name.
    /// </summary>
    public string DisplaySeriesName => ResourceResolver.ResolveText(ResourceId ?? ResourceResolver.ResolveResourceId(SeriesName, ClientInvariantResourceRuntime.Get(1682824995)), SeriesName);
}
