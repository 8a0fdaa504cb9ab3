namespace SessionExport;

internal static partial class SessionExporter
{
    // Chart-value columns are keyed "section/chart/series" (FormatChartTitle).
    private static bool IsMetricKey(string key) => SplitChartColumnKey(key).HasValue;
}
