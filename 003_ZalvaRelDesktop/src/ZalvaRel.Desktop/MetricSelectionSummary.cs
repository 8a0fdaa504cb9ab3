/*
 * Carries minimum, maximum and average values for one series, formats each with the shared suffix
 * through SizeFormatter, and joins them with the resolved series name into one localized line.
 */
using System.Windows.Media;
using JsonContexts;
using ZalvaRel.Contracts.Resources;

namespace ZalvaRel.Desktop;

public sealed record MetricSelectionSummary(
    string SeriesName,
    double Minimum,
    double Maximum,
    double Average,
    Brush? SeriesBrush = null,
    string ValueSuffix = "",
    int? ResourceId = null)
{
    public string MinimumText => SizeFormatter.FormatSize(Minimum, ValueSuffix);

    public string MaximumText => SizeFormatter.FormatSize(Maximum, ValueSuffix);

    public string AverageText => SizeFormatter.FormatSize(Average, ValueSuffix);

    /// <summary>
    /// Arguments are passed in the order name, minimum, maximum, average.
    /// </summary>
    public string DisplayText => Localizer.Service.Format(226738409, new object[] { DisplaySeriesName, MinimumText, MaximumText, AverageText });

    /// <summary>
    /// An explicit ResourceId wins; otherwise an id is looked up from the series name, as in the
    /// hover row.
    /// </summary>
    public string DisplaySeriesName => ResourceResolver.ResolveText(ResourceId ?? ResourceResolver.ResolveResourceId(SeriesName, ClientInvariantResourceRuntime.Get(1682824995)), SeriesName);
}
