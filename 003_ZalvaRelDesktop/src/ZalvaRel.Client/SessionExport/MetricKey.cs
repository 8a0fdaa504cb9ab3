/*
 * Immutable record holding one metric's id, key, two group levels, display name and unit.
 */
namespace SessionExport
{
    internal sealed record MetricKey(int Id, string Key, string GroupLevel1, string GroupLevel2, string DisplayName, string Unit);
}
