/*
 * Turns recorded session samples into sectioned line-chart view models and holds the per-chart
 * state that a chart view binds to. BuildSections picks one of three layouts by display mode:
 * fixed charts plus charts parsed from CUSTOM counter keys, semantic-counter charts grouped by
 * category and group, or a fixed game-loop set. Chart titles, series names and units feed shared
 * classifiers that pick a category label, a baseline kind and axis limits. Each chart instance
 * keeps a fixed maximum, a threshold, an axis maximum and a hover time. The methods that change
 * these replace or rebuild the hover presentation and raise PropertyChanged for what they change.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using ZalvaRel.Application.Sessions;
using ZalvaRel.Contracts.Messages;

namespace ZalvaRel.Desktop;

public sealed partial class MetricChartViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Builds the General layout: four fixed sections read straight from sample fields, followed by
    /// sections built from CUSTOM GPU counter keys. Each custom counter value becomes an entry
    /// carrying its parsed section, chart and series names plus a sort order, and those entries are
    /// then grouped three levels deep.
    /// </summary>
    public static IReadOnlyList<MetricChartSectionViewModel> BuildDefaultSections(IReadOnlyList<SessionSamplePoint> samples, double timelineMaximumTimeSeconds)
    {
        // These point arrays are built once and reused by the fixed charts below; the FPS, frame
        // time, captured frames and log count series are instead projected inline.
        var wakeupsPoints = samples.Select(sample => new MetricPoint(sample.RelativeSeconds, sample.Wakeups)).ToArray();
        var contextSwitchPoints = samples.Select(sample => new MetricPoint(sample.RelativeSeconds, sample.ContextSwitches)).ToArray();
        var batteryTemperaturePoints = samples.Select(sample => new MetricPoint(sample.RelativeSeconds, sample.BatteryTemperatureCelsius)).ToArray();
        var thermalStatusPoints = samples.Select(sample => new MetricPoint(sample.RelativeSeconds, sample.ThermalStatus)).ToArray();
        var gpuUsagePoints = samples.Select(sample => new MetricPoint(sample.RelativeSeconds, sample.GpuUsagePercent)).ToArray();
        // When the catalog has no configured order, the order comes from the data: every distinct
        // key starting with CUSTOM across all samples, sorted ordinally and numbered from 0. For
        // example, keys CUSTOM/B/x and CUSTOM/A/y get 1 and 0. Samples whose GpuCounters is null
        // contribute no keys.
        IReadOnlyDictionary<string, int> metricOrderByKey = MetricDisplayCatalog.CustomMetricOrder.Count == 0
            ? samples
                .SelectMany(sample => sample.Sample.GpuCounters?.Keys ?? Array.Empty<string>())
                .Where(key => key.StartsWith("CUSTOM", StringComparison.Ordinal))
                .Distinct(StringComparer.Ordinal)
                .OrderBy(key => key, StringComparer.Ordinal)
                .Select((key, index) => new { key, index })
                .ToDictionary(entry => entry.key, entry => entry.index, StringComparer.Ordinal)
            : MetricDisplayCatalog.CustomMetricOrder;
        // Flattens every sample's counters, treating a null counter dictionary as empty and
        // dropping keys that ParseCounterKey rejects with null. Keys missing from the order map
        // get int.MaxValue, so they sort after every configured key.
        var customMetricEntries = samples
            .SelectMany(sample => (sample.Sample.GpuCounters ?? new Dictionary<string, double>(StringComparer.Ordinal))
                .Select(counter => new
                {
                    sample.RelativeSeconds,
                    counter.Key,
                    counter.Value,
                    Path = ParseCounterKey(counter.Key)
                }))
            .Where(entry => entry.Path is not null)
            .Select(entry => new ChartEntry(
                entry.RelativeSeconds,
                entry.Path!.Value.SectionTitle,
                entry.Path!.Value.ChartTitle,
                entry.Path!.Value.DisplayName,
                metricOrderByKey.TryGetValue(entry.Key, out var configuredOrder)
                    ? configuredOrder
                    : int.MaxValue,
                entry.Value))
            .ToArray();
        // Sections, the charts within a section, and the series within a chart are each ordered by
        // the smallest Order of any entry they contain, so one early-ordered key pulls its whole
        // section forward. OrderBy is stable and GroupBy yields groups in first-appearance order,
        // so ties, such as all keys at int.MaxValue, keep the order in which they first appear in
        // the samples.
        var customSections = customMetricEntries
            .GroupBy(entry => entry.SectionTitle, StringComparer.Ordinal)
            .OrderBy(group => group.Min(entry => entry.Order))
            .Select((sectionGroup, sectionIndex) => new MetricChartSectionViewModel(
                sectionGroup.Key,
                sectionGroup
                    .GroupBy(entry => entry.ChartTitle, StringComparer.Ordinal)
                    .OrderBy(chartGroup => chartGroup.Min(entry => entry.Order))
                    .Select((chartGroup, chartIndex) =>
                    {
                        // The palette index is offset by the chart's position, so the first series
                        // of neighbouring charts get different colours; with a palette of four,
                        // chart 2's series 3 uses (2+3)%4 = 1. Points are put in time order before
                        // AverageBySecond, and each series' baseline kind is classified from the
                        // chart title and the series name.
                        var seriesList = chartGroup
                            .GroupBy(entry => entry.DisplayName, StringComparer.Ordinal)
                            .OrderBy(group => group.Min(entry => entry.Order))
                            .Select((seriesGroup, seriesIndex) => new MetricSeriesViewModel(
                                seriesGroup.Key,
                                seriesPalette[(chartIndex + seriesIndex) % seriesPalette.Length],
                                AverageBySecond(seriesGroup.OrderBy(entry => entry.RelativeSeconds)
                                    .Select(entry => new MetricPoint(entry.RelativeSeconds, entry.Value))),
                                ResolveSeriesUnit(chartGroup.Key, seriesGroup.Key)))
                            .ToArray();
                        // Custom charts pass 0 as the fixed maximum and the largest plotted value,
                        // at least 1, as the threshold argument. Because 0 is non-null,
                        // MaximumValue reports 0 and MinimumValue follows the data minimum.
                        return new MetricChartViewModel(
                            chartGroup.Key,
                            ResolveChartCategory(chartGroup.Key, seriesList),
                            0d,
                            ComputeAxisMaximum(seriesList, 1d),
                            seriesList,
                            timelineMaximumTimeSeconds);
                    })
                    .ToArray()))
            .ToArray();

        // The four fixed sections always come first and the custom sections are spread after them,
        // so custom data never reorders the fixed layout.
        return [
            new MetricChartSectionViewModel("性能指标", [
                new MetricChartViewModel("帧率", "FPS", 120, 10, [new MetricSeriesViewModel("FPS", Brushes.DodgerBlue, samples.Select(sample => new MetricPoint(sample.RelativeSeconds, sample.GameFps)).ToArray())], timelineMaximumTimeSeconds),
                new MetricChartViewModel("平均帧时间", "ms", 50, 16, [new MetricSeriesViewModel("Average Frame (ms)", Brushes.MediumPurple, samples.Select(sample => new MetricPoint(sample.RelativeSeconds, sample.FrameDurationMs)).ToArray())], timelineMaximumTimeSeconds),
                new MetricChartViewModel("GPU 使用率", "%", 100, 10, [new MetricSeriesViewModel("GPU %", Brushes.SteelBlue, gpuUsagePoints)], timelineMaximumTimeSeconds)
            ]),
            new MetricChartSectionViewModel("温度状态", [
                new MetricChartViewModel("电池温度", "°C", 70, 38, [new MetricSeriesViewModel("Battery Temperature (°C)", Brushes.OrangeRed, batteryTemperaturePoints)], timelineMaximumTimeSeconds),
                new MetricChartViewModel("热状态", "level", 5, 0, [new MetricSeriesViewModel("ThermalStatus", Brushes.DodgerBlue, thermalStatusPoints)], timelineMaximumTimeSeconds)
            ]),
            new MetricChartSectionViewModel("能耗指标", [
                new MetricChartViewModel("线程唤醒", "次", 0, 0, [new MetricSeriesViewModel("Wakeups", Brushes.OrangeRed, wakeupsPoints)], timelineMaximumTimeSeconds),
                new MetricChartViewModel("上下文切换", "次", 0, 0, [new MetricSeriesViewModel("Context Switches", Brushes.MediumPurple, contextSwitchPoints)], timelineMaximumTimeSeconds)
            ]),
            new MetricChartSectionViewModel("耗时指标", [
                new MetricChartViewModel("Captured Frames", "count", 1, 0, [new MetricSeriesViewModel("Captured Frames", Brushes.DodgerBlue, samples.Select(sample => new MetricPoint(sample.RelativeSeconds, sample.CapturedFrames)).ToArray())], timelineMaximumTimeSeconds),
                new MetricChartViewModel("Log Count", "count", 1, 0, [new MetricSeriesViewModel("Log Count", Brushes.MediumPurple, samples.Select(sample => new MetricPoint(sample.RelativeSeconds, sample.LogCount)).ToArray())], timelineMaximumTimeSeconds)
            ]),
            .. customSections
        ];
    }

    /// <summary>
    /// Overload for callers without extra semantic groups; it forwards an empty list, so semantic
    /// mode then shows only the groups found in the samples.
    /// </summary>
    public static IReadOnlyList<MetricChartSectionViewModel> BuildSections(
        IReadOnlyList<SessionSamplePoint> samples,
        double timelineMaximumTimeSeconds,
        ApplicationMetricDisplayMode metricDisplayMode)
    {
        return BuildSections(samples, timelineMaximumTimeSeconds, metricDisplayMode, []);
    }

    public static IReadOnlyList<MetricChartSectionViewModel> BuildSections(
        IReadOnlyList<SessionSamplePoint> samples,
        double timelineMaximumTimeSeconds,
        ApplicationMetricDisplayMode metricDisplayMode,
        IReadOnlyList<SemanticMetricGroup> additionalSemanticGroups)
    {
        // PureSemanticCounter builds sections from semantic counters, General gets the default
        // layout, and every other mode value gets the game-loop layout.
        if (metricDisplayMode == ApplicationMetricDisplayMode.PureSemanticCounter)
        {
            // ToArray runs the lazy iterator here, so the caller gets a finished list rather than
            // a deferred query that would re-run on each enumeration.
            return EnumerateChartSectionsWithGroups(samples, timelineMaximumTimeSeconds, additionalSemanticGroups).ToArray();
        }

        return metricDisplayMode == ApplicationMetricDisplayMode.General
            ? BuildDefaultSections(samples, timelineMaximumTimeSeconds)
            : BuildGameLoopSections(samples, timelineMaximumTimeSeconds);
    }

    /// <summary>
    /// Lazily yields one section per category. Entries are first collected per group from active
    /// semantic counters; the caller's extra groups are then merged in, so each of them still gets
    /// a chart, which is empty if no sample reported that group.
    /// </summary>
    private static IEnumerable<MetricChartSectionViewModel> EnumerateChartSectionsWithGroups(
        IReadOnlyList<SessionSamplePoint> samples,
        double timelineMaximumTimeSeconds,
        IReadOnlyList<SemanticMetricGroup> additionalSemanticGroups)
    {
        // Each counter that passes IsActiveStatus is tied to a group through ResolveMetricGroup
        // with its sample. Counters with no group are dropped, and a null semantic counter list is
        // treated as empty.
        var entriesByGroup = samples
            .SelectMany(sample => (sample.Sample.GpuSemanticCounters ?? [])
                .Where(IsActiveStatus)
                .Select(counter => new
                {
                    Counter = counter,
                    Group = ResolveMetricGroup(sample, counter),
                    sample.RelativeSeconds
                })
                .Where(entry => entry.Group is not null)
                .Select(entry => new CounterPointEntry(
                    entry.RelativeSeconds,
                    entry.Counter,
                    entry.Group!)))
            .GroupBy(entry => entry.Group)
            .ToDictionary(group => group.Key, group => group.ToArray());
        // The group list is the union of the groups seen in the data and the caller's groups, with
        // duplicates removed, then sorted by Category and then GroupName using ordinal comparison.
        // This fixes the section order and the chart order inside each section. A null additional
        // list is accepted.
        var groups = entriesByGroup.Keys
            .Concat(additionalSemanticGroups ?? [])
            .Distinct()
            .OrderBy(group => group.Category, StringComparer.Ordinal)
            .ThenBy(group => group.GroupName, StringComparer.Ordinal)
            .ToArray();

        // Because the groups are already sorted, GroupBy keeps the categories in sorted order. The
        // index passed to BuildChart restarts at 0 in each category and only offsets the palette
        // colours.
        foreach (var categoryGroup in groups.GroupBy(group => group.Category, StringComparer.Ordinal))
        {
            // Groups that have entries get a real chart; groups the caller supplied that have no
            // entries get a placeholder from CreateEmptyChart under the same title.
            var charts = categoryGroup
                .Select((group, index) => entriesByGroup.TryGetValue(group, out var entries)
                    ? BuildChart(group.GroupName, entries, index, timelineMaximumTimeSeconds)
                    : CreateEmptyChart(group.GroupName, timelineMaximumTimeSeconds))
                .ToArray();
            if (charts.Length == 0)
            {
                continue;
            }

            yield return new MetricChartSectionViewModel(categoryGroup.Key, charts);
        }
    }

    /// <summary>
    /// Builds one chart per semantic group, with one series per counter name, sorted ordinally.
    /// Each series holds the raw points in time order, without the per-second averaging that the
    /// custom-counter path applies.
    /// </summary>
    private static MetricChartViewModel BuildChart(
        string chartTitle,
        IReadOnlyList<CounterPointEntry> entries,
        int chartIndex,
        double timelineMaximumTimeSeconds)
    {
        var seriesList = entries
            .GroupBy(entry => entry.Counter.Name, StringComparer.Ordinal)
            .OrderBy(group => group.Key, StringComparer.Ordinal)
            .Select((seriesGroup, seriesIndex) => new MetricSeriesViewModel(
                seriesGroup.Key,
                seriesPalette[(chartIndex + seriesIndex) % seriesPalette.Length],
                seriesGroup.OrderBy(entry => entry.RelativeSeconds)
                    .Select(entry => new MetricPoint(entry.RelativeSeconds, entry.Counter.Value))
                    .ToArray()))
            .ToArray();
        // The unit is the first non-blank Unit in entry order, which is sample order; later
        // counters with other units do not change it, and OfType skips null units.
        var semanticUnit = entries
            .Select(entry => entry.Counter.Unit)
            .OfType<string>()
            .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
        // The unit drives both the category label and the fixed maximum from MetricMaximumPolicy;
        // the threshold argument is the largest plotted value, at least 1.
        return new MetricChartViewModel(chartTitle, ResolveChartCategory(chartTitle, seriesList, semanticUnit), MetricMaximumPolicy.ForSemanticUnit(chartTitle, semanticUnit), ComputeAxisMaximum(seriesList, 1d), seriesList, timelineMaximumTimeSeconds);
    }

    /// <summary>
    /// Splits a CUSTOM key into section, chart and series names. The bare key CUSTOM goes to a
    /// default section and chart under its own name; any key not starting with CUSTOM/ returns null
    /// and is dropped by the caller.
    /// </summary>
    private static (string SectionTitle, string ChartTitle, string DisplayName)? ParseCounterKey(string key)
    {
        const string prefix = "CUSTOM/";
        if (key == "CUSTOM")
        {
            return ("Unity 自定义指标", "未分组", key);
        }

        if (!key.StartsWith(prefix, StringComparison.Ordinal))
        {
            return null;
        }

        // Empty segments are removed and each segment is trimmed, so CUSTOM//Render/ Draw parses
        // to Render and Draw. A missing first or second segment falls back to the default section
        // or chart title.
        var segments = key[prefix.Length..].Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var sectionTitle = segments.Length > 0 ? segments[0] : "Unity 自定义指标";
        var chartTitle = segments.Length > 1 ? segments[1] : "未分组";
        // A catalog alias for the full key always wins. Otherwise, with two segments or fewer the
        // raw remainder after the prefix is shown, for example Render/Draw. With exactly three,
        // the last two are joined, so CUSTOM/Render/Draw/Calls shows Draw · Calls. With four or
        // more, everything after the chart title is joined, so CUSTOM/Render/Draw/Opaque/Calls
        // shows Opaque · Calls.
        var displayName = segments.Length switch
        {
            <= 2 => MetricDisplayCatalog.GetCustomMetricAlias(key) ?? key[prefix.Length..],
            3 => MetricDisplayCatalog.GetCustomMetricAlias(key) ?? $"{segments[^2]} · {segments[^1]}",
            _ => MetricDisplayCatalog.GetCustomMetricAlias(key) ?? string.Join(" · ", segments[2..])
        };
        return (sectionTitle, chartTitle, displayName);
    }

    /// <summary>
    /// Placeholder chart with no series, a fixed maximum of 0 and a threshold of 0. With no points,
    /// the hover time starts at 0 and the axis maximum from AxisMax is 1.
    /// </summary>
    private static MetricChartViewModel CreateEmptyChart(string chartTitle, double timelineMaximumTimeSeconds)
    {
        return new MetricChartViewModel(
            chartTitle,
            ResolveChartCategory(chartTitle),
            0,
            0,
            [],
            timelineMaximumTimeSeconds);
    }

    /// <summary>
    /// Layout for every mode other than General and PureSemanticCounter: fixed charts only, with no
    /// custom-counter sections, and each point array projected inline.
    /// </summary>
    private static IReadOnlyList<MetricChartSectionViewModel> BuildGameLoopSections(
        IReadOnlyList<SessionSamplePoint> samples,
        double timelineMaximumTimeSeconds)
    {
        return [
            new MetricChartSectionViewModel("游戏性能", [
                new MetricChartViewModel("帧率", "fps", 120, 10, [new MetricSeriesViewModel("FPS", Brushes.DodgerBlue, samples.Select(sample => new MetricPoint(sample.RelativeSeconds, sample.GameFps)).ToArray())], timelineMaximumTimeSeconds),
                new MetricChartViewModel("FTA 平均帧时间（ms）", "ms", 50, 16, [new MetricSeriesViewModel("FTA Average Frame (ms)", Brushes.MediumPurple, samples.Select(sample => new MetricPoint(sample.RelativeSeconds, sample.FrameDurationMs)).ToArray())], timelineMaximumTimeSeconds)
            ]),
            new MetricChartSectionViewModel("能耗与状态", [
                new MetricChartViewModel("GPU 忙碌", "%", 100, 10, [new MetricSeriesViewModel("Adreno GPU Utilization", Brushes.SteelBlue, samples.Select(sample => new MetricPoint(sample.RelativeSeconds, sample.GpuUsagePercent)).ToArray())], timelineMaximumTimeSeconds),
                new MetricChartViewModel("线程唤醒", "次", 0, 0, [new MetricSeriesViewModel("Wakeups", Brushes.OrangeRed, samples.Select(sample => new MetricPoint(sample.RelativeSeconds, sample.Wakeups)).ToArray())], timelineMaximumTimeSeconds),
                new MetricChartViewModel("上下文切换", "次", 0, 0, [new MetricSeriesViewModel("Context Switches", Brushes.MediumPurple, samples.Select(sample => new MetricPoint(sample.RelativeSeconds, sample.ContextSwitches)).ToArray())], timelineMaximumTimeSeconds)
            ]),
            new MetricChartSectionViewModel("采集状态", [
                new MetricChartViewModel("正常帧数", "count", 1, 0, [new MetricSeriesViewModel("Captured Frames", Brushes.MediumPurple, samples.Select(sample => new MetricPoint(sample.RelativeSeconds, sample.CapturedFrames)).ToArray())], timelineMaximumTimeSeconds),
                new MetricChartViewModel("Log 计数", "count", 1, 0, [new MetricSeriesViewModel("Log Count", Brushes.DodgerBlue, samples.Select(sample => new MetricPoint(sample.RelativeSeconds, sample.LogCount)).ToArray())], timelineMaximumTimeSeconds)
            ])
        ];
    }

    /// <summary>
    /// Chooses a chart's category label by a fixed priority. An explicit count unit or count title
    /// wins first, then fps, ms and percent, each matched by unit, title or series. Temperature and
    /// memory are then checked by title before the same checks run on the series, then the raw unit
    /// is used, else an empty string. Reordering these checks changes the labels.
    /// </summary>
    private static string ResolveChartCategory(
        string chartTitle,
        IReadOnlyList<MetricSeriesViewModel>? seriesList = null,
        string? semanticUnit = null)
    {
        if (semanticUnit == "count")
        {
            return "count";
        }

        if (MetricSemanticClassifier.IsExplicitCountMetric(chartTitle))
        {
            return "count";
        }

        if (semanticUnit == "fps"
            || MetricSemanticClassifier.HasFpsMeaning(chartTitle)
            || MetricSemanticClassifier.HasFpsMeaning(seriesList ?? []))
        {
            return "fps";
        }

        if (semanticUnit == "ms"
            || MetricSemanticClassifier.HasTimeMeaning(chartTitle)
            || MetricSemanticClassifier.HasTimeMeaning(seriesList ?? []))
        {
            return "ms";
        }

        // Both the % and the percent units map to the % label.
        if (semanticUnit == "%"
            || semanticUnit == "percent"
            || MetricSemanticClassifier.IsPercentMetricKey(chartTitle)
            || MetricSemanticClassifier.IsPercentMetric(seriesList ?? []))
        {
            return "%";
        }

        if (MetricSemanticClassifier.HasTemperatureMeaning(chartTitle))
        {
            return "°C";
        }

        if (MetricSemanticClassifier.IsMemoryMetricKey(chartTitle))
        {
            return "MB";
        }

        if (MetricSemanticClassifier.HasTemperatureMeaning(seriesList ?? []))
        {
            return "°C";
        }

        if (MetricSemanticClassifier.IsMemoryMetric(seriesList ?? []))
        {
            return "MB";
        }

        // A unit that none of the checks above recognise is passed through unchanged as the label.
        if (!string.IsNullOrWhiteSpace(semanticUnit))
        {
            return semanticUnit;
        }

        return "";
    }

    /// <summary>
    /// Fixed Y maximum; null means MaximumValue follows the data instead.
    /// </summary>
    private double? _maxAbsoluteValue;
    /// <summary>
    /// Current threshold; both update methods ignore changes smaller than 0.01.
    /// </summary>
    private double _thresholdValue;
    /// <summary>
    /// Y-axis maximum, set only by the constructor and by UpdateMaximumValue when it is given an
    /// axis value.
    /// </summary>
    private double _axisMaxY;
    /// <summary>
    /// RefreshHoverPresentation assigns this during construction, which is why HoverPresentation
    /// can return it with the null-forgiving operator.
    /// </summary>
    private MetricHoverPresentation? _hoverPresentation;
    /// <summary>
    /// Time at which the hover rows are computed; it defaults to the latest point time and is
    /// reused by every parameterless refresh.
    /// </summary>
    private double _hoverTimeSeconds;

    /// <summary>
    /// Five-argument form: there is no timeline maximum, and the axis maximum is the data span from
    /// AxisMax.
    /// </summary>
    public MetricChartViewModel(string title, string unit, double? maxAbsoluteValue, double thresholdValue, IReadOnlyList<MetricSeriesViewModel> series) : this(title, unit, maxAbsoluteValue, thresholdValue, series, null, AxisMax(series))
    {
    }

    /// <summary>
    /// Baseline-kind form: the threshold is the baseline axis maximum multiplied by
    /// MetricBaselineKind.FrameRate.Value whatever kind is passed, and that same axis maximum is
    /// used for the Y axis.
    /// </summary>
    public MetricChartViewModel(string title, string unit, double? maxAbsoluteValue, MetricBaselineKind baselineKind, IReadOnlyList<MetricSeriesViewModel> series)
        : this(title, unit, maxAbsoluteValue, AxisMax(series, baselineKind) * MetricBaselineKind.FrameRate.Value, series, null, AxisMax(series, baselineKind))
    {
    }

    /// <summary>
    /// Same as the five-argument form, but with a timeline maximum.
    /// </summary>
    public MetricChartViewModel(string title, string unit, double? maxAbsoluteValue, double thresholdValue, IReadOnlyList<MetricSeriesViewModel> series, double timelineMaximumTimeSeconds)
        : this(title, unit, maxAbsoluteValue, thresholdValue, series, timelineMaximumTimeSeconds, AxisMax(series))
    {
    }

    public MetricChartViewModel(string title, string unit, double? maxAbsoluteValue, MetricBaselineKind baselineKind, IReadOnlyList<MetricSeriesViewModel> series, double timelineMaximumTimeSeconds)
        : this(title, unit, maxAbsoluteValue, AxisMax(series, baselineKind) * MetricBaselineKind.FrameRate.Value, series, timelineMaximumTimeSeconds, AxisMax(series, baselineKind))
    {
    }

    /// <summary>
    /// Main constructor, which every other constructor reaches. Series must be set before the hover
    /// time and the hover presentation are computed, since both read it. The hover time starts at
    /// the latest point time across all series, or at 0 when there are no points, and negative
    /// times are floored at 0.
    /// </summary>
    public MetricChartViewModel(string title, string unit, double? maxAbsoluteValue, double thresholdValue, IReadOnlyList<MetricSeriesViewModel> series, double? timelineMaximumTimeSeconds, double axisMaxY)
    {
        Title = title;
        Unit = unit;
        _maxAbsoluteValue = maxAbsoluteValue;
        _thresholdValue = thresholdValue;
        Series = series;
        _hoverTimeSeconds = Math.Max(0, series.SelectMany(item => item.Points).DefaultIfEmpty(new MetricPoint(0, 0)).Max(point => point.TimeSeconds));
        TimelineMaximumTimeSeconds = timelineMaximumTimeSeconds;
        _axisMaxY = axisMaxY;
        RefreshHoverPresentation();
    }

    /// <summary>
    /// Takes an explicit threshold and derives only the axis maximum from the baseline kind.
    /// </summary>
    public MetricChartViewModel(string title, string unit, double? maxAbsoluteValue, double thresholdValue, IReadOnlyList<MetricSeriesViewModel> series, double timelineMaximumTimeSeconds, MetricBaselineKind baselineKind)
        : this(title, unit, maxAbsoluteValue, thresholdValue, series, timelineMaximumTimeSeconds, AxisMax(series, baselineKind))
    {
    }

    public string Title { get; }
    public string Unit { get; }
    public double ThresholdValue => _thresholdValue;
    public IReadOnlyList<MetricSeriesViewModel> Series { get; }
    public double? TimelineMaximumTimeSeconds { get; }

    /// <summary>
    /// Without a fixed maximum, this is the largest point value, at least 1: points of 0.3 and 0.7
    /// give 1, and no points also give 1.
    /// </summary>
    public double MaximumValue => _maxAbsoluteValue is double fixedMaximum
        ? fixedMaximum
        : Math.Max(1d, Series.SelectMany(series => series.Points).DefaultIfEmpty(new MetricPoint(0, 0)).Max(point => point.Value));

    /// <summary>
    /// Only charts with a fixed maximum can reach below zero: with one set, a lowest point of -4
    /// gives -4, while without one the minimum is always 0.
    /// </summary>
    public double MinimumValue => _maxAbsoluteValue is null
        ? 0
        : Math.Min(0, Series.SelectMany(series => series.Points).DefaultIfEmpty(new MetricPoint(0, 0)).Min(point => point.Value));

    public double AxisMaxY => _axisMaxY;

    public MetricHoverPresentation HoverPresentation => _hoverPresentation!;

    /// <summary>
    /// If no presentation exists, falls back to a summary computed directly from the hover time.
    /// </summary>
    public MetricSelectionSummary HoverSummary => _hoverPresentation?.SelectionSummary ?? new MetricSelectionSummary(GetValueAt(_hoverTimeSeconds));

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// A difference smaller than 0.01 counts as no change, so moving from 50 to 50.005 raises
    /// nothing. On a real change the hover presentation is rebuilt at the current hover time, but
    /// no HoverPresentation change is raised.
    /// </summary>
    public void UpdateThreshold(double thresholdValue)
    {
        if (Math.Abs(_thresholdValue - thresholdValue) < 0.01)
        {
            return;
        }

        _thresholdValue = thresholdValue;
        OnPropertyChanged(nameof(ThresholdValue));
        RefreshHoverPresentation();
    }

    /// <summary>
    /// The maximum counts as changed when it switches between null and a value or moves by at least
    /// 0.01; a null axisMaxY keeps the current axis. If anything changed, the maximum and threshold
    /// are stored, the axis only when given, and all four dependent properties are raised together,
    /// even those that did not change.
    /// </summary>
    public void UpdateMaximumValue(double? maxAbsoluteValue, double thresholdValue, double? axisMaxY = null)
    {
        var maximumChanged = _maxAbsoluteValue is null
            ? maxAbsoluteValue is not null
            : maxAbsoluteValue is null || Math.Abs(_maxAbsoluteValue.Value - maxAbsoluteValue.Value) >= 0.01;
        var thresholdChanged = Math.Abs(_thresholdValue - thresholdValue) >= 0.01;
        var axisChanged = axisMaxY is not null && Math.Abs(AxisMaxY - axisMaxY.Value) >= 0.01;
        if (!maximumChanged && !thresholdChanged && !axisChanged)
        {
            return;
        }

        _maxAbsoluteValue = maxAbsoluteValue;
        _thresholdValue = thresholdValue;
        if (axisMaxY is not null)
        {
            _axisMaxY = axisMaxY.Value;
        }

        OnPropertyChanged(nameof(ThresholdValue));
        OnPropertyChanged(nameof(MaximumValue));
        OnPropertyChanged(nameof(MinimumValue));
        OnPropertyChanged(nameof(AxisMaxY));
        RefreshHoverPresentation();
    }

    /// <summary>
    /// Rebuilds the rows for the new time before notifying, so bindings read the updated
    /// presentation.
    /// </summary>
    public void ShowHoverTime(double hoverTimeSeconds)
    {
        RefreshHoverPresentation(hoverTimeSeconds);
        OnPropertyChanged(nameof(HoverPresentation));
        OnPropertyChanged(nameof(HoverSummary));
    }

    /// <summary>
    /// Replaces the presentation with a summary built by the caller but leaves the hover time
    /// unchanged. Any later refresh from a threshold or maximum update therefore rebuilds from the
    /// stored time and discards this summary.
    /// </summary>
    public void ShowHoverSummary(MetricSelectionSummary selectionSummary)
    {
        _hoverPresentation = MetricHoverPresentation.CreatePinned(selectionSummary);
        OnPropertyChanged(nameof(HoverPresentation));
        OnPropertyChanged(nameof(HoverSummary));
    }

    /// <summary>
    /// Resets the hover time to the latest point time, the same default the constructor uses.
    /// </summary>
    public void ClearHover()
    {
        _hoverTimeSeconds = Math.Max(0, Series.SelectMany(item => item.Points).DefaultIfEmpty(new MetricPoint(0, 0)).Max(point => point.TimeSeconds));
        RefreshHoverPresentation();
        OnPropertyChanged(nameof(HoverPresentation));
        OnPropertyChanged(nameof(HoverSummary));
    }

    /// <summary>
    /// Classifies a title in priority order: frame rate first, then frame time or any time meaning,
    /// then count, data-rate or temperature metrics with no baseline. Everything else gets Quality.
    /// </summary>
    private static MetricBaselineKind ResolveMetricBaselineKind(string chartTitle)
    {
        if (MetricSemanticClassifier.HasFrameRateMeaning(chartTitle))
        {
            return MetricBaselineKind.FrameRate;
        }

        if (MetricSemanticClassifier.HasFrameTimeMeaning(chartTitle)
            || MetricSemanticClassifier.HasTimeMeaning(chartTitle))
        {
            return MetricBaselineKind.FrameTime;
        }

        if (MetricSemanticClassifier.IsCountMetricKey(chartTitle)
            || MetricSemanticClassifier.IsDataRateMetricKey(chartTitle)
            || MetricSemanticClassifier.IsTemperatureMetricKey(chartTitle))
        {
            return MetricBaselineKind.None;
        }

        return MetricBaselineKind.Quality;
    }

    /// <summary>
    /// A series name that marks a count, data-rate or temperature metric gets no baseline.
    /// Otherwise the name itself is classified only when it carries a frame-rate or time meaning;
    /// any other name defers to the chart title, so a plain series under a frame-time title gets
    /// FrameTime.
    /// </summary>
    private static MetricBaselineKind ResolveSeriesUnit(
        string chartTitle,
        string key)
    {
        if (MetricSemanticClassifier.IsCountMetricKey(key)
            || MetricSemanticClassifier.IsDataRateMetricKey(key)
            || MetricSemanticClassifier.IsTemperatureMetricKey(key))
        {
            return MetricBaselineKind.None;
        }

        return ResolveMetricBaselineKind(
            MetricSemanticClassifier.HasFrameRateMeaning(key)
                || MetricSemanticClassifier.HasFrameTimeMeaning(key)
                || MetricSemanticClassifier.HasTimeMeaning(key)
                ? key
                : chartTitle);
    }

    /// <summary>
    /// Largest point value with the threshold appended, so the result is never below the threshold:
    /// points of 0.2 and 0.5 with threshold 1 give 1, and a point of 37 gives 37.
    /// </summary>
    private static double ComputeAxisMaximum(IEnumerable<MetricSeriesViewModel> seriesList, double thresholdValue)
    {
        var values = seriesList
            .SelectMany(series => series.Points)
            .Select(point => point.Value)
            .Append(thresholdValue)
            .ToArray();
        return values.Length == 0 ? 0d : values.Max();
    }

    /// <summary>
    /// Span from min(0, lowest value) to the highest value, at least 1. Values 2 to 8 give 8, -5 to
    /// 20 give 25, -10 to -2 give 8, and no values give 1.
    /// </summary>
    private static double AxisMax(IEnumerable<MetricSeriesViewModel> seriesList)
    {
        var values = seriesList.SelectMany(series => series.Points).Select(point => point.Value).ToArray();
        var minimumValue = values.Length == 0 ? 0d : Math.Min(0d, values.Min());
        var maximumValue = values.Length == 0 ? 1d : values.Max();
        return Math.Max(1d, maximumValue - minimumValue);
    }

    /// <summary>
    /// Includes each series' BaselineValue in the maximum, then adds 10% headroom capped at the
    /// kind's ClampMax: with a clamp of 120, a maximum of 100 gives 110 and a maximum of 115 gives
    /// 120. Kind None, or a kind without ClampMax, falls back to the plain data span, which ignores
    /// the baselines.
    /// </summary>
    private static double AxisMax(IEnumerable<MetricSeriesViewModel> seriesList, MetricBaselineKind baselineKind)
    {
        var values = seriesList.SelectMany(series => series.Points).Select(point => point.Value)
            .Concat(seriesList.Select(series => series.BaselineValue))
            .ToArray();
        var maximumValue = values.Length == 0 ? 1d : values.Max();
        if (baselineKind == MetricBaselineKind.None || baselineKind.ClampMax is not double clampMax)
        {
            return AxisMax(seriesList);
        }

        return Math.Min(clampMax, maximumValue * 1.10d);
    }

    private void RefreshHoverPresentation()
    {
        RefreshHoverPresentation(_hoverTimeSeconds);
    }

    /// <summary>
    /// Stores the time first so the parameterless overload and later refreshes reuse it. Rows come
    /// from visible series that have points, in Series order, keeping only those with a value at
    /// this time and a non-empty line window, up to 12 rows.
    /// </summary>
    private void RefreshHoverPresentation(double hoverTimeSeconds)
    {
        _hoverTimeSeconds = hoverTimeSeconds;
        var rows = Series
            .Where(series => series.Points.Count > 0 && series.IsVisible)
            .Select(series => new
            {
                series.Title,
                MarkerShape = (string?)null,
                Marker = (Brush?)series.Brush,
                Value = GetValueAt(hoverTimeSeconds, series),
                Points = MetricHoverLineWindowResolver.ResolveTimeThreshold(series.Points, hoverTimeSeconds)
            })
            .Where(item => item.Value is not null && item.Points.Count > 0)
            .Take(12)
            .ToArray();
        // With no usable row, the presentation holds only the chart-wide value at this time.
        if (rows.Length == 0)
        {
            _hoverPresentation = MetricHoverPresentation.CreatePinned(new MetricSelectionSummary(GetValueAt(hoverTimeSeconds)));
            return;
        }

        // The headline value comes from the first visible series, even if that series produced no
        // row. Value! cannot throw here because rows with a null value were filtered out above.
        var selectionSummary = new MetricSelectionSummary(
            GetValueAt(hoverTimeSeconds, Series.FirstOrDefault(series => series.IsVisible)),
            rows.Select(item => new MetricHoverRow(item.Title, item.MarkerShape, item.Marker, item.Value!.Value, item.Points)).ToArray());
        _hoverPresentation = MetricHoverPresentation.CreatePinned(selectionSummary);
    }

    /// <summary>
    /// Raises the event synchronously for the current subscribers; a null handler means none are
    /// attached.
    /// </summary>
    private void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
