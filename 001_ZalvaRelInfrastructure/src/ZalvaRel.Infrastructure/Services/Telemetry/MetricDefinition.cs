/*
 * Describes a metric whose Calculate delegate derives an optional value from a counter dictionary
 * and a double.
 */
using System;
using System.Collections.Generic;

namespace App.Sampling
{
    internal sealed record MetricDefinition(
        string Category,
        string DisplayName,
        string MetricKey,
        string Unit,
        string RawCounter,
        Func<IReadOnlyDictionary<string, double>, double, double?> Calculate);
}
