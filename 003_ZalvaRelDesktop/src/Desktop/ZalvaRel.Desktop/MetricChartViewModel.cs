/*
 * Builds and drives a time-series chart view model. Static builders group raw samples into colored
 * series averaged per second, and they pick a shared unit and an axis maximum. Label helpers turn
 * metric names, categories, units and durations into display text through resource lookups.
 * Instance members track a time selection, hover rows and selection summaries, and they raise
 * PropertyChanged so bindings refresh. The selection and range lookups use binary searches, so
 * they rely on each series' points being in ascending time order. The builders order entries by
 * RelativeSeconds before averaging them. A cached list of visible times is rebuilt only after
 * MarkTimesDirty.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Media;
using App.Resources;
using JsonContexts;
using ZalvaRel.Application.Sessions;
using ZalvaRel.Contracts.Messages;
using ZalvaRel.Contracts.Resources;

namespace ZalvaRel.Desktop;

public sealed partial class MetricChartViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Groups custom-metric samples by point key and sorts the groups by that key with ordinal
    /// comparison, so the same keys always get the same palette slots. The color index is (index +
    /// colorOffset) modulo the palette length. For example, with an 8-entry palette and offset 3,
    /// the sixth group (index 5) wraps to entry 0. Each group's entries are ordered by time before
    /// AverageBySecond.
    /// </summary>
    private static MetricChartViewModel BuildChart(string title, IReadOnlyList<CustomMetricHover> samples, int colorOffset, double rowHeight)
    {
        MetricSeriesViewModel[] series = samples
            .GroupBy(static entry => entry.Point.Key, StringComparer.Ordinal)
            .OrderBy(static group => group.Key, StringComparer.Ordinal)
            .Select((group, index) => new MetricSeriesViewModel(
                group.Key,
                seriesPalette[(index + colorOffset) % seriesPalette.Length],
                AverageBySecond(group.OrderBy(static entry => entry.RelativeSeconds)
                    .Select(static entry => new MetricPoint(entry.RelativeSeconds, entry.Point.Value))),
                StringTable.ResourceString377()))
            .ToArray();
        // Exactly one distinct non-blank type gives an empty unit. Zero types or several different
        // ones both give the resource value instead.
        string unit = samples.Select(static entry => entry.Point.Type).Where(static type => !string.IsNullOrWhiteSpace(type)).Distinct(StringComparer.Ordinal).Count() == 1
            ? string.Empty
            : ClientInvariantResourceRuntime.Get(1301808386);
        // The axis always starts at 0, and 1 is the fallback upper bound handed to
        // ComputeAxisMaximum.
        return new MetricChartViewModel(title, unit, 0, ComputeAxisMaximum(series, 1), series, rowHeight);
    }

    /// <summary>
    /// Lowercases the name invariantly and tests substrings in a fixed order, and the first match
    /// wins. A name that contains keys from two groups therefore takes the earlier group's
    /// category. A name that matches nothing gets the default text at the end.
    /// </summary>
    private static string GetMetricCategoryText(string groupName)
    {
        string normalized = groupName.ToLowerInvariant();
        if (normalized.Contains(ClientInvariantResourceRuntime.Get(1537135506), StringComparison.Ordinal)) return ClientTextResourceRuntime.GetSourceText(222325043);
        if (normalized.Contains(ClientInvariantResourceRuntime.Get(1603237188), StringComparison.Ordinal) || normalized.Contains(ClientInvariantResourceRuntime.Get(1425495243), StringComparison.Ordinal) || normalized.Contains(ClientInvariantResourceRuntime.Get(1387208554), StringComparison.Ordinal) || normalized.Contains(ClientInvariantResourceRuntime.Get(1488292252), StringComparison.Ordinal) || normalized.Contains(ClientInvariantResourceRuntime.Get(1378182525), StringComparison.Ordinal)) return ClientTextResourceRuntime.GetSourceText(155878834);
        if (normalized.Contains(ClientInvariantResourceRuntime.Get(1565656707), StringComparison.Ordinal) || normalized.Contains(ClientInvariantResourceRuntime.Get(1652686945), StringComparison.Ordinal) || normalized.Contains(ClientInvariantResourceRuntime.Get(1425342534), StringComparison.Ordinal) || normalized.Contains(ClientInvariantResourceRuntime.Get(1654310522), StringComparison.Ordinal)) return ClientTextResourceRuntime.GetSourceText(151255512);
        if (normalized.Contains(ClientInvariantResourceRuntime.Get(1344071127), StringComparison.Ordinal) || normalized.Contains(ClientInvariantResourceRuntime.Get(1419998837), StringComparison.Ordinal) || normalized.Contains(ClientInvariantResourceRuntime.Get(1660909763), StringComparison.Ordinal) || normalized.Contains(ClientInvariantResourceRuntime.Get(1548058523), StringComparison.Ordinal) || normalized.Contains(ClientInvariantResourceRuntime.Get(1645053956), StringComparison.Ordinal) || normalized.Contains(ClientInvariantResourceRuntime.Get(1471527077), StringComparison.Ordinal)) return ClientTextResourceRuntime.GetSourceText(126023183);
        if (normalized.Contains(ClientInvariantResourceRuntime.Get(1388762330), StringComparison.Ordinal) || normalized.Contains(ClientInvariantResourceRuntime.Get(1620903515), StringComparison.Ordinal)) return ClientTextResourceRuntime.GetSourceText(472080863);
        if (normalized.Contains(ClientInvariantResourceRuntime.Get(1348668506), StringComparison.Ordinal) || normalized.Contains(ClientInvariantResourceRuntime.Get(1463111823), StringComparison.Ordinal) || normalized.Contains(ClientInvariantResourceRuntime.Get(1376138542), StringComparison.Ordinal) || normalized.Contains(ClientInvariantResourceRuntime.Get(1367605301), StringComparison.Ordinal)) return ClientTextResourceRuntime.GetSourceText(328425398);
        if (normalized.Contains(ClientInvariantResourceRuntime.Get(1619584666), StringComparison.Ordinal) || normalized.Contains(ClientInvariantResourceRuntime.Get(1334893917), StringComparison.Ordinal)) return ClientTextResourceRuntime.GetSourceText(244565649);
        if (normalized.Contains(ClientInvariantResourceRuntime.Get(1615427017), StringComparison.Ordinal) || normalized.Contains(ClientInvariantResourceRuntime.Get(1669143991), StringComparison.Ordinal) || normalized.Contains(ClientInvariantResourceRuntime.Get(1415393650), StringComparison.Ordinal) || normalized.Contains(ClientInvariantResourceRuntime.Get(1420125765), StringComparison.Ordinal) || normalized.Contains(ClientInvariantResourceRuntime.Get(1491770030), StringComparison.Ordinal)) return ClientTextResourceRuntime.GetSourceText(163086982);
        return ClientTextResourceRuntime.GetSourceText(116494299);
    }

    /// <summary>
    /// Matches the title against resource strings by exact, case-sensitive equality and returns 0
    /// through 7. Any other title yields 8.
    /// </summary>
    private static int GetKeyIndex(string title)
    {
        return title switch
        {
            _ when title == StringTable.ResourceString283() => 0,
            _ when title == StringTable.ResourceString421() => 1,
            _ when title == StringTable.ResourceString284() => 2,
            _ when title == StringTable.ResourceString285() => 3,
            _ when title == StringTable.ResourceString422() => 4,
            _ when title == StringTable.ResourceString423() => 5,
            _ when title == StringTable.ResourceString420() => 6,
            _ when title == StringTable.ResourceString424() => 7,
            _ => 8
        };
    }

    /// <summary>
    /// Also matches ResourceString425, which GetKeyIndex does not list. Titles that match none of
    /// these return an empty string.
    /// </summary>
    private static string GetDisplayKey(string title)
    {
        return title switch
        {
            _ when title == StringTable.ResourceString283() => ClientInvariantResourceRuntime.Get(1570828565),
            _ when title == StringTable.ResourceString421() => ClientInvariantResourceRuntime.Get(1301808386),
            _ when title == StringTable.ResourceString284() => ClientInvariantResourceRuntime.Get(1570828565),
            _ when title == StringTable.ResourceString285() => ClientInvariantResourceRuntime.Get(1570828565),
            _ when title == StringTable.ResourceString422() => ClientInvariantResourceRuntime.Get(1373430137),
            _ when title == StringTable.ResourceString423() => ClientInvariantResourceRuntime.Get(1570828565),
            _ when title == StringTable.ResourceString420() => ClientInvariantResourceRuntime.Get(1570828565),
            _ when title == StringTable.ResourceString424() => ClientInvariantResourceRuntime.Get(1570828565),
            _ when title == StringTable.ResourceString425() => ClientInvariantResourceRuntime.Get(1301808386),
            _ => string.Empty
        };
    }

    /// <summary>
    /// The unit is first passed through GetDisplayKey, so it is matched as a title. The resulting
    /// key is then compared with three resource strings. Any other non-blank key is placed into the
    /// shared format string, and a blank key gives no suffix.
    /// </summary>
    private static string FormatValueSuffix(string unit)
    {
        string normalized = GetDisplayKey(unit);
        return normalized switch
        {
            { } value when value == StringTable.ResourceString207() => ClientInvariantResourceRuntime.Get(1570828565),
            { } value when value == StringTable.ResourceString426() => ClientInvariantResourceRuntime.Get(1467308493),
            { } value when value == StringTable.ResourceString427() => string.Empty,
            _ => string.IsNullOrWhiteSpace(normalized)
                ? string.Empty
                : string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1641352720), normalized)
        };
    }

    /// <summary>
    /// Strips the prefix only on an exact ordinal match at the start. It then splits on
    /// underscores, dropping empty pieces, so "a__b" gives two segments. Each segment goes through
    /// ToWordLabel, and the segments are rejoined with the resource separator.
    /// </summary>
    private static string FormatLabelWords(string metricName)
    {
        string prefix = StringTable.ResourceString428();
        string value = metricName.StartsWith(prefix, StringComparison.Ordinal)
            ? metricName[prefix.Length..]
            : metricName;
        return string.Join(StringTable.ResourceString213(), value.Split('_', StringSplitOptions.RemoveEmptyEntries).Select(static segment => ToWordLabel(segment)));
    }

    /// <summary>
    /// Five uppercase forms map to fixed replacements. Any other segment gets an uppercase first
    /// letter and lowercase rest, so "fRAME" becomes "Frame". The caller removes empty pieces, so
    /// segment[0] always has a character to read.
    /// </summary>
    private static string ToWordLabel(string segment)
    {
        return segment.ToUpperInvariant() switch
        {
            var upper when upper == StringTable.ResourceString429() => ClientInvariantResourceRuntime.Get(1641264543),
            var upper when upper == StringTable.ResourceString430() => ClientInvariantResourceRuntime.Get(1578418475),
            var upper when upper == StringTable.ResourceString431() => ClientInvariantResourceRuntime.Get(1617939696),
            var upper when upper == StringTable.ResourceString432() => ClientInvariantResourceRuntime.Get(1507436680),
            var upper when upper == StringTable.ResourceString433() => ClientInvariantResourceRuntime.Get(1486323311),
            _ => char.ToUpperInvariant(segment[0]) + segment[1..].ToLowerInvariant()
        };
    }

    /// <summary>
    /// The shared catalog wins whenever it knows the counter. Otherwise, a blank category gives
    /// null. A counter whose backend differs from the resource value (compared ignoring case) gets
    /// a group only when its category starts with the tested prefix. That group's name may be cut
    /// by the length of a separate source text. A counter on the matching backend gets a group
    /// holding its category unchanged.
    /// </summary>
    private static SemanticMetricGroup? ResolveMetricGroup(SessionSamplePoint point, GpuSemanticCounter counter)
    {
        SemanticMetricGroup? publicGroup = SemanticCatalog.Default.GetMetricGroup(counter);
        if (publicGroup is not null) return publicGroup;
        if (!string.Equals(point.Sample.GpuBackend, ClientInvariantResourceRuntime.Get(1464815649), StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(counter.Category)) return string.IsNullOrWhiteSpace(counter.Category)
            ? null
            : counter.Category.StartsWith(ClientInvariantResourceRuntime.Get(1547593216), StringComparison.Ordinal)
                ? new SemanticMetricGroup(
                    ClientTextResourceRuntime.GetSourceText(301259729),
                    counter.Category.StartsWith(ClientInvariantResourceRuntime.Get(1549109342), StringComparison.Ordinal)
                        ? counter.Category[ClientTextResourceRuntime.GetSourceText(240507298).Length..]
                        : counter.Category)
                : null;
        return new SemanticMetricGroup(ClientTextResourceRuntime.GetSourceText(116907535), counter.Category);
    }

    /// <summary>
    /// Groups counter entries by MetricKey but sorts the groups by the first entry's DisplayName.
    /// The series name and the formatted unit also come from that first entry. If entries under one
    /// key disagree on name or unit, only the first entry's values are shown.
    /// </summary>
    private static MetricChartViewModel BuildChart(
        string title,
        IReadOnlyList<CounterPointEntry> samples,
        int colorOffset,
        double rowHeight)
    {
        MetricSeriesViewModel[] series = samples
            .GroupBy(static entry => entry.Counter.MetricKey, StringComparer.Ordinal)
            .OrderBy(static group => group.First().Counter.DisplayName, StringComparer.Ordinal)
            .Select((group, index) => new MetricSeriesViewModel(
                group.First().Counter.DisplayName,
                seriesPalette[(index + colorOffset) % seriesPalette.Length],
                AverageBySecond(group.OrderBy(static entry => entry.RelativeSeconds)
                    .Select(static entry => new MetricPoint(entry.RelativeSeconds, entry.Counter.Value))),
                FormatUnit(group.First().Counter.Unit)))
            .ToArray();

        string[] units = samples
            .Select(static entry => entry.Counter.Unit)
            .Where(static unit => !string.IsNullOrWhiteSpace(unit))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // A shared unit is used only when exactly one distinct non-blank unit exists. Mixed units
        // or no units fall back to the resource value.
        string unit = units.Length == 1 ? units[0] : ClientInvariantResourceRuntime.Get(1301808386);
        // When the shared unit equals this one resource value, the fallback axis top is 100 rather
        // than 1. The fallback is handed to ComputeAxisMaximum.
        int fallbackUpperBound = string.Equals(unit, ClientInvariantResourceRuntime.Get(1570828565), StringComparison.Ordinal) ? 100 : 1;
        return new MetricChartViewModel(title, unit, 0, ComputeAxisMaximum(series, fallbackUpperBound), series, rowHeight);
    }

    /// <summary>
    /// Has no series, a fixed unit and a 0 to 1 axis, so an empty chart still has a valid range to
    /// draw.
    /// </summary>
    private static MetricChartViewModel CreateEmptyChart(string title, double rowHeight)
    {
        return new MetricChartViewModel(title, ClientInvariantResourceRuntime.Get(1301808386), 0, 1, Array.Empty<MetricSeriesViewModel>(), rowHeight);
    }

    /// <summary>
    /// Blank units give no suffix. The unit is trimmed, so " ms " is compared as "ms". One resource
    /// value passes through bare, and every other unit goes through the format string.
    /// </summary>
    private static string FormatUnit(string unit)
    {
        if (string.IsNullOrWhiteSpace(unit)) return string.Empty;
        string normalized = unit.Trim();
        return string.Equals(normalized, ClientInvariantResourceRuntime.Get(1570828565), StringComparison.Ordinal)
            ? ClientInvariantResourceRuntime.Get(1570828565)
            : string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1641352720), normalized);
    }

    /// <summary>
    /// The status must equal one of three resource values exactly, with case-sensitive ordinal
    /// comparison.
    /// </summary>
    internal static bool IsActiveStatus(GpuSemanticCounter counter)
    {
        return string.Equals(counter.Status, ClientInvariantResourceRuntime.Get(1384711574), StringComparison.Ordinal) ||
               string.Equals(counter.Status, ClientInvariantResourceRuntime.Get(1411717185), StringComparison.Ordinal) ||
               string.Equals(counter.Status, ClientInvariantResourceRuntime.Get(1540734165), StringComparison.Ordinal);
    }

    /// <summary>
    /// Negative seconds are clamped to zero. The format depends on whether the span reaches a full
    /// hour. For example, 4000 seconds (1 h 6 min 40 s) uses the first format, and 59 seconds uses
    /// the second.
    /// </summary>
    internal static string FormatDuration(double seconds)
    {
        TimeSpan span = TimeSpan.FromSeconds(Math.Max(0, seconds));
        return span.TotalHours >= 1
            ? span.ToString(ClientInvariantResourceRuntime.Get(1534345793))
            : span.ToString(ClientInvariantResourceRuntime.Get(1681662926));
    }

    /// <summary>
    /// Returns false without raising anything when the default comparer finds the values equal. The
    /// property name comes from CallerMemberName.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        return true;
    }

    /// <summary>
    /// When asked, clears the hover rows and selection summaries before the bounds change, so stale
    /// values are not shown against the new range. The bounds may be null or in either order.
    /// </summary>
    private void SetSelection2(double? start, double? end, bool invalidateHover)
    {
        if (invalidateHover)
        {
            SelectedFrameRows = Array.Empty<MetricHoverRow>();
            ComputeTimelineOrigin(Array.Empty<MetricSelectionSummary>());
        }

        SelectionStartSeconds = start;
        SelectionEndSeconds = end;
    }

    /// <summary>
    /// Returns empty unless both bounds are set. Every call with both bounds set increments
    /// selectionRevision, even if the result is unchanged.
    /// </summary>
    private IReadOnlyList<MetricSelectionSummary> GetSelectionSummaries()
    {
        if (!SelectionStartSeconds.HasValue || !SelectionEndSeconds.HasValue)
        {
            return Array.Empty<MetricSelectionSummary>();
        }

        selectionRevision++;
        // Orders the bounds, so a drag from 12 back to 5 summarizes the range 5 to 12.
        double start = Math.Min(SelectionStartSeconds.Value, SelectionEndSeconds.Value);
        double end = Math.Max(SelectionStartSeconds.Value, SelectionEndSeconds.Value);

        // Only visible series are summarized. A series with no points inside the range is dropped
        // rather than reported with empty values.
        return Series
            .Where(static series => series.IsVisible)
            .Select(series => SummarizeSeries(series, start, end))
            .Where(static summary => summary is not null)
            .Cast<MetricSelectionSummary>()
            .ToArray();
    }

    /// <summary>
    /// Uses IndexAtTime to pick each visible, non-empty series' point for the hovered time. Series
    /// that return a negative index are left out, and the row value is read from that same point.
    /// </summary>
    private IReadOnlyList<MetricHoverRow> GetHoverRows(double seconds)
    {
        return Series
            .Where(static series => series.IsVisible && series.Points.Count > 0)
            .Select(series => new { series.Name, series.ResourceId, series.Brush, series.ValueSuffix, Index = series.IndexAtTime(seconds), series.Points })
            .Where(static entry => entry.Index >= 0)
            .Select(entry => new MetricHoverRow(entry.Name, entry.Points[entry.Index].Value, entry.Brush, entry.ValueSuffix, entry.ResourceId))
            .ToArray();
    }

    /// <summary>
    /// Summarizes the inclusive index range. For example, values 2, 4 and 9 give min 2, max 9 and
    /// mean 5.
    /// </summary>
    private static MetricSelectionSummary? SummarizeSeries(MetricSeriesViewModel series, double start, double end)
    {
        var (startIndex, endIndex) = FindIndexRange(series.Points, start, end);
        if (startIndex < 0 || endIndex < startIndex)
        {
            return null;
        }

        double min = double.MaxValue;
        double max = double.MinValue;
        double total = 0;
        int count = 0;

        for (int index = startIndex; index <= endIndex; index++)
        {
            double value = series.Points[index].Value;
            min = Math.Min(min, value);
            max = Math.Max(max, value);
            total += value;
            count++;
        }

        return count == 0
            ? null
            : new MetricSelectionSummary(series.Name, min, max, total / count, series.Brush, series.ValueSuffix, series.ResourceId);
    }

    /// <summary>
    /// The start is the first point at or after start, and the end is the last point at or before
    /// end. For example, with times 0, 1, 2, 3 and a selection of 0.5 to 2.5, the result is indices
    /// 1 to 2. A selection of 1.2 to 1.8 contains no point, so the search gives start 2 and end 1,
    /// and (-1, -1) is returned.
    /// </summary>
    private static (int StartIndex, int EndIndex) FindIndexRange(IReadOnlyList<MetricPoint> points, double start, double end)
    {
        if (points.Count == 0)
        {
            return (-1, -1);
        }

        int startIndex = EnumerateChartSections(points, start);
        if (startIndex >= points.Count)
        {
            return (-1, -1);
        }

        int endIndex = EnumerateChartSectionsAlternate(points, end);
        if (endIndex < startIndex)
        {
            return (-1, -1);
        }

        return (startIndex, endIndex);
    }

    /// <summary>
    /// A lower-bound binary search that returns the first index whose time is at or after target,
    /// or Count when none is. Computing mid as low + (high - low) / 2 keeps the sum from
    /// overflowing int.
    /// </summary>
    private static int EnumerateChartSections(IReadOnlyList<MetricPoint> points, double target)
    {
        int low = 0;
        int high = points.Count;
        while (low < high)
        {
            int mid = low + ((high - low) / 2);
            if (points[mid].TimeSeconds < target)
            {
                low = mid + 1;
            }
            else
            {
                high = mid;
            }
        }

        return low;
    }

    /// <summary>
    /// Same search with &lt;=, so low stops just past the last time at or before target.
    /// Subtracting one returns that index, or -1 when every point is later.
    /// </summary>
    private static int EnumerateChartSectionsAlternate(IReadOnlyList<MetricPoint> points, double target)
    {
        int low = 0;
        int high = points.Count;
        while (low < high)
        {
            int mid = low + ((high - low) / 2);
            if (points[mid].TimeSeconds <= target)
            {
                low = mid + 1;
            }
            else
            {
                high = mid;
            }
        }

        return low - 1;
    }

    /// <summary>
    /// isInteractive acts as a dirty flag. While it is false, the cached array is returned as is.
    /// Changes to the series or their visibility show up here only after MarkTimesDirty.
    /// </summary>
    private IReadOnlyList<double> GetSortedTimes()
    {
        if (!isInteractive)
        {
            return cachedTimes;
        }

        // Collects the distinct times of visible series in ascending order and then clears the
        // flag, so later calls reuse this array.
        cachedTimes = Series
            .Where(static series => series.IsVisible)
            .SelectMany(static series => series.Points)
            .Select(static point => point.TimeSeconds)
            .Distinct()
            .OrderBy(static time => time)
            .ToArray();

        isInteractive = false;
        return cachedTimes;
    }

    /// <summary>
    /// Stores new summaries and raises a single change notification. It skips when given the same
    /// instance or an element-wise equal sequence, so clearing an already empty selection raises
    /// nothing.
    /// </summary>
    private void ComputeTimelineOrigin(IReadOnlyList<MetricSelectionSummary> value)
    {
        if (ReferenceEquals(selectionSummaries, value) || selectionSummaries.SequenceEqual(value))
        {
            return;
        }

        selectionSummaries = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.ResourceString397()));
    }

    /// <summary>
    /// Notifies three dependent property names in a fixed order without changing any field, so
    /// bindings re-read their values.
    /// </summary>
    private void RaiseDerivedPropertiesChanged()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.ResourceString398()));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.ResourceString408()));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.ResourceString403()));
    }

    private void MarkTimesDirty()
    {
        isInteractive = true;
    }
}
