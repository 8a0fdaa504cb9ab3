using ZalvaRel.Contracts.Messages;

namespace ZalvaRel.Application.Sessions;

/// <summary>
/// Result of a platform session start: the capability the collector reported, or why it failed.
/// </summary>
public sealed record SessionStartResult(
    bool IsSuccess,
    CapabilitySnapshot? Capability,
    string? RawOutput,
    string? ErrorText,
    IReadOnlyList<GpuSemanticCounter>? GpuSemanticCatalog = null)
{
    /// <summary>
    /// Creates a result of a sampler start; the sampling backend stands as the raw output.
    /// </summary>
    public SessionStartResult(
        bool Started,
        CapabilitySnapshot? Capability,
        string? SamplingBackend,
        string? FailureReason,
        object? ScreenshotCapabilities)
        : this(Started, Capability, SamplingBackend, FailureReason)
    {
    }
}

/// <summary>
/// Steps a platform starter reports while a session starts.
/// </summary>
public enum SessionStartProgress
{
    QueueingAgentAction,
    DeployingAgent,
    AgentStartAccepted,
    StartingSampler,
    MonitoringStarted
}

/// <summary>
/// Metric categories to collect.
/// </summary>
[Flags]
public enum SamplingSelection
{
    None = 0,
    Fps = 1,
    CpuUsage = 2,
    CpuCoreUsage = 4,
    CpuCoreFrequency = 8,
    CpuTemperature = 16,
    MemoryBasic = 32,
    MemoryPssDetail = 64,
    MemoryExtended = 128,
    GpuBasic = 256,
    GpuTemperature = 512,
    Network = 1024,
    All = 2047,

    CpuTotal = CpuUsage,
    SystemMetrics = CpuUsage,
    CpuPerCore = CpuCoreUsage,
    CpuFrequency = CpuCoreFrequency,
    CpuGovernor = CpuCoreFrequency,
    CpuCores = CpuCoreUsage | CpuCoreFrequency,
    Cpu = CpuUsage | CpuCoreUsage | CpuCoreFrequency | CpuTemperature,
    MemoryUsed = MemoryBasic,
    Memory = MemoryBasic | MemoryPssDetail | MemoryExtended,
    GfxInfo = GpuBasic,
    GpuBusy = GpuBasic,
    GpuFrequency = GpuBasic,
    Gpu = GpuBasic | GpuTemperature,
    Thermal = CpuTemperature | GpuTemperature,
    Temperature = Thermal,
    Battery = Thermal,
    NetDelay = Network,
    Core = Fps | CpuUsage | MemoryBasic | GpuBasic
}
