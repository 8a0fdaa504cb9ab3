using ZalvaRel.Contracts.Devices;

namespace ZalvaRel.Application.Sessions;

/// <summary>
/// Describes one monitoring session start request.
/// </summary>
/// <param name="Device">The selected device serial and platform.</param>
/// <param name="TargetPackage">The target app package name.</param>
/// <param name="GpuCounterBackend">The GPU telemetry backend identifier.</param>
/// <param name="SamplingSelection">The metric categories to collect.</param>
/// <param name="AdrenoCounterRequestSpecs">Optional Adreno counter request overrides.</param>
/// <param name="TargetProcessName">Optional target process name override.</param>
public sealed record SessionStartOptions(
    DeviceSelection Device,
    string TargetPackage,
    string GpuCounterBackend = GpuCounterBackends.Kgsl,
    SamplingSelection SamplingSelection =
        SamplingSelection.Fps | SamplingSelection.CpuUsage | SamplingSelection.CpuCoreUsage
        | SamplingSelection.CpuCoreFrequency | SamplingSelection.CpuTemperature | SamplingSelection.MemoryBasic
        | SamplingSelection.MemoryPssDetail | SamplingSelection.MemoryExtended | SamplingSelection.GpuBasic
        | SamplingSelection.GpuTemperature | SamplingSelection.Network,
    IReadOnlyList<string>? AdrenoCounterRequestSpecs = null,
    string? TargetProcessName = null)
{
    /// <summary>
    /// Creates a session start request from an Android device serial.
    /// </summary>
    public SessionStartOptions(
        string deviceSerial,
        string targetPackage,
        string gpuCounterBackend = GpuCounterBackends.Kgsl,
        SamplingSelection samplingSelection =
            SamplingSelection.Fps | SamplingSelection.CpuUsage | SamplingSelection.CpuCoreUsage
            | SamplingSelection.CpuCoreFrequency | SamplingSelection.CpuTemperature | SamplingSelection.MemoryBasic
            | SamplingSelection.MemoryPssDetail | SamplingSelection.MemoryExtended | SamplingSelection.GpuBasic
            | SamplingSelection.GpuTemperature | SamplingSelection.Network,
        IReadOnlyList<string>? adrenoCounterRequestSpecs = null,
        string? targetProcessName = null)
        : this(
            new DeviceSelection(deviceSerial),
            targetPackage,
            gpuCounterBackend,
            samplingSelection,
            adrenoCounterRequestSpecs,
            targetProcessName)
    {
    }

    /// <summary>
    /// Gets the device ID to send to collectors.
    /// </summary>
    public string DeviceSerial => Device.Id;

    /// <summary>
    /// Gets the selected device platform.
    /// </summary>
    public DevicePlatform Platform => Device.Platform;

    /// <summary>
    /// Gets the normalized target package name.
    /// </summary>
    public string NormalizedTargetPackage => TargetPackage.Trim();

    /// <summary>
    /// Gets the normalized target process name when supplied.
    /// </summary>
    public string? NormalizedTargetProcessName =>
        !string.IsNullOrWhiteSpace(TargetProcessName)
            ? TargetProcessName.Trim()
            : null;

    /// <summary>
    /// Gets the normalized GPU backend identifier.
    /// </summary>
    public string NormalizedGpuCounterBackend => GpuCounterBackends.Normalize(GpuCounterBackend);
}
