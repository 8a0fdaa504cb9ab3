/*
 * Converts sampled counter values into three percentage counters, each giving the vertex, fragment
 * or compute stage's share of their summed busy cycles. TryReadStageCycles collects the three
 * readings and their total into StageCycles, and BuildSemanticCounters then drains the lazy
 * BuildCounters iterator into an array. For example, vertex 300, fragment 600 and compute 100 give
 * a total of 1000 and shares of 30, 60 and 10.
 */
using System.Collections.Generic;
using System.Linq;
using ZalvaRel.Contracts.Messages;
using ZalvaRel.Contracts.Resources;

namespace App.Counters;

internal static class GpuStageSemantics
{
	internal const string Countable74Key = "group10.countable74";
	internal const string Countable76Key = "group10.countable76";
	internal const string Countable78Key = "group10.countable78";

	public static IReadOnlyList<GpuSemanticCounter> BuildSemanticCounters(IReadOnlyDictionary<string, double> values)
	{
		ArgumentNullException.ThrowIfNull(values);

		// A missing stage or a non-positive total yields an empty list, never a partial set of
		// counters.
		if (!TryReadStageCycles(values, out StageCycles audit))
		{
			return [];
		}

		return BuildCounters(audit).ToArray();
	}

	internal static bool TryReadStageCycles(
		IReadOnlyDictionary<string, double> values,
		out StageCycles audit)
	{
		ArgumentNullException.ThrowIfNull(values);

		// All three busy-cycle keys must be present, and the check stops at the first missing one.
		if (
			!values.TryGetValue(AdrenoComputeReadCounterName.FragmentBusyCycles, out double fragmentStageCycles) ||
			!values.TryGetValue(AdrenoComputeReadCounterName.VertexBusyCycles, out double vertexStageCycles) ||
			!values.TryGetValue(AdrenoComputeReadCounterName.ComputeBusyCycles, out double computeStageCycles))
		{
			audit = default;
			return false;
		}

		var totalStageCycles = fragmentStageCycles + vertexStageCycles + computeStageCycles;
		// Prevents division by zero or by a negative sum later on. A NaN total passes this
		// comparison, and a single stage can still be negative, so shares outside 0 to 100 remain
		// possible.
		if (totalStageCycles <= 0)
		{
			audit = default;
			return false;
		}

		audit = new StageCycles(
			fragmentStageCycles,
			vertexStageCycles,
			computeStageCycles,
			totalStageCycles);
		return true;
	}

	private static IEnumerable<GpuSemanticCounter> BuildCounters(StageCycles audit)
	{
		(string Name, string Label, string StageName, string Detail)[] definitions =
		[
			(ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1526533863),
			ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1369752740),
			AdrenoComputeReadCounterName.VertexBusyCycles,
			ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1588712669)),
			(ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1480685065),
			ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1472118040),
			AdrenoComputeReadCounterName.FragmentBusyCycles,
			ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1322357942)),
			(ZalvaRel.Contracts.Resources.ClientTextResourceRuntime.GetSourceText(331832976),
			ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1524648424),
			AdrenoComputeReadCounterName.ComputeBusyCycles,
			ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1594675616)),
		];

		foreach ((string name, string label, string stageName, string detail) in definitions)
		{
			// Maps each definition's stage name back to its stored cycles. The switch can use
			// these names as cases because they are constants, and none of the three entries
			// reaches the default branch.
			double stageCycles = stageName switch
			{
				AdrenoComputeReadCounterName.FragmentBusyCycles => audit.FragmentStageCycles,
				AdrenoComputeReadCounterName.VertexBusyCycles => audit.VertexStageCycles,
				AdrenoComputeReadCounterName.ComputeBusyCycles => audit.ComputeStageCycles,
				_ => 0d,
			};
			// Only the name, label and detail differ between the three counters.
			yield return new GpuSemanticCounter(
				ClientTextResourceRuntime.GetSourceText(126765977),
				name,
				stageCycles / audit.TotalStageCycles * 100d,
				ClientInvariantResourceRuntime.Get(1570828565),
				label,
				detail,
				ClientInvariantResourceRuntime.Get(1540734165));
		}
	}
}

/// <summary>
/// The default value, with every field zero, is what a failed read returns.
/// </summary>
internal readonly record struct StageCycles(
	double FragmentStageCycles,
	double VertexStageCycles,
	double ComputeStageCycles,
	double TotalStageCycles);
