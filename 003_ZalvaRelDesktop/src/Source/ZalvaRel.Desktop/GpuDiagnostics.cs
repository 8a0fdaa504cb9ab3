/*
 * Thin static wrappers that expose GpuSummaryFormatter's empty-summary text and its summary of a
 * SessionStore, rejecting a null store first.
 */
using JsonContexts;
using ZalvaRel.Application.Sessions;

namespace SessionExport;

internal static class GpuDiagnostics
{
    public static string EmptyGpuCounterDetailsText => GpuSummaryFormatter.EmptyText;

    public static string DescribeSessionStore(SessionStore sessionStore)
    {
        ArgumentNullException.ThrowIfNull(sessionStore);
        return GpuSummaryFormatter.BuildSummaryText(sessionStore);
    }
}
