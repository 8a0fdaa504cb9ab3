/*
 * Builds localized text lines that describe a sample's GPU counters for a session export, and
 * holds no state of its own. FormatSampleDetails checks keyed values in sample.GpuCounters through
 * SampleReportFormatter.IsPositiveValue and yields a state line, an optional toggle line and one
 * line per counter found. GetSampleDetailLines filters, sorts and formats the GpuSemanticCounters
 * list. All text comes from numeric-id lookups in Localizer.Service and
 * ClientInvariantResourceRuntime.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JsonContexts;
using ZalvaRel.Contracts.Messages;
using ZalvaRel.Contracts.Resources;

namespace SessionExport;

internal sealed class SemanticDetailsProvider : ISemanticDetailsFormatter
{
    public string SemanticDetailsTitle => Localizer.Service.Get(211324341);

    public bool IsSemanticName(string name)
    {
        // The match is ordinal and case-sensitive, so a name that differs only in letter case is
        // not accepted.
        return string.Equals(name, ClientInvariantResourceRuntime.Get(1464815649), StringComparison.Ordinal);
    }

    public IEnumerable<string> FormatSampleDetails(SampleNotification sample)
    {
        var counters = sample.GpuCounters;
        // A null or empty map yields no lines. Because this is an iterator, the check runs on the
        // first MoveNext, not when the method is called.
        if (counters == null || counters.Count <= 0)
        {
            yield break;
        }

        var hasFirstCounter = SampleReportFormatter.IsPositiveValue(sample.GpuCounters, ClientInvariantResourceRuntime.Get(1584111188));
        var hasSecondCounter = SampleReportFormatter.IsPositiveValue(sample.GpuCounters, ClientInvariantResourceRuntime.Get(1448246158));
        // If neither counter is positive, nothing is yielded, not even the state line.
        if (!hasFirstCounter && !hasSecondCounter)
        {
            yield break;
        }

        // A third key chooses which of two localized state words is shown.
        var state = SampleReportFormatter.IsPositiveValue(sample.GpuCounters, ClientInvariantResourceRuntime.Get(1675936945))
            ? Localizer.Service.Get(178198786)
            : Localizer.Service.Get(465229682);
        yield return string.Format(
            CultureInfo.CurrentCulture,
            ClientInvariantResourceRuntime.Get(1381791693),
            Localizer.Service.Get(498182567),
            state);

        // These branches are exclusive: if both keys are positive, only the toggle line is
        // produced.
        if (SampleReportFormatter.IsPositiveValue(sample.GpuCounters, ClientInvariantResourceRuntime.Get(1495275254)))
        {
            yield return Localizer.Service.Format(
                165904718,
                new object[] { Localizer.Service.Get(192276083), SampleReportFormatter.DescribeToggle(sample.GpuCounters) });
        }
        else if (SampleReportFormatter.IsPositiveValue(sample.GpuCounters, ClientInvariantResourceRuntime.Get(1592357857)))
        {
            yield return Localizer.Service.Format(
                223854615,
                new object[] { Localizer.Service.Get(192276083) });
        }

        if (hasFirstCounter)
        {
            // Both counter lines share the same format id and differ only in their label. The
            // first counter's line always comes before the second's.
            yield return Localizer.Service.Format(
                403303729,
                new object[] { Localizer.Service.Get(233075426) });
        }

        if (hasSecondCounter)
        {
            yield return Localizer.Service.Format(
                403303729,
                new object[] { Localizer.Service.Get(497821577) });
        }
    }

    public IEnumerable<string> GetSampleDetailLines(SampleNotification sample)
    {
        // A null list gives an empty sequence. Only counters with one of three statuses are kept.
        // They are sorted ordinally by Category, then by DisplayName, so "Zeta" sorts before
        // "alpha".
        return sample.GpuSemanticCounters?
            .Where(counter =>
                string.Equals(counter.Status, ClientInvariantResourceRuntime.Get(1384711574), StringComparison.Ordinal) ||
                string.Equals(counter.Status, ClientInvariantResourceRuntime.Get(1411717185), StringComparison.Ordinal) ||
                string.Equals(counter.Status, ClientInvariantResourceRuntime.Get(1540734165), StringComparison.Ordinal))
            .OrderBy(counter => counter.Category, StringComparer.Ordinal)
            .ThenBy(counter => counter.DisplayName, StringComparer.Ordinal)
            .Select(counter => string.Format(
                CultureInfo.CurrentCulture,
                ClientInvariantResourceRuntime.Get(1381791693),
                SampleReportFormatter.FormatQualified(counter.Category, counter.MetricKey, counter.DisplayName),
                SampleReportFormatter.FormatValue(counter)))
            ?? Array.Empty<string>();
    }

    public string FormatCounterName(GpuSemanticCounter counter)
    {
        // Only the category is returned; the metric key and display name go into
        // GetCounterDescription.
        return counter.Category;
    }

    public string GetCounterDescription(GpuSemanticCounter counter)
    {
        return SampleReportFormatter.FormatDisplay(counter.MetricKey, counter.DisplayName);
    }

    public bool IsKnownSemanticName(string name)
    {
        // Unlike IsSemanticName, this accepts either of two names, each compared ordinally.
        return string.Equals(name, ClientInvariantResourceRuntime.Get(1632413544), StringComparison.Ordinal) ||
               string.Equals(name, ClientInvariantResourceRuntime.Get(1333985761), StringComparison.Ordinal);
    }
}
