/*
 * Builds a scan profile from a normalized GPU name and a single shared two-phase plan that every
 * GPU receives.
 */
using System.Collections.ObjectModel;

namespace ZalvaRel.Infrastructure.Android.GpuCounters;

public sealed record AdrenoScanPhase(string Name, uint GroupStart, uint GroupEnd, uint CountableStart, uint CountableEnd);

public sealed record AdrenoScanProfile(string GpuName, IReadOnlyList<AdrenoScanPhase> Phases)
{
    /// <summary>
    /// Countable ranges 1–16 and 17–64 adjoin without overlap, and the second phase widens the
    /// groups to 1–8.
    /// </summary>
    private static readonly IReadOnlyList<AdrenoScanPhase> DefaultPhases = new ReadOnlyCollection<AdrenoScanPhase>(
    [
        new AdrenoScanPhase("Phase1-Low", 1, 4, 1, 16),
        new AdrenoScanPhase("Phase2-High", 1, 8, 17, 64)
    ]);

    public static AdrenoScanProfile CreateFor(string? gpuName)
    {
        return new AdrenoScanProfile(AdrenoGpuIdentityResolver.Normalize(gpuName), DefaultPhases);
    }
}
