/*
 * Turns a recorded session timeline into grouped chart view models, using two static builders that
 * follow the same steps. Each builder reads the timeline's samples into a local and finds the
 * largest relative time. It then builds one series per metric by pairing a label, a fixed color, a
 * per-sample reader and a unit, and places those series into five titled sections of charts. Every
 * chart in one build is given the same largest time value. The section list, the samples and that
 * value go to MergeChartSections together with a platform value and the caller's extra semantic
 * groups, and that call's result is what each builder returns.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Media;
using App.Resources;
using JsonContexts;
using ZalvaRel.Application.Sessions;
using ZalvaRel.Contracts.Devices;
using ZalvaRel.Contracts.Resources;

namespace ZalvaRel.Desktop;

public sealed partial class MetricChartViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Builds the sections for DevicePlatform.Android. Besides the single-value series it uses the
    /// collections from CreateCpuCoreSeries, BuildCpuFrequencySeries, BuildMemoryPssSeries and
    /// BuildMemoryDetailSeries, each as a chart of its own. It keeps no state between calls, so the
    /// result depends only on the timeline and the extra groups passed in.
    /// </summary>
    private static IReadOnlyList<MetricChartSectionViewModel> BuildPrimaryChartSections(
        SessionTimeline timeline,
        IReadOnlyList<SemanticMetricGroup> additionalSemanticGroups)
    {
        // timeline.Samples is read once into this local and then passed to every series call
        // below.
        var samples = timeline.Samples;
        // DefaultIfEmpty(0d) keeps Max from throwing on an empty sample list, so an empty timeline
        // gives a span of 0. With samples at 0, 1.5 and 3.0 seconds the span is 3.0, and that one
        // value is handed to every chart built below.
        var maxSeconds = samples.Select(sample => sample.RelativeSeconds).DefaultIfEmpty(0d).Max();
        // Each CreateMemorySeries call gets a display label, a fixed RGB color, the samples, a
        // selector that picks one property from each sample, and a unit string. The same unit id
        // is reused wherever series share a unit, as for the two CPU percentages and the four
        // memory sizes.
        var fps = CreateMemorySeries(ClientTextResourceRuntime.GetSourceText(339572279), Color.FromRgb(58, 125, 255), samples, sample => sample.Fps, ClientInvariantResourceRuntime.Get(1335118645));
        var frameTime = CreateMemorySeries(ClientTextResourceRuntime.GetSourceText(228186842), Color.FromRgb(126, 87, 194), samples, sample => sample.FrameTimeMs, ClientInvariantResourceRuntime.Get(1603784636));
        // The three jank percentage series come from one CreateFrameStatSeries call and are
        // unpacked by position, so the order of the names here has to match the order of the tuple
        // it returns.
        var (largeJankPercent, smallJankPercent, bigJankPercent) = CreateFrameStatSeries(samples);
        var processCpu = CreateMemorySeries(ClientTextResourceRuntime.GetSourceText(201551624), Color.FromRgb(209, 27, 34), samples, sample => sample.ProcessCpuPercent, ClientInvariantResourceRuntime.Get(1570828565));
        var deviceCpu = CreateMemorySeries(ClientTextResourceRuntime.GetSourceText(311520116), Color.FromRgb(35, 57, 72), samples, sample => sample.DeviceCpuPercent, ClientInvariantResourceRuntime.Get(1570828565));
        // CPU temperature, available memory and GPU temperature go through
        // CreateNonZeroMetricSeries rather than CreateMemorySeries, so any handling that differs
        // between those two methods applies only to these three readings.
        var cpuTemp = CreateNonZeroMetricSeries(ClientTextResourceRuntime.GetSourceText(272384766), Color.FromRgb(225, 129, 88), samples, sample => sample.CpuTemperatureCelsius, ClientInvariantResourceRuntime.Get(1615792758));
        var memPss = CreateMemorySeries(ClientTextResourceRuntime.GetSourceText(424622276), Color.FromRgb(83, 111, 182), samples, sample => sample.MemoryPssMb, ClientInvariantResourceRuntime.Get(1699620707));
        var memUss = CreateMemorySeries(ClientTextResourceRuntime.GetSourceText(139660400), Color.FromRgb(106, 153, 78), samples, sample => sample.MemoryUssMb, ClientInvariantResourceRuntime.Get(1699620707));
        var memSwap = CreateMemorySeries(ClientTextResourceRuntime.GetSourceText(252529019), Color.FromRgb(245, 188, 83), samples, sample => sample.MemorySwapMb, ClientInvariantResourceRuntime.Get(1699620707));
        var memVirtual = CreateMemorySeries(ClientTextResourceRuntime.GetSourceText(441841943), Color.FromRgb(239, 91, 91), samples, sample => sample.MemoryVirtualMb, ClientInvariantResourceRuntime.Get(1699620707));
        var available = CreateNonZeroMetricSeries(ClientTextResourceRuntime.GetSourceText(100383588), Color.FromRgb(69, 154, 163), samples, sample => sample.MemoryAvailableMb, ClientInvariantResourceRuntime.Get(1699620707));
        var txRate = CreateMemorySeries(ClientTextResourceRuntime.GetSourceText(371298710), Color.FromRgb(209, 27, 34), samples, sample => sample.NetworkSendKbPerSecond, ClientInvariantResourceRuntime.Get(1683629520));
        var rxRate = CreateMemorySeries(ClientTextResourceRuntime.GetSourceText(109340384), Color.FromRgb(35, 57, 72), samples, sample => sample.NetworkReceiveKbPerSecond, ClientInvariantResourceRuntime.Get(1683629520));
        // GPU usage and frequency take their labels from ClientInvariantResourceRuntime.Get rather
        // than GetSourceText, unlike the other labels in this method.
        var gpuUsage = CreateMemorySeries(ClientInvariantResourceRuntime.Get(1396788917), Color.FromRgb(209, 27, 34), samples, sample => sample.GpuUsagePercent, ClientInvariantResourceRuntime.Get(1570828565));
        var gpuFreq = CreateMemorySeries(ClientInvariantResourceRuntime.Get(1658748882), Color.FromRgb(35, 57, 72), samples, sample => sample.GpuFrequencyMhz, ClientInvariantResourceRuntime.Get(1492517599));
        var gpuTemp = CreateNonZeroMetricSeries(ClientTextResourceRuntime.GetSourceText(453471303), Color.FromRgb(69, 154, 163), samples, sample => sample.GpuTemperatureCelsius, ClientInvariantResourceRuntime.Get(1615792758));
        // These helpers return whole series collections rather than one series. The frequency, PSS
        // and detail collections also feed ComputeAxisMaximum to set their own chart's upper
        // bound.
        var cpuCoreSeries = CreateCpuCoreSeries(samples);
        var cpuFrequencySeries = BuildCpuFrequencySeries(samples);
        var memoryPssSeries = BuildMemoryPssSeries(samples);
        var memoryDetailSeries = BuildMemoryDetailSeries(samples);
        // Sections and charts are listed in the order given here. The frame chart combines five
        // series of different units, so it has an empty unit and a fixed 0 to 75 range, and both
        // CPU usage charts are fixed at 0 to 100. Every other chart takes its upper bound from
        // ComputeAxisMaximum, given its series and a per-chart number (1, 80, 100, 128 or 256).
        // For example, the first memory chart passes PSS, USS and swap with 256, and the same
        // three series also form its series list.
        var chartSectionDefinitions = new List<MetricChartSectionViewModel>
        {
            new(ClientTextResourceRuntime.GetSourceText(263255195), new[]
            {
                new MetricChartViewModel(ClientTextResourceRuntime.GetSourceText(152220873), string.Empty, 0, 75, new[] { fps, frameTime, largeJankPercent, smallJankPercent, bigJankPercent }, maxSeconds),
            }),
            new(ClientTextResourceRuntime.GetSourceText(285362763), new[]
            {
                new MetricChartViewModel(ClientTextResourceRuntime.GetSourceText(165618468), ClientInvariantResourceRuntime.Get(1570828565), 0, 100, new[] { processCpu, deviceCpu }, maxSeconds),
                new MetricChartViewModel(ClientTextResourceRuntime.GetSourceText(132064599), ClientInvariantResourceRuntime.Get(1570828565), 0, 100, cpuCoreSeries, maxSeconds),
                new MetricChartViewModel(ClientTextResourceRuntime.GetSourceText(226116067), ClientInvariantResourceRuntime.Get(1429789112), 0, ComputeAxisMaximum(cpuFrequencySeries, 1), cpuFrequencySeries, maxSeconds),
            }),
            new(ClientTextResourceRuntime.GetSourceText(367610796), new[]
            {
                new MetricChartViewModel(ClientTextResourceRuntime.GetSourceText(190282690), ClientInvariantResourceRuntime.Get(1422053041), 0, ComputeAxisMaximum(new[] { memPss, memUss, memSwap }, 256), new[] { memPss, memUss, memSwap }, maxSeconds),
                new MetricChartViewModel(ClientTextResourceRuntime.GetSourceText(279454537), ClientInvariantResourceRuntime.Get(1422053041), 0, ComputeAxisMaximum(new[] { memVirtual, available }, 256), new[] { memVirtual, available }, maxSeconds),
                new MetricChartViewModel(ClientTextResourceRuntime.GetSourceText(170883704), ClientInvariantResourceRuntime.Get(1422053041), 0, ComputeAxisMaximum(memoryPssSeries, 128), memoryPssSeries, maxSeconds),
                new MetricChartViewModel(ClientTextResourceRuntime.GetSourceText(385137583), ClientInvariantResourceRuntime.Get(1422053041), 0, ComputeAxisMaximum(memoryDetailSeries, 128), memoryDetailSeries, maxSeconds),
            }),
            new(ClientTextResourceRuntime.GetSourceText(211340585), new[]
            {
                new MetricChartViewModel(ClientTextResourceRuntime.GetSourceText(127702920), ClientInvariantResourceRuntime.Get(1459034929), 0, ComputeAxisMaximum(new[] { txRate, rxRate }, 1), new[] { txRate, rxRate }, maxSeconds),
            }),
            new(ClientTextResourceRuntime.GetSourceText(256677188), new[]
            {
                new MetricChartViewModel(ClientTextResourceRuntime.GetSourceText(229566445), ClientInvariantResourceRuntime.Get(1458533630), 0, ComputeAxisMaximum(new[] { gpuUsage, gpuFreq }, 100), new[] { gpuUsage, gpuFreq }, maxSeconds),
                new MetricChartViewModel(ClientTextResourceRuntime.GetSourceText(330682898), ClientInvariantResourceRuntime.Get(1535105927), 0, ComputeAxisMaximum(new[] { cpuTemp, gpuTemp }, 80), new[] { cpuTemp, gpuTemp }, maxSeconds),
            }),
        };

        // Besides the samples, the span and the sections, the only inputs are the platform
        // argument and the extra semantic groups; what is added to or changed in the sections is
        // decided inside MergeChartSections.
        return MergeChartSections(samples, maxSeconds, chartSectionDefinitions, DevicePlatform.Android, additionalSemanticGroups);
    }

    /// <summary>
    /// Builds the sections for DevicePlatform.iOS under the same five section titles as the builder
    /// above, reusing their resource ids, but with a different chart set. It adds disk read and
    /// write beside the frame chart, wakeups and context switches beside CPU usage, RSS and native
    /// memory, and battery temperature with thermal status. It has no CPU frequency or component
    /// PSS charts.
    /// </summary>
    private static IReadOnlyList<MetricChartSectionViewModel> BuildSecondaryChartSections(
        SessionTimeline timeline,
        IReadOnlyList<SemanticMetricGroup> additionalSemanticGroups)
    {
        var samples = timeline.Samples;
        // The span is computed the same way as above, so an empty timeline again yields 0 rather
        // than an exception.
        var maxSeconds = samples.Select(sample => sample.RelativeSeconds).DefaultIfEmpty(0d).Max();
        // Frame rate and frame time come from dedicated CreateFpsSeries and CreateFrameTimeSeries
        // calls that take no selector. The fps label id matches the builder above, while the frame
        // time label id differs.
        var fps = CreateFpsSeries(ClientTextResourceRuntime.GetSourceText(339572279), Color.FromRgb(58, 125, 255), samples, ClientInvariantResourceRuntime.Get(1335118645));
        var frameTime = CreateFrameTimeSeries(ClientTextResourceRuntime.GetSourceText(215152314), Color.FromRgb(126, 87, 194), samples, ClientInvariantResourceRuntime.Get(1603784636));
        var (largeJankPercent, smallJankPercent, bigJankPercent) = CreateFrameStatSeries(samples);
        var processCpu = CreateMemorySeries(ClientTextResourceRuntime.GetSourceText(307066162), Color.FromRgb(209, 27, 34), samples, sample => sample.ProcessCpuPercent, ClientInvariantResourceRuntime.Get(1570828565));
        var deviceCpu = CreateMemorySeries(ClientTextResourceRuntime.GetSourceText(101920412), Color.FromRgb(35, 57, 72), samples, sample => sample.DeviceCpuPercent, ClientInvariantResourceRuntime.Get(1570828565));
        // CreateSeriesWithFallback receives two readers for each metric: a Try-style reader
        // method, passed as a method group such as TryReadIntAsMebibytesB, and a selector on a
        // sample property. Each memory metric names its own reader variant together with the
        // matching property.
        var memPss = CreateSeriesWithFallback(ClientTextResourceRuntime.GetSourceText(491125056), Color.FromRgb(83, 111, 182), samples, TryReadIntAsMebibytesB, sample => sample.MemoryPssMb, ClientInvariantResourceRuntime.Get(1699620707));
        var memRss = CreateSeriesWithFallback(ClientTextResourceRuntime.GetSourceText(245380142), Color.FromRgb(35, 57, 72), samples, TryReadIntAsMebibytesC, sample => sample.MemoryRssMb, ClientInvariantResourceRuntime.Get(1699620707));
        var memUss = CreateSeriesWithFallback(ClientTextResourceRuntime.GetSourceText(356006019), Color.FromRgb(245, 188, 83), samples, TryReadIntAsMebibytesF, sample => sample.MemoryUssMb, ClientInvariantResourceRuntime.Get(1699620707));
        var memSwap = CreateSeriesWithFallback(ClientTextResourceRuntime.GetSourceText(252109823), Color.FromRgb(185, 80, 126), samples, TryReadIntAsMebibytesD, sample => sample.MemorySwapMb, ClientInvariantResourceRuntime.Get(1699620707));
        var memNative = CreateSeriesWithFallback(ClientTextResourceRuntime.GetSourceText(382074109), Color.FromRgb(106, 153, 78), samples, TryReadIntAsMebibytes, sample => sample.MemoryNativeMb, ClientInvariantResourceRuntime.Get(1699620707));
        var memVirtual = CreateSeriesWithFallback(ClientTextResourceRuntime.GetSourceText(173310169), Color.FromRgb(239, 91, 91), samples, TryReadIntAsMebibytesE, sample => sample.MemoryVirtualMb, ClientInvariantResourceRuntime.Get(1699620707));
        var txRate = CreateMemorySeries(ClientTextResourceRuntime.GetSourceText(371298710), Color.FromRgb(209, 27, 34), samples, sample => sample.NetworkSendKbPerSecond, ClientInvariantResourceRuntime.Get(1683629520));
        var rxRate = CreateMemorySeries(ClientTextResourceRuntime.GetSourceText(109340384), Color.FromRgb(35, 57, 72), samples, sample => sample.NetworkReceiveKbPerSecond, ClientInvariantResourceRuntime.Get(1683629520));
        var diskRead = CreateMemorySeries(ClientTextResourceRuntime.GetSourceText(267702729), Color.FromRgb(83, 111, 182), samples, sample => sample.DiskReadBytesPerSecond, ClientInvariantResourceRuntime.Get(1467308493));
        var diskWrite = CreateMemorySeries(ClientTextResourceRuntime.GetSourceText(101795513), Color.FromRgb(245, 188, 83), samples, sample => sample.DiskWriteBytesPerSecond, ClientInvariantResourceRuntime.Get(1467308493));
        // Wakeups, context switches and thermal status take their unit from
        // StringTable.ResourceString377 rather than ClientInvariantResourceRuntime. Battery
        // temperature reads through SampleMetricReader.TryGetBatteryTemperature and uses the same
        // unit id as the temperature series in the builder above.
        var wakeups = CreateSeriesWithFallback(ClientTextResourceRuntime.GetSourceText(250103934), Color.FromRgb(83, 111, 182), samples, TryReadLongValue, sample => sample.Wakeups, StringTable.ResourceString377());
        var contextSwitches = CreateSeriesWithFallback(ClientTextResourceRuntime.GetSourceText(200859943), Color.FromRgb(245, 188, 83), samples, TryReadLongSecondary, sample => sample.ContextSwitches, StringTable.ResourceString377());
        var batteryTemp = CreateSeriesWithFallback(ClientTextResourceRuntime.GetSourceText(116549956), Color.FromRgb(246, 141, 108), samples, SampleMetricReader.TryGetBatteryTemperature, sample => sample.BatteryTemperatureCelsius, ClientInvariantResourceRuntime.Get(1615792758));
        var thermalStatus = CreateSeriesWithFallback(ClientTextResourceRuntime.GetSourceText(310307800), Color.FromRgb(69, 154, 163), samples, TryReadIntValue, sample => sample.ThermalStatus, StringTable.ResourceString377());
        var gpuUsage = CreateMemorySeries(ClientTextResourceRuntime.GetSourceText(221235510), Color.FromRgb(209, 27, 34), samples, sample => sample.GpuUsagePercent, ClientInvariantResourceRuntime.Get(1570828565));
        // BuildCpuUsageSeries fills the same titled CPU chart that CreateCpuCoreSeries fills in
        // the builder above.
        var cpuUsageSeries = BuildCpuUsageSeries(samples);
        // Battery temperature and thermal status share one chart whose upper bound is computed
        // with the number 4, and GPU usage is charted alone with 100. The frame, CPU usage and
        // network charts keep the same titles, units and ranges as in the builder above.
        var chartSectionDefinitions = new List<MetricChartSectionViewModel>
        {
            new(ClientTextResourceRuntime.GetSourceText(263255195), new[]
            {
                new MetricChartViewModel(ClientTextResourceRuntime.GetSourceText(152220873), string.Empty, 0, 75, new[] { fps, frameTime, largeJankPercent, smallJankPercent, bigJankPercent }, maxSeconds),
                new MetricChartViewModel(ClientTextResourceRuntime.GetSourceText(328415610), ClientInvariantResourceRuntime.Get(1512012167), 0, ComputeAxisMaximum(new[] { diskRead, diskWrite }, 1), new[] { diskRead, diskWrite }, maxSeconds),
            }),
            new(ClientTextResourceRuntime.GetSourceText(285362763), new[]
            {
                new MetricChartViewModel(ClientTextResourceRuntime.GetSourceText(165618468), ClientInvariantResourceRuntime.Get(1570828565), 0, 100, new[] { processCpu, deviceCpu }, maxSeconds),
                new MetricChartViewModel(ClientTextResourceRuntime.GetSourceText(132064599), ClientInvariantResourceRuntime.Get(1570828565), 0, 100, cpuUsageSeries, maxSeconds),
                new MetricChartViewModel(ClientTextResourceRuntime.GetSourceText(129596558), ClientInvariantResourceRuntime.Get(1542690467), 0, ComputeAxisMaximum(new[] { wakeups, contextSwitches }, 1), new[] { wakeups, contextSwitches }, maxSeconds),
            }),
            new(ClientTextResourceRuntime.GetSourceText(367610796), new[]
            {
                new MetricChartViewModel(ClientTextResourceRuntime.GetSourceText(190282690), ClientInvariantResourceRuntime.Get(1422053041), 0, ComputeAxisMaximum(new[] { memPss, memUss, memSwap }, 256), new[] { memPss, memUss, memSwap }, maxSeconds),
                new MetricChartViewModel(ClientTextResourceRuntime.GetSourceText(385137583), ClientInvariantResourceRuntime.Get(1422053041), 0, ComputeAxisMaximum(new[] { memRss, memNative }, 256), new[] { memRss, memNative }, maxSeconds),
                new MetricChartViewModel(ClientTextResourceRuntime.GetSourceText(279454537), ClientInvariantResourceRuntime.Get(1422053041), 0, ComputeAxisMaximum(new[] { memVirtual }, 256), new[] { memVirtual }, maxSeconds),
            }),
            new(ClientTextResourceRuntime.GetSourceText(211340585), new[]
            {
                new MetricChartViewModel(ClientTextResourceRuntime.GetSourceText(127702920), ClientInvariantResourceRuntime.Get(1459034929), 0, ComputeAxisMaximum(new[] { txRate, rxRate }, 1), new[] { txRate, rxRate }, maxSeconds),
            }),
            new(ClientTextResourceRuntime.GetSourceText(256677188), new[]
            {
                new MetricChartViewModel(ClientTextResourceRuntime.GetSourceText(229566445), ClientInvariantResourceRuntime.Get(1570828565), 0, ComputeAxisMaximum(new[] { gpuUsage }, 100), new[] { gpuUsage }, maxSeconds),
                new MetricChartViewModel(ClientTextResourceRuntime.GetSourceText(243596548), ClientInvariantResourceRuntime.Get(1518818733), 0, ComputeAxisMaximum(new[] { batteryTemp, thermalStatus }, 4), new[] { batteryTemp, thermalStatus }, maxSeconds),
            }),
        };

        // This final step matches the one above except that the platform argument is
        // DevicePlatform.iOS.
        return MergeChartSections(samples, maxSeconds, chartSectionDefinitions, DevicePlatform.iOS, additionalSemanticGroups);
    }
}
