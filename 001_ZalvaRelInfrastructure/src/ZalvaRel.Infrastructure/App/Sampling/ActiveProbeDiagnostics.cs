/*
 * Turns a dictionary of raw GPU counter readings into a list of semantic counters. It first uses
 * the JSON-backed profile registry, then a built-in table for metrics the registry did not
 * produce. GpuFamilyClassifier reduces the GPU model string before the registry sees it, so
 * variant matching works on the classified value rather than the raw model. The default registry
 * is loaded lazily, once per process, from the current working directory, and callers may pass
 * their own registry instead. Registry counters come first in the result, followed by table
 * counters in table order.
 */
using ZalvaRel.Contracts.Messages;
using ZalvaRel.Contracts.Resources;
using ZalvaRel.Infrastructure.Android.GpuCounters.PerfSemantic;

namespace App.Sampling;

internal static class SemanticCounterBuilder
{
    /// <summary>
    /// Lazy delays the directory search and JSON parse until the first call that passes no
    /// registry. In its default thread-safety mode the factory runs once, even under concurrent
    /// first calls, and any exception it throws is cached and rethrown. The path comes from
    /// Environment.CurrentDirectory at that moment, so a later change of working directory has no
    /// effect, and a missing file leaves an empty registry for the rest of the process.
    /// </summary>
    private static readonly Lazy<MaliSemanticProfileRegistry> profileRegistry = new(() => MaliSemanticProfileRegistry.Load(Environment.CurrentDirectory));

    /// <summary>
    /// Built-in fallback table of 25 entries. Each entry maps exactly one raw key to one metric
    /// key, with no per-generation variants, so a fallback is used only when that exact raw key is
    /// in the readings. The first, fourth and fifth arguments come from the invariant resource
    /// table and the second and third from the text resource table.
    /// </summary>
    private static readonly IReadOnlyList<CounterDescriptor> fallbackCounters = new CounterDescriptor[]
    {
        new(ClientInvariantResourceRuntime.Get(1393975841), ClientTextResourceRuntime.GetSourceText(367441449), ClientTextResourceRuntime.GetSourceText(387377139), ClientInvariantResourceRuntime.Get(1657677326), ClientInvariantResourceRuntime.Get(1541255687)),
        new(ClientInvariantResourceRuntime.Get(1395857004), ClientTextResourceRuntime.GetSourceText(256010785), ClientTextResourceRuntime.GetSourceText(134918339), ClientInvariantResourceRuntime.Get(1657677326), ClientInvariantResourceRuntime.Get(1632166364)),
        new(ClientInvariantResourceRuntime.Get(1318023142), ClientTextResourceRuntime.GetSourceText(156964366), ClientTextResourceRuntime.GetSourceText(165315629), ClientInvariantResourceRuntime.Get(1693248764), ClientInvariantResourceRuntime.Get(1528591287)),
        new(ClientInvariantResourceRuntime.Get(1496088422), ClientTextResourceRuntime.GetSourceText(337927060), ClientTextResourceRuntime.GetSourceText(356807873), ClientInvariantResourceRuntime.Get(1657677326), ClientInvariantResourceRuntime.Get(1601893448)),
        new(ClientInvariantResourceRuntime.Get(1679918193), ClientTextResourceRuntime.GetSourceText(184649213), ClientTextResourceRuntime.GetSourceText(107138776), ClientInvariantResourceRuntime.Get(1570828565), ClientInvariantResourceRuntime.Get(1333061316)),
        new(ClientInvariantResourceRuntime.Get(1695408022), ClientTextResourceRuntime.GetSourceText(184649213), ClientTextResourceRuntime.GetSourceText(212164858), ClientInvariantResourceRuntime.Get(1570828565), ClientInvariantResourceRuntime.Get(1417633979)),
        new(ClientInvariantResourceRuntime.Get(1548799399), ClientTextResourceRuntime.GetSourceText(184649213), ClientTextResourceRuntime.GetSourceText(197319789), ClientInvariantResourceRuntime.Get(1570828565), ClientInvariantResourceRuntime.Get(1592105609)),
        new(ClientInvariantResourceRuntime.Get(1445981497), ClientTextResourceRuntime.GetSourceText(272252554), ClientTextResourceRuntime.GetSourceText(130346122), ClientInvariantResourceRuntime.Get(1657677326), ClientInvariantResourceRuntime.Get(1357046917)),
        new(ClientInvariantResourceRuntime.Get(1546530256), ClientTextResourceRuntime.GetSourceText(272252554), ClientTextResourceRuntime.GetSourceText(297257758), ClientInvariantResourceRuntime.Get(1657677326), ClientInvariantResourceRuntime.Get(1378812930)),
        new(ClientInvariantResourceRuntime.Get(1578692250), ClientTextResourceRuntime.GetSourceText(272252554), ClientTextResourceRuntime.GetSourceText(174108238), ClientInvariantResourceRuntime.Get(1657677326), ClientInvariantResourceRuntime.Get(1641138874)),
        new(ClientInvariantResourceRuntime.Get(1577634375), ClientTextResourceRuntime.GetSourceText(417704585), ClientTextResourceRuntime.GetSourceText(172659952), ClientInvariantResourceRuntime.Get(1570828565), ClientInvariantResourceRuntime.Get(1664766693)),
        new(ClientInvariantResourceRuntime.Get(1470700282), ClientTextResourceRuntime.GetSourceText(417704585), ClientTextResourceRuntime.GetSourceText(405552884), ClientInvariantResourceRuntime.Get(1570828565), ClientInvariantResourceRuntime.Get(1609241603)),
        new(ClientInvariantResourceRuntime.Get(1526385067), ClientTextResourceRuntime.GetSourceText(417704585), ClientTextResourceRuntime.GetSourceText(150966578), ClientInvariantResourceRuntime.Get(1570828565), ClientInvariantResourceRuntime.Get(1438282536)),
        new(ClientInvariantResourceRuntime.Get(1319341820), ClientTextResourceRuntime.GetSourceText(368619418), ClientTextResourceRuntime.GetSourceText(426884746), ClientInvariantResourceRuntime.Get(1570828565), ClientInvariantResourceRuntime.Get(1360554885)),
        new(ClientInvariantResourceRuntime.Get(1570283636), ClientTextResourceRuntime.GetSourceText(368619418), ClientTextResourceRuntime.GetSourceText(376405788), ClientInvariantResourceRuntime.Get(1570828565), ClientInvariantResourceRuntime.Get(1309073092)),
        new(ClientInvariantResourceRuntime.Get(1634115777), ClientTextResourceRuntime.GetSourceText(368619418), ClientTextResourceRuntime.GetSourceText(336026837), ClientInvariantResourceRuntime.Get(1570828565), ClientInvariantResourceRuntime.Get(1350082318)),
        new(ClientInvariantResourceRuntime.Get(1485168327), ClientTextResourceRuntime.GetSourceText(368619418), ClientTextResourceRuntime.GetSourceText(197602018), ClientInvariantResourceRuntime.Get(1570828565), ClientInvariantResourceRuntime.Get(1483539396)),
        new(ClientInvariantResourceRuntime.Get(1398434648), ClientTextResourceRuntime.GetSourceText(327273195), ClientTextResourceRuntime.GetSourceText(462684586), ClientInvariantResourceRuntime.Get(1682419483), ClientInvariantResourceRuntime.Get(1672284061)),
        new(ClientInvariantResourceRuntime.Get(1319336451), ClientTextResourceRuntime.GetSourceText(327273195), ClientTextResourceRuntime.GetSourceText(400456622), ClientInvariantResourceRuntime.Get(1682419483), ClientInvariantResourceRuntime.Get(1670254646)),
        new(ClientInvariantResourceRuntime.Get(1395980800), ClientTextResourceRuntime.GetSourceText(240314455), ClientTextResourceRuntime.GetSourceText(390308163), ClientInvariantResourceRuntime.Get(1657677326), ClientInvariantResourceRuntime.Get(1611673246)),
        new(ClientInvariantResourceRuntime.Get(1362311410), ClientTextResourceRuntime.GetSourceText(240314455), ClientTextResourceRuntime.GetSourceText(246980289), ClientInvariantResourceRuntime.Get(1657677326), ClientInvariantResourceRuntime.Get(1424649133)),
        new(ClientInvariantResourceRuntime.Get(1583070967), ClientTextResourceRuntime.GetSourceText(227457734), ClientTextResourceRuntime.GetSourceText(322378596), ClientInvariantResourceRuntime.Get(1570828565), ClientInvariantResourceRuntime.Get(1641586645)),
        new(ClientInvariantResourceRuntime.Get(1408836023), ClientTextResourceRuntime.GetSourceText(227457734), ClientTextResourceRuntime.GetSourceText(357864387), ClientInvariantResourceRuntime.Get(1570828565), ClientInvariantResourceRuntime.Get(1421133588)),
        new(ClientInvariantResourceRuntime.Get(1534091614), ClientTextResourceRuntime.GetSourceText(177026358), ClientTextResourceRuntime.GetSourceText(254821043), ClientInvariantResourceRuntime.Get(1570828565), ClientInvariantResourceRuntime.Get(1303794985)),
        new(ClientInvariantResourceRuntime.Get(1623620425), ClientTextResourceRuntime.GetSourceText(211583476), ClientTextResourceRuntime.GetSourceText(387432999), ClientInvariantResourceRuntime.Get(1394306593), ClientInvariantResourceRuntime.Get(1545072982)),
    };

    /// <summary>
    /// Returns an empty list when neither a registry definition nor a fallback entry finds a finite
    /// reading, including when rawValues is empty.
    /// </summary>
    public static IReadOnlyList<GpuSemanticCounter> BuildCounters(
        IReadOnlyDictionary<string, double> rawValues,
        string? gpuModel = null,
        MaliSemanticProfileRegistry? profileRegistry = null)
    {
        // Only rawValues is checked here; a null gpuModel is allowed and is passed on to the
        // classifier.
        ArgumentNullException.ThrowIfNull(rawValues);

        // SelectVariants compares this classified value, not the raw model string, against each
        // variant's generation, ignoring case.
        var normalizedGpuModel = GpuFamilyClassifier.ClassifyGpu(gpuModel);
        // An explicit registry replaces the shared one, and in that case this call never loads the
        // lazy default. ToList copies the registry's result so that fallbacks can be appended to
        // it.
        var metrics = (profileRegistry ?? SemanticCounterBuilder.profileRegistry.Value).SelectCounters(rawValues, normalizedGpuModel).ToList();
        // Ordinal set of the metric keys the registry already filled. Fallbacks for these keys are
        // skipped, so each such metric appears once and the registry value takes precedence. The
        // loop below only reads this set and never adds to it.
        var seenMetricKeys = metrics
            .Select(metric => metric.MetricKey)
            .ToHashSet(StringComparer.Ordinal);

        foreach (var fallback in fallbackCounters)
        {
            if (seenMetricKeys.Contains(fallback.MetricKey))
            {
                continue;
            }

            // A fallback needs its raw key present with a finite value, the same rule the registry
            // uses. For example, a reading of NaN or positive infinity drops that fallback instead
            // of emitting a non-numeric counter.
            if (!rawValues.TryGetValue(fallback.RawKey, out var value) || !double.IsFinite(value))
            {
                continue;
            }

            // Built field by field like the registry's counters, with the same trailing resource
            // value, so registry entries and fallback entries have the same shape.
            metrics.Add(new(
                    fallback.Category,
                    fallback.DisplayName,
                    value,
                    fallback.Unit,
                    fallback.MetricKey,
                    fallback.RawKey,
                    ClientInvariantResourceRuntime.Get(1384711574)));
        }

        // Registry counters keep definition order and fallbacks follow in table order. For
        // instance, if the registry produced metric A and the table lists A then B, the result is
        // A from the registry followed by B from the table, provided B's raw key has a finite
        // reading.
        return metrics;
    }
}
