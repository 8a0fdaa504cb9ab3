/*
 * Contract for turning SampleNotification and GpuSemanticCounter values into display text: a
 * title, detail lines for each sample, counter names and descriptions, and two checks on names.
 */
using System.Collections.Generic;
using ZalvaRel.Contracts.Messages;

namespace JsonContexts;

internal interface ISemanticDetailsFormatter
{
    string SemanticDetailsTitle { get; }
    bool IsSemanticName(string name);
    IEnumerable<string> FormatSampleDetails(SampleNotification sample);
    IEnumerable<string> GetSampleDetailLines(SampleNotification sample);
    string FormatCounterName(GpuSemanticCounter counter);
    string GetCounterDescription(GpuSemanticCounter counter);
    bool IsKnownSemanticName(string name);
}
