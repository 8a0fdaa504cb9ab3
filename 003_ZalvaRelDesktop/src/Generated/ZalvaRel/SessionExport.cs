/*
 * Supplies semantic-counter formatting: a localized title, the counter's category as its name, a
 * description built from its metric key and display name, and sample lines taken from
 * SampleReportFormatter.
 */
namespace SessionExport
{
    using System.Collections.Generic;

    using JsonContexts;
    using ZalvaRel.Contracts.Messages;

    internal sealed class SemanticCounterDescriptor : ISemanticDetailsFormatter
    {
        public string SemanticDetailsTitle => Localizer.Service.Get(211324341);

        /// <summary>
        /// Matches every vendor string, while IsKnownSemanticName below matches none.
        /// </summary>
        public bool IsSemanticName(string gpuVendor) => true;

        public IEnumerable<string> FormatSampleDetails(SampleNotification sample)
        {
            // Returns an empty sequence; ordered lines come from GetSampleDetailLines.
            return [];
        }

        public IEnumerable<string> GetSampleDetailLines(SampleNotification sample) => SampleReportFormatter.EnumerateOrderedLines(sample);

        public string FormatCounterName(GpuSemanticCounter counter) => counter.Category;

        public string GetCounterDescription(GpuSemanticCounter counter) => SampleReportFormatter.FormatDisplay(counter.MetricKey, counter.DisplayName);

        public bool IsKnownSemanticName(string gpuVendor) => false;
    }
}
