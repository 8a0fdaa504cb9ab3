/*
 * Eleven GPU metric kinds numbered 0 to 10, so default(GpuMetricKind) is Fps.
 */
namespace JsonContexts;

internal enum GpuMetricKind
{
    Fps = 0,
    Latency = 1,
    Utilization = 2,
    Temperature = 3,
    Power = 4,
    Clock = 5,
    Memory = 6,
    Bandwidth = 7,
    Frames = 8,
    Shaders = 9,
    Textures = 10
}
