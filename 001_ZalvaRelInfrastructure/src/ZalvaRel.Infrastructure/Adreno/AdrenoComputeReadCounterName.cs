namespace App.Counters;

/// <summary>
/// Adreno shader-processor counters (group 10) that give the busy cycles of each pipeline stage.
/// </summary>
internal static class AdrenoComputeReadCounterName
{
	public const string VertexBusyCycles = GpuStageSemantics.Countable74Key;
	public const string FragmentBusyCycles = GpuStageSemantics.Countable76Key;
	public const string ComputeBusyCycles = GpuStageSemantics.Countable78Key;
}
