/*
 * Holds one plotted series: a name, a frozen brush, a mutable list of time/value points and a
 * visibility flag. It listens to the localizer's PropertyChanged event so bound views refresh
 * DisplayName and DisplayLabel when a matching property change is reported. SetPoints replaces the
 * series data in place. FindNearestIndex maps a cursor time to the closest point with a binary
 * search, so the points must be sorted by ascending time.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows.Media;
using JsonContexts;
using ZalvaRel.Contracts.Resources;

namespace ZalvaRel.Desktop;

public sealed record MetricPoint(double TimeSeconds, double Value);

public sealed class MetricSeriesViewModel : INotifyPropertyChanged
{
    private readonly List<MetricPoint> points;
    private bool isVisible = true;
    private PropertyChangedEventHandler? propertyChanged;

    public MetricSeriesViewModel(string name, Color color, IReadOnlyList<MetricPoint> points, string valueSuffix = "")
    {
        Name = name;
        ResourceId = ResourceResolver.ResolveResourceId(name, ClientInvariantResourceRuntime.Get(1682824995));
        ValueSuffix = valueSuffix;
        Color = color;
        // Freezing makes the brush immutable, so it can be shared between bindings and threads
        // without being copied.
        Brush = new SolidColorBrush(color);
        Brush.Freeze();
        // The points are copied, so later changes to the caller's list do not affect this series.
        this.points = points.ToList();
        Localizer.Service.PropertyChanged += OnDynamicTextPropertyChanged;
    }

    public event PropertyChangedEventHandler? PropertyChanged
    {
        add => propertyChanged += value;
        remove => propertyChanged -= value;
    }

    public string Name { get; }
    public int? ResourceId { get; }
    public string ValueSuffix { get; }
    /// <summary>
    /// Trimming turns a suffix such as " ms" into "ms" for the label format.
    /// </summary>
    public string ValueUnit => ValueSuffix.Trim();
    public string DisplayName => ResourceResolver.ResolveText(ResourceId, Name);
    public string DisplayLabel => string.IsNullOrWhiteSpace(ValueUnit)
        ? DisplayName
        : string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1368660184), DisplayName, ValueUnit);
    /// <summary>
    /// Unlike DisplayLabel, this uses the raw Name, not the localized one.
    /// </summary>
    public string Label => string.IsNullOrWhiteSpace(ValueUnit)
        ? Name
        : string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1368660184), Name, ValueUnit);

    private void OnDynamicTextPropertyChanged(object? sender, PropertyChangedEventArgs eventArgs)
    {
        // Only one specific localizer property triggers a refresh. Other changes are ignored.
        if (eventArgs.PropertyName == ClientInvariantResourceRuntime.Get(1609364645))
        {
            propertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisplayLabel)));
            propertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisplayName)));
        }
    }

    public Color Color { get; }
    public Brush Brush { get; }
    public IReadOnlyList<MetricPoint> Points => points;
    /// <summary>
    /// The last element counts as the latest value, which relies on points being kept in time
    /// order.
    /// </summary>
    public double? LatestValue => Points.Count == 0 ? null : Points[^1].Value;

    public bool IsVisible
    {
        get => isVisible;
        set
        {
            // Setting the same value raises no event.
            if (isVisible == value)
            {
                return;
            }

            isVisible = value;
            propertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVisible)));
        }
    }

    internal int IndexAtTime(double timeSeconds)
    {
        return FindNearestIndex(Points, timeSeconds);
    }

    internal void SetPoints(IReadOnlyList<MetricPoint> nextPoints)
    {
        // The same list instance is kept, so the events below are what tell bindings to re-read
        // it.
        points.Clear();
        points.AddRange(nextPoints);
        propertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Points)));
        propertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LatestValue)));
    }

    internal static int FindNearestIndex(IReadOnlyList<MetricPoint> points, double timeSeconds)
    {
        if (points.Count == 0)
        {
            return -1;
        }

        var low = 0;
        var high = points.Count - 1;

        while (low <= high)
        {
            // Computing the midpoint this way avoids overflowing low + high.
            var mid = low + ((high - low) / 2);
            var value = points[mid].TimeSeconds;

            if (value < timeSeconds)
            {
                low = mid + 1;
                continue;
            }

            if (value > timeSeconds)
            {
                high = mid - 1;
                continue;
            }

            return mid;
        }

        // If no exact match is found, the loop ends with low = high + 1, and the target lies
        // between points[high] and points[low]. A target past the last point clamps to the last
        // index, and one before the first clamps to 0.
        if (low >= points.Count)
        {
            return points.Count - 1;
        }

        if (high < 0)
        {
            return 0;
        }

        var lowDistance = Math.Abs(points[low].TimeSeconds - timeSeconds);
        var highDistance = Math.Abs(points[high].TimeSeconds - timeSeconds);
        // Ties go to the earlier point. For example, with times 0, 1 and 2 and a target of 1.5,
        // both distances are 0.5, so index 1 is returned, while a target of 1.6 returns index 2.
        return lowDistance < highDistance ? low : high;
    }
}
