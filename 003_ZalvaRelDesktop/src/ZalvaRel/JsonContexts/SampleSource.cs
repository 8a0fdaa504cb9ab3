/*
 * Six sample sources numbered 0 to 5; Cpu is the default zero value.
 */
namespace JsonContexts;

internal enum SampleSource
{
    Cpu = 0,
    Gpu = 1,
    Memory = 2,
    Disk = 3,
    Network = 4,
    Custom = 5
}
