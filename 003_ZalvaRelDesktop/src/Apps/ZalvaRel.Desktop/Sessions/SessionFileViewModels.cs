/*
 * Turns an exported session package into an upload request. Build asks the chart view model for
 * sections and flattens every non-empty chart series into a numbered list of metric keys, plus a
 * table of values ordered by time. It then copies raw frame-time samples and picks labels and
 * summary figures, using fallback sources where needed. ResolveSceneName, ResolvePlatformLabel,
 * AverageOrNull and MaxOrNull are helpers that Build calls. UploadRecord only holds an id and an
 * upload time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using JsonContexts;
using ZalvaRel.Application.Sessions;
using ZalvaRel.Contracts.Devices;
using ZalvaRel.Contracts.Resources;
using ZalvaRel.Desktop;

namespace SessionExport;

internal sealed class UploadRecord
{
    public Guid Id
    {
        get;
        set;
    }

    public DateTimeOffset UploadedAt
    {
        get;
        set;
    }
}

internal static class SessionReportBuilder
{
    public static SessionUploadRequest Build(
        SessionExportPackage package,
        DevicePlatform platform,
        string filePath,
        string? deviceName)
    {
        ArgumentNullException.ThrowIfNull(package);
        var metricSeries = new List<MetricKey>();
        // Keys are formatted series titles, compared ordinally. Each new title gets the next dense
        // index from 0, so an index always equals its entry's position in metricSeries.
        var sectionIndexMap = new Dictionary<string, int>(StringComparer.Ordinal);

        // Sorted by time, so the rows come out in ascending time order. Points from different
        // series at the same time share one inner dictionary keyed by series index.
        var metricTimeBySeriesIndex = new SortedDictionary<double,
Dictionary<int, double>>();

        var metrics = SessionMetricsBuilder.Build(
            package.Timeline);
        var sections = MetricChartViewModel.BuildSections(
            package.Timeline,
            platform,
            null);
        foreach (var section in sections)
        {
            foreach (var chart in section.Charts)
            {
                foreach (var series in chart.Series)
                {
                    // Empty series are skipped before an index is assigned, so they never appear
                    // in metricSeries.
                    if (series.Points.Count == 0)
                    {
                        continue;
                    }

                    var contractSeriesName =
               SessionExporter.FormatChartTitle(section.Title, chart.Title, series.Name);
                    // Series from different charts that format to the same title share one index.
                    // A later point at the same time overwrites an earlier value.
                    if (!sectionIndexMap.TryGetValue(
                        contractSeriesName,
                        out var contractMetricSeriesIndex))
                    {
                        // For example, the first unseen title gets 0 (map count 0), the second
                        // gets 1, and so on.
                        contractMetricSeriesIndex = sectionIndexMap.Count;
                        sectionIndexMap[contractSeriesName] =
                  contractMetricSeriesIndex;
                        metricSeries.Add(new MetricKey(
                    contractMetricSeriesIndex,
                    contractSeriesName,
                    section.Title,
                    chart.Title,
                    series.Name,
                    string.IsNullOrWhiteSpace(series.ValueUnit) ? null : series.ValueUnit));
                    }

                    foreach (var point in series.Points)
                    {
                        // Non-finite values are dropped; a time made only of such values never
                        // gets a row.
                        if (double.IsNaN(point.Value)
                            || double.IsInfinity(point.Value))
                        {
                            continue;
                        }

                        if (!metricTimeBySeriesIndex.TryGetValue(
                            point.TimeSeconds,
                            out var valuesBySeries))
                        {
                            valuesBySeries = new Dictionary<int, double>();
                            metricTimeBySeriesIndex[point.TimeSeconds] = valuesBySeries;
                        }

                        valuesBySeries[contractMetricSeriesIndex] = point.Value;
                    }
                }
            }
        }

        // There is one snapshot per distinct time. Values holds only the series that had a finite
        // point at that time.
        var rows = metricTimeBySeriesIndex
            .Select(entry => new MetricSnapshot(entry.Key, entry.Value))
            .ToArray();
        // Only samples with a non-empty frame-time list become rows; their values are copied with
        // a fixed scale of 10.
        var frameRows = package.Timeline.Samples
            .Where(sample => sample.Sample.FrameTimesMsX10 is
            {
                Count: > 0,
            })
            .Select(sample => new FrameTimeSample(
                sample.RelativeSeconds,
                10,
                sample.Sample.FrameTimesMsX10!.ToArray()))
            .ToArray();

        var resolvedSceneName = ResolveSceneName(package, filePath);
        var targetPackage = package.TargetPackage;
        var sceneName = package.SceneName;
        var platformLabel = ResolvePlatformLabel(platform);
        // Device fields prefer package metadata and fall back to the capability record; either may
        // leave null.
        var systemVersion = package.Metadata?.Device?.SystemVersion
            ?? package.Capability?.AndroidVersion;
        var appVersion = package.Metadata?.App?.Version;
        var exportedDeviceName = package.Metadata?.Device?.DeviceName
            ?? deviceName;
        var deviceId = package.Metadata?.Device?.DeviceId
            ?? package.Capability?.DeviceId;
        var gpuModel = package.Metadata?.Device?.GpuModel
            ?? package.Capability?.GpuModel;
        // Duration is the largest relative time, or 0 when there are no samples.
        var durationSeconds = package.Timeline.Samples
            .Select(sample => sample.RelativeSeconds)
            .DefaultIfEmpty(0)
            .Max();
        var sampleCount = package.Timeline.Samples.Count;
        // Each summary prefers the metric fetched by a resource-string key. Otherwise it is
        // computed from samples, ignoring zero and negative values. For example, fps of 0, 30 and
        // 60 give 45; if all are 0 the result is null.
        double? averageFps =
            metrics.GetValue(ClientInvariantResourceRuntime.Get(1415259862))
            ?? package.Timeline.Samples
                .Select(sample => sample.Fps)
                .Where(value => value > 0)
                .AverageOrNull();
        double? peakMemory =
            metrics.GetValue(ClientInvariantResourceRuntime.Get(1623145970))
            ?? package.Timeline.Samples
                .Select(sample => sample.MemoryPssMb)
                .Where(value => value > 0)
                .MaxOrNull();
        double? averageCpu =
            metrics.GetValue(ClientInvariantResourceRuntime.Get(1352197920))
            ?? package.Timeline.Samples
                .Select(sample => sample.ProcessCpuPercent)
                .Where(value => value > 0)
                .AverageOrNull();
        // Jank rate has no sample fallback and may be null.
        double? jankRate =
            metrics.GetValue(ClientInvariantResourceRuntime.Get(1335307304));

        return new SessionUploadRequest(
            resolvedSceneName,
            targetPackage,
            sceneName,
            platformLabel,
            systemVersion,
            appVersion,
            exportedDeviceName,
            deviceId,
            gpuModel,
            durationSeconds,
            sampleCount,
            averageFps,
            peakMemory,
            averageCpu,
            jankRate,
            package.ExportedAt,
            metricSeries,
            rows,
            frameRows,
            metrics,
            package.Metadata);
    }

    /// <summary>
    /// Priority order: the trimmed package scene name, then the file name without extension, then a
    /// resource template formatted with the export time in the current culture.
    /// </summary>
    private static string ResolveSceneName(
        SessionExportPackage package,
        string filePath)
    {
        if (!string.IsNullOrWhiteSpace(package.SceneName))
        {
            return package.SceneName.Trim();
        }

        if (!string.IsNullOrWhiteSpace(filePath))
        {
            return Path.GetFileNameWithoutExtension(filePath);
        }

        return string.Format(
            CultureInfo.CurrentCulture,
            ClientInvariantResourceRuntime.Get(1547313987),
            package.ExportedAt);
    }

    /// <summary>
    /// Only iOS and Android map to resource labels; any other value uses the enum name.
    /// </summary>
    private static string ResolvePlatformLabel(DevicePlatform platform)
        => platform switch
        {
            DevicePlatform.Ios => ClientInvariantResourceRuntime.Get(1461207353),
            DevicePlatform.Android => ClientInvariantResourceRuntime.Get(1490253388),
            _ => platform.ToString(),
        };

    private static double? AverageOrNull(this IEnumerable<double> values)
    {
        // Materialising first lets an empty input return null instead of letting Average or Max
        // throw.
        var array = values.ToArray();
        if (array.Length != 0)
        {
            return array.Average();
        }

        return null;
    }

    private static double? MaxOrNull(this IEnumerable<double> values)
    {
        var array = values.ToArray();
        if (array.Length != 0)
        {
            return array.Max();
        }

        return null;
    }
}

internal sealed record MetricSnapshot(
    double RelativeSeconds,
    IReadOnlyDictionary<int, double> Values);

internal sealed record FrameTimeSample(
    double RelativeSeconds,
    int Scale,
    IReadOnlyList<short> Values);
