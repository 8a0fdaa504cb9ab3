/*
 * Turns a PhaseSnapshot into a localized title and detail text. The title is picked from the
 * snapshot's Phase, with one fallback string for any value not listed. The detail holds up to two
 * entries, one naming the pending sources and one naming the skipped sources, each source turned
 * into text by Label. A snapshot whose lists are both empty yields an empty detail string.
 */
using System;
using System.Globalization;
using System.Linq;
using App.Resources;

namespace JsonContexts;

internal static class StatusFormatter
{
    public static (string Title, string Detail) Describe(PhaseSnapshot state)
    {
        // Only the snapshot itself is null-checked; its two lists are read through Count directly,
        // so both must be set.
        ArgumentNullException.ThrowIfNull(state);

        var title = state.Phase switch
        {
            GpuMetricKind.Fps => Localizer.Service.Get(1604150899),
            GpuMetricKind.Latency => Localizer.Service.Get(1587773371),
            GpuMetricKind.Utilization => Localizer.Service.Get(1388319780),
            GpuMetricKind.Temperature => Localizer.Service.Get(1372107045),
            GpuMetricKind.Power => Localizer.Service.Get(1378749397),
            GpuMetricKind.Clock => Localizer.Service.Get(1518560423),
            GpuMetricKind.Memory => Localizer.Service.Get(1528398454),
            GpuMetricKind.Bandwidth => Localizer.Service.Get(1656930436),
            GpuMetricKind.Frames => Localizer.Service.Get(1679261602),
            GpuMetricKind.Shaders => Localizer.Service.Get(1450005195),
            GpuMetricKind.Textures => Localizer.Service.Get(1385653762),
            _ => Localizer.Service.Get(446058416)
        };

        var details = new System.Collections.Generic.List<string>();
        // Each non-empty list becomes one formatted entry with its labels joined by the first
        // StringTable separator, so Cpu and Disk give a single entry naming both.
        if (state.PendingMetrics.Count > 0)
        {
            details.Add(string.Format(
                CultureInfo.CurrentCulture,
                Localizer.Service.Get(1502002571),
                string.Join(StringTable.ResourceString312(), state.PendingMetrics.Select(Label))));
        }

        if (state.SkippedMetrics.Count > 0)
        {
            details.Add(string.Format(
                CultureInfo.CurrentCulture,
                Localizer.Service.Get(1490038641),
                string.Join(StringTable.ResourceString312(), state.SkippedMetrics.Select(Label))));
        }

        // Entries are joined with a second separator; with only one entry, no separator appears.
        return (title, string.Join(StringTable.ResourceString313(), details));
    }

    /// <summary>
    /// Listed sources get a localized label; any other value falls back to its enum name, so it
    /// still shows readable text.
    /// </summary>
    private static string Label(SampleSource metric)
    {
        return metric switch
        {
            SampleSource.Cpu => Localizer.Service.Get(152220873),
            SampleSource.Gpu => Localizer.Service.Get(264861619),
            SampleSource.Memory => Localizer.Service.Get(132064599),
            SampleSource.Disk => Localizer.Service.Get(226116067),
            SampleSource.Network => Localizer.Service.Get(335190244),
            SampleSource.Custom => Localizer.Service.Get(1494184608),
            _ => metric.ToString()
        };
    }
}
