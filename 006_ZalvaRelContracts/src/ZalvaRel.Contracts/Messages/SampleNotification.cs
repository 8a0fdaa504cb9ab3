/*
 * Holds one immutable sample of device and app performance readings, mapped to JSON under the
 * snake_case names that JsonPropertyName sets on each positional property. The record has no
 * behavior of its own: System.Text.Json binds each JSON field to the matching constructor
 * parameter when reading, and writes the properties back under the same names. Five readings are
 * marked JsonRequired, so a payload without fps, frame_time_ms, memory_pss_kb, memory_java_kb or
 * memory_native_kb fails to deserialize with a JsonException. Any other field may be absent and
 * then takes its parameter default, which is null for the lists, the dictionaries and most
 * strings.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.CompilerServices;
namespace ZalvaRel.Contracts.Messages;
/// <summary>
/// Record equality compares each property with its default comparer, so two samples whose lists or
/// dictionaries hold equal items still differ unless they share the same collection instances. A
/// zero default cannot be told apart from a real zero reading; only DeviceHostOffsetMs is nullable,
/// so only it keeps "not sent" distinct from zero. Code that reads CpuCorePercents, GpuCounters,
/// FrameTimesMsX10 or the other collections must allow for null. With the tenfold scaling its name
/// gives, a short frame time tops out at 32767, or 3276.7 ms. Any parameter added after the
/// optional ones needs a default value of its own.
/// </summary>
public sealed record SampleNotification(
    [property: JsonPropertyName("session_id")]
    string SessionId,
    [property: JsonPropertyName("device_id")]
    string DeviceId,
    [property: JsonPropertyName("app_pid")]
    int AppPid,
    [property: JsonPropertyName("fps")]
    [property: JsonRequired]
    double Fps,
    [property: JsonPropertyName("frame_time_ms")]
    [property: JsonRequired]
    double FrameTimeMs,
    [property: JsonPropertyName("cpu_process_percent")]
    double CpuProcessPercent,
    [property: JsonPropertyName("cpu_total_percent")]
    double CpuTotalPercent,
    [property: JsonPropertyName("gpu_backend")]
    string GpuBackend,
    [property: JsonPropertyName("memory_pss_kb")]
    [property: JsonRequired]
    int MemoryPssKb,
    [property: JsonPropertyName("memory_java_kb")]
    [property: JsonRequired]
    int MemoryJavaKb,
    [property: JsonPropertyName("memory_native_kb")]
    [property: JsonRequired]
    int MemoryNativeKb,
    [property: JsonPropertyName("cpu_core_percents")]
    IReadOnlyList<double> CpuCorePercents = null,
    [property: JsonPropertyName("cpu_core_freq_khz")]
    IReadOnlyList<long> CpuCoreFreqKhz = null,
    [property: JsonPropertyName("gpu_usage_percent")]
    double GpuUsagePercent = 0d,
    [property: JsonPropertyName("gpu_freq_khz")]
    long GpuFreqKhz = 0L,
    [property: JsonPropertyName("gpu_counters")]
    IReadOnlyDictionary<string, double> GpuCounters = null,
    [property: JsonPropertyName("gpu_semantic_counters")]
    IReadOnlyList<GpuSemanticCounter> GpuSemanticCounters = null,
    [property: JsonPropertyName("gpu_model")]
    string GpuModel = null,
    [property: JsonPropertyName("cpu_core_governors")]
    IReadOnlyList<string> CpuCoreGovernors = null,
    [property: JsonPropertyName("cpu_temperature_celsius")]
    double CpuTemperatureCelsius = 0d,
    [property: JsonPropertyName("gpu_temperature_celsius")]
    double GpuTemperatureCelsius = 0d,
    [property: JsonPropertyName("memory_rss_kb")]
    int MemoryRssKb = 0,
    [property: JsonPropertyName("memory_swap_kb")]
    int MemorySwapKb = 0,
    [property: JsonPropertyName("memory_pss_breakdown_kb")]
    IReadOnlyDictionary<string, int> MemoryPssBreakdownKb = null,
    [property: JsonPropertyName("memory_uss_kb")]
    int MemoryUssKb = 0,
    [property: JsonPropertyName("memory_virtual_kb")]
    int MemoryVirtualKb = 0,
    [property: JsonPropertyName("memory_detail_breakdown_kb")]
    IReadOnlyDictionary<string, int> MemoryDetailBreakdownKb = null,
    [property: JsonPropertyName("timestamp_unix_ms")]
    long TimestampUnixMs = 0L,
    [property: JsonPropertyName("relative_ms")]
    long RelativeMs = 0L,
    [property: JsonPropertyName("network_send_kb_per_s")]
    double NetworkSendKbPerSecond = 0d,
    [property: JsonPropertyName("network_recv_kb_per_s")]
    double NetworkReceiveKbPerSecond = 0d,
    [property: JsonPropertyName("disk_read_bytes_per_s")]
    double DiskReadBytesPerSecond = 0d,
    [property: JsonPropertyName("disk_write_bytes_per_s")]
    double DiskWriteBytesPerSecond = 0d,
    [property: JsonPropertyName("cpu_energy")]
    double CpuEnergy = 0d,
    [property: JsonPropertyName("gpu_energy")]
    double GpuEnergy = 0d,
    [property: JsonPropertyName("network_energy")]
    double NetworkEnergy = 0d,
    [property: JsonPropertyName("location_energy")]
    double LocationEnergy = 0d,
    [property: JsonPropertyName("display_energy")]
    double DisplayEnergy = 0d,
    [property: JsonPropertyName("overhead_energy")]
    double OverheadEnergy = 0d,
    [property: JsonPropertyName("wakeups")]
    long Wakeups = 0L,
    [property: JsonPropertyName("context_switches")]
    long ContextSwitches = 0L,
    [property: JsonPropertyName("thermal_status")]
    int ThermalStatus = 0,
    [property: JsonPropertyName("battery_temperature_celsius")]
    double BatteryTemperatureCelsius = 0d,
    [property: JsonPropertyName("memory_available_kb")]
    int MemoryAvailableKb = 0,
    [property: JsonPropertyName("frame_times_ms_x10")]
    IReadOnlyList<short> FrameTimesMsX10 = null,
    [property: JsonPropertyName("frame_present_unix_ms")]
    IReadOnlyList<long> FramePresentUnixMs = null,
    [property: JsonPropertyName("device_host_offset_ms")]
    double? DeviceHostOffsetMs = null,
    [property: JsonPropertyName("activitytrace_fault_text")]
    string ActivityTraceFaultText = null,
    [property: JsonPropertyName("bridge_stderr_preview_text")]
    string BridgeStderrPreviewText = null,
    [property: JsonPropertyName("unity_custom_metrics")]
    IReadOnlyList<UnityCustomMetricPoint> UnityCustomMetrics = null,
    [property: JsonPropertyName("unity_custom_label")]
    string UnityCustomLabel = null,
    [property: JsonPropertyName("unity_custom_notes")]
    IReadOnlyList<string> UnityCustomNotes = null);
