/*
 * Defines the JSON requests that start a session against a target package, with separate CPU/GPU
 * and memory intervals, and that stop it by session id.
 */
namespace ZalvaRel.Contracts.Messages;

using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>
/// Three members are left out of written JSON at their defaults: the spec list and the process name
/// when null, and sampling_flags when 0. A minimal request therefore writes only four fields.
/// </summary>
public sealed record StartSessionRequest(
    [property: JsonPropertyName("session_id")] string SessionId,
    [property: JsonPropertyName("target_package")] string TargetPackage,
    [property: JsonPropertyName("cpu_gpu_interval_ms")] int CpuGpuIntervalMs,
    [property: JsonPropertyName("memory_interval_ms")] int MemoryIntervalMs,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [property: JsonPropertyName("adreno_counter_request_specs")] IReadOnlyList<string>? AdrenoCounterRequestSpecs = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    [property: JsonPropertyName("sampling_flags")] int SamplingFlags = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [property: JsonPropertyName("target_process_name")] string? TargetProcessName = null);

/// <summary>
/// Names only the session to stop.
/// </summary>
public sealed record StopSessionRequest([property: JsonPropertyName("session_id")] string SessionId);
