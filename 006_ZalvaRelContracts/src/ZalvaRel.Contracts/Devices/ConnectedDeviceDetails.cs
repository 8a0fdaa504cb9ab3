/*
 * Holds hardware and graphics details reported for a connected device, all as strings.
 */
using ZalvaRel.Contracts.Resources;

namespace ZalvaRel.Contracts.Devices;

public sealed record ConnectedDeviceDetails(
    string CpuArch,
    string CpuCoreNum,
    string CpuInfo,
    string CpuMaxFreq,
    string DeviceBrand,
    string DeviceName,
    string DeviceSystem,
    string GpuInfo,
    string OpenGl,
    string Ram,
    string Resolution,
    string SerialNumber,
    string Vulkan)
{
    /// <summary>
    /// Metal defaults to a resource-string lookup unless set in an initializer.
    /// </summary>
    public string Metal { get; init; } = ClientInvariantResourceRuntime.Get(1566581133);
}
