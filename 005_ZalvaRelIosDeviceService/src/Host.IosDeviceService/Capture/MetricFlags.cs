/*
 * Bit flags that choose metric groups, and a check for a single flag that treats an empty mask as
 * a request for every group.
 */
namespace App.Capture;

internal static class MetricFlags
{
    public const int Availability = 1;
    public const int Counters = 2;
    public const int Diagnostics = 4;
    public const int Timing = 8;
    public const int Memory = 16;
    public const int Network = 32;
    public const int Graphics = 64;
    public const int Thermal = 128;
    public const int Energy = 256;
    public const int Frames = 512;
    public const int Threads = 1024;
    /// <summary>
    /// Eleven single bits, 1 through 1024, combine to 2^11 - 1 = 2047.
    /// </summary>
    public const int All = 2047;

    public static bool IsFlagSet(int flags, int flag)
    {
        // A zero mask is widened to All first. For example, IsFlagSet(0, Memory) is true, while
        // IsFlagSet(2, Memory) is false because 2 & 16 = 0.
        return ((flags == 0 ? All : flags) & flag) != 0;
    }
}
