#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace ZalvaRel.Contracts.iOS.Protocol.Proto {

  /// <summary>Holder for reflection information generated from ios_device_stream.proto</summary>
  public static class IosDeviceStreamReflection {
    #region Descriptor
    /// <summary>File descriptor for ios_device_stream.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      get { return descriptor; }
    }
    private static pbr::FileDescriptor descriptor;

    static IosDeviceStreamReflection() {
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "ZGErdHROeXBlLmdvb2dsZWFwaXMuY29tL2dvb2dsZS5wcm90b2J1Zi5TdHJ1",
            "Y3QaG2dvb2dsZS9wcm90b2J1Zi9lbXB0eS5wcm90byKzDAoIRW52ZWxvcGUS",
            "FwoPcHJvdG9jb2xfdmVyc2lvbhABEjkKF3Nlc3Npb25fc3RhcnRfbm90aWZp",
            "Y2F0aW9uGAogASgLMhYuZ29vZ2xlLnByb3RvYnVmLkVtcHR5SAASOwoZc2Vz",
            "c2lvbl9jb21wbGV0ZV9ub3RpZmljYXRpb24YCyABKAsyFi5nb29nbGUucHJv",
            "dG9idWYuRW1wdHlIABJTChZzZXNzaW9uX2Vycm9yX25vdGlmaWNhdGlvbhgM",
            "IAEoCzIxLnBlcmZraXR0eS5kZXZpY2Uuc3RyZWFtLnYxLlNlc3Npb25FcnJv",
            "ck5vdGlmaWNhdGlvbkgAEj8KG3N0cmVhbV9zdGF0dXNfbm90aWZpY2F0aW9u",
            "GA0gASgLMhguZ29vZ2xlLnByb3RvYnVmLlN0cnVjdEgAEkUKHmZyYW1ld29y",
            "a19ldmVudF9zbmFwc2hvdF9ub3RpZmljYXRpb24YDiABKAsyGy5nb29nbGUu",
            "cHJvdG9idWYuU3RydWN0SAASSwoecGVyZl9zYW1wbGVfYmF0Y2hfbm90aWZp",
            "Y2F0aW9uGA8gASgLMiEucGVyZmtpdHR5LmRldmljZS5zdHJlYW0udjEuUGVy",
            "ZlNhbXBsZUJhdGNoSAASVAoZY3B1X3NhbXBsZV9iYXRjaF9ub3RpZmljYXRp",
            "b24YECABKAsyKS5wZXJma2l0dHkuZGV2aWNlLnN0cmVhbS52MS5DcHVTYW1w",
            "bGVCYXRjaEgAElUKGW1lbW9yeV9zYW1wbGVfYmF0Y2hfbm90aWZpY2F0aW9u",
            "GBEgASgLMioucGVyZmtpdHR5LmRldmljZS5zdHJlYW0udjEuTWVtb3J5U2Ft",
            "cGxlQmF0Y2hIABJWChpncHVfc2FtcGxlX2JhdGNoX25vdGlmaWNhdGlvbhgS",
            "IAEoCzIrLnBlcmZraXR0eS5kZXZpY2Uuc3RyZWFtLnYxLkdwdVNhbXBsZUJh",
            "dGNoSAASVwobZmxlZXRfc2FtcGxlX2JhdGNoX25vdGlmaWNhdGlvbhgTIAEo",
            "CzIsLnBlcmZraXR0eS5kZXZpY2Uuc3RyZWFtLnYxLkZsZWV0U2FtcGxlQmF0",
            "Y2hIABJbCh5odG1sNV9wZXJmX3NhbXBsZV9iYXRjaF9ub3RpZmljYXRpb24Y",
            "FCABKAsyMS5wZXJma2l0dHkuZGV2aWNlLnN0cmVhbS52MS5IdG1sNVBlcmZT",
            "YW1wbGVCYXRjaEgAEj8KG3NjcmVlbnNob3Rfbm90aWZpY2F0aW9uGA0gASgL",
            "MhguZ29vZ2xlLnByb3RvYnVmLlN0cnVjdEgAEjkKF3NhbXBsZV9idWZmZXJf",
            "bm90aWZpY2F0aW9uGA4gASgLMhYuZ29vZ2xlLnByb3RvYnVmLkVtcHR5SAAS",
            "RgoeZ3B1X3NlbWFudGljX2NvdW50ZXJfbm90aWZpY2F0aW9uGA8gASgLMhwu",
            "Z29vZ2xlLnByb3RvYnVmLkxpc3RWYWx1ZUgAEkUKHnVuaXR5X2N1c3RvbV9t",
            "ZXRyaWNfbm90aWZpY2F0aW9uGBAgASgLMhsuZ29vZ2xlLnByb3RvYnVmLlN0",
            "cnVjdEgAEkcKH3Vuc3VwcG9ydGVkX29wZXJhdGlvbl9ub3RpZmljYXRpb24Y",
            "ESABKAsyHC5nb29nbGUucHJvdG9idWYuTGlzdFZhbHVlSAASNQoQYmFja3Dh",
            "awc3dHJvbmciAF9CARFdKcBKAcCCEICwEgCEK2Wi5HgBqgECMjBKBxKCgLAS",
            "FwoPcHJvdG9jb2xfdmVyc2lvbhABEjQKF3Nlc3Npb25fc3RhcnRfbm90aWZp",
            "Y2F0aW9uGAogASgLMhMucGVyZmtpdHR5LmV2ZW50cy5EHRsScAoZc2Vzc2lv",
            "bl9jb21wbGV0ZV9ub3RpZmljYXRpb24YCyABKAsyEy5wZXJma2l0dHkuZXZl",
            "bnRzLkEaEE5hdGl2ZUV2ZW50KReJgAcBEk0KFnNlc3Npb25fZXJyb3Jfbm90",
            "aWZpY2F0aW9uGAwgASgLMi4ucGVyZmtpdHR5LmV2ZW50cy5TZXNzaW9uRXJy",
            "b3JOb3RpZmljYXRpb24Scgobc3RyZWFtX3N0YXR1c19ub3RpZmljYXRpb24Y",
            "DSABKAsyDS5wZXJma2l0dHkucGVyZhodIAoSYgoec2NyZWVuc2hvdF9ub3Rp",
            "ZmljYXRpb24YDSABKAsyDS5wZXJma2l0dHkucGVyZhodIAoSURsScwodZnJh",
            "bWV3b3JrX2V2ZW50X3NuYXBzaG90X25vdGlmaWNhdGlvbhgOIAEoCzITLnBl",
            "cmZraXR0eS5ldmVudHMuARsScwoecGVyZl9zYW1wbGVfYmF0Y2hfbm90aWZp",
            "Y2F0aW9uGA8gASgLMhMucGVyZmtpdHR5LmV2ZW50cy5BGhFTYW1wbGVOb3Rp",
            "ZmljYXRpb24RHQ8aEU5hdGl2ZUVudmVsb3BlUGF5bG9hZEgAEnUKH3VuaXR5",
            "X2N1c3RvbV9tZXRyaWNfbm90aWZpY2F0aW9uGBAgASgLMg0ucGVyZmtpdHR5",
            "LnBlcmYaHSAKElgKGWNwdV9zYW1wbGVfYmF0Y2hfbm90aWZpY2F0aW9uGBAg",
            "ASgLMhMucGVyZmtpdHR5LmV2ZW50cy5ICRAcEhFOYXRpdmVFbnZlbG9wZVBh",
            "eWxvYWQREZgGAXhjuiAKEVoYCg9wcm90b2NvbF92ZXJzaW9uGAEgASgRGBMg",
            "ASgBeNAGCRAbCjsKFXNlc3Npb25fc3RhcnRfbm90aWZpY2F0aW9uGAogASgL",
            "OQgmGgYZVPdbCcD6iG0LCtcGPBAkKgMRXRE2NAAAAAAAACQ0QDoECIDECEhV",
            "CilEZXZpY2UgZnJhbWV3b3JrL2luc3RydW1lbnQg5Luj5p+LIAoSNRovYXBw",
            "bGljYXRpb25zX3J1bm5pbmdfb25fbW9uaXRvcmVkX2RldmljZV9maW5kXxoC",
            "EAEqBhgBIgMQgAgqAAqtAQo4L0FwcGxpY2F0aW9ucy9YY29kZS5hcHAvQ29u",
            "dGVudHMvUGx1Z0lucy9YUkNhcE1vbml0b3IuZnJhbWV3b3JrEAgyAAABEACE",
            "giIAEAiIgiIYibYk8AESE1tvZmZpY2lhbF0gZGV2aWNlX2ZyYW1ld29ya19p",
            "Ym9vdAoaEhhEZXZpY2UgZnJhbWV3b3JrIGlzIHJlYWR5CiQaIjIlcy92MS9p",
            "b3MvZGV2aWNlX3N0cmVhbS5odG1sNV8wNDViMjhfXyoICgESBEJPT1QyDw",
            "gcKgtpT3MgcmVhZHkgGAESDg9iRUfYIIRCMcLACsMCJGUYICADGquU9gAAAAAA",
            "JDgPAAUAAESRAABFkQAAiEMfGq0BCjgvQXBwbGljYXRpb25zL1hjb2RlLmFw",
            "cC9Db250ZW50cy9QbHVnSW5zL1hSQ2FwTW9uaXRvci5mcmFtZXdvcmsYCCAA",
            "KgYIARACGAEyH0hUTUwgNSBhcHAgSlMgcGVyZm9ybWFuY2UgbWFya2VyczpI",
            "CYC9x9l4UIeEC3jgiaxGdBAAX6VIPDU5ODgtZTI5ZjgzZC04ZjJkZGVjYS1k",
            "OGNlZjkzeABAnoYQSAFQAVgB",
            "GingALwBvAFcuQMgJSIwL1VzZXJzL3lhbmdxaWFuL0Rlc2t0b3AvQUdFTlQv",
            "5pmS5Yip54S26LWE5qC8LzQ3LUwwLTAxLTE2Jl/ML1VzZXJzL3lhbmdxaWFu",
            "L1JlcG9zL3BlcmZraXR0eS1yZXBvL3Byb3ZpZGVycy9pb3MvUGVyZkt0dHku",
            "Q29udHJhY3RzL0Jyb2tlclByb3RvY29sLmNzYAEggwggqACKCIBmkgGYCAGY",
            "AdJzwgEDmVTkBAuuA7EFqgHyAoIIYncEHgGYxCoGoNMeks1MwgEDnISYAQLJ",
            "ApmzMyc62j3C6CIgARI0ZBAKIgAZohq7AgoPcmVwb3J0Y2FyZC5sb2cQAUIA",
            "mChCHQAAALguSq2R7Jpc9dRRlBVcRWNQgoaYFSyrGhUKExIRMTc3NTk5MzM3",
            "MDAxMDY2MQ",
            "="));
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::ZalvaRel.Contracts.iOS.Protocol.Proto.Envelope), global::ZalvaRel.Contracts.iOS.Protocol.Proto.Envelope.Parser, new[]{ "ProtocolVersion", "SampleNotification", "StatusNotification", "ErrorNotification", "ScreenshotNotification", "ScreenshotRequest", "ScreenshotStopRequest" }, new[]{ "Payload" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::ZalvaRel.Contracts.iOS.Protocol.Proto.ScreenshotRequest), global::ZalvaRel.Contracts.iOS.Protocol.Proto.ScreenshotRequest.Parser, new[]{ "SessionId", "Command", "Profile", "CaptureId", "Cadence", "MaxBytesPerFrame", "MaxCaptureDurationMs" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::ZalvaRel.Contracts.iOS.Protocol.Proto.ScreenshotStopRequest), global::ZalvaRel.Contracts.iOS.Protocol.Proto.ScreenshotStopRequest.Parser, new[]{ "SessionId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::ZalvaRel.Contracts.iOS.Protocol.Proto.ScreenshotNotification), global::ZalvaRel.Contracts.iOS.Protocol.Proto.ScreenshotNotification.Parser, new[]{ "SessionId", "CaptureId", "Type", "ImageData", "MimeType", "Payload", "CaptureDurationMs", "SampleBufferAttempted", "ReflectionAttempted" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::ZalvaRel.Contracts.iOS.Protocol.Proto.StatusNotification), global::ZalvaRel.Contracts.iOS.Protocol.Proto.StatusNotification.Parser, new[]{ "Level", "Message", "MetadataJson" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::ZalvaRel.Contracts.iOS.Protocol.Proto.ErrorNotification), global::ZalvaRel.Contracts.iOS.Protocol.Proto.ErrorNotification.Parser, new[]{ "SessionId", "Message", "MetadataJson" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::ZalvaRel.Contracts.iOS.Protocol.Proto.SampleNotification), global::ZalvaRel.Contracts.iOS.Protocol.Proto.SampleNotification.Parser, new[]{ "SessionId", "Type", "TimestampMs", "Cpu", "Memory", "Gpu", "Html5GpuFrameTimingMs", "Html5UnityFrameTimingMs", "Html5GpuFrameTimingAverageMs", "Html5UnityFrameTimingAverageMs", "Html5MainThreadLongTaskCount", "Html5MainThreadLongTaskMaxMs", "Html5JsHeapUsedMb", "Html5RetainedAssetCacheMb", "Html5AssetVersion", "Html5ResourceNavigationDurationMs", "Html5ResourceTransferSize", "Html5BuildRevision", "Html5ValidFrame", "Html5SceneName", "Html5RenderDeviceType", "Html5DeviceMemoryMb", "Html5WebglVendor", "Html5WebglRenderer", "Html5WebglMaxTextureSize", "Html5ResourceName", "Html5FleetId", "Html5DeviceId", "Html5SessionMeasurementScope", "Html5WebglContextAttributesJson", "Html5MainThreadLongTaskDurationMs", "Html5ResourceDurationMs", "Html5ResourceStartTimeMs", "Html5AssetCacheHit", "Html5QualityTier", "Html5SupportLevel", "Html5ExportLatencyMs", "Html5GpuFrameTimeP50Ms", "Html5GpuFrameTimeP95Ms", "Html5UnityFrameTimeP50Ms", "Html5UnityFrameTimeP95Ms", "Html5FrameRateP50", "Html5FrameRateP95", "Html5TextureMemoryMb", "Html5ShaderWarmupStatus", "Html5DataLoadDurationMs", "Html5SdkLatencyContribution", "Html5Status", "Html5FrameReadbackDurationMs", "Html5SampleCaptureBackendsJson", "Html5BrowserMemoryContextJson" }, null, null, null, new pbr::GeneratedClrTypeInfo[] { null, null, null }),
            new pbr::GeneratedClrTypeInfo(typeof(global::ZalvaRel.Contracts.iOS.Protocol.Proto.GpuSemanticCounter), global::ZalvaRel.Contracts.iOS.Protocol.Proto.GpuSemanticCounter.Parser, new[]{ "Store", "StoreTimestampMs", "RenderPass", "RenderPassTimestampMs", "KnownDrawProgress", "KnownDrawProgressTimestampMs", "TimestampMs" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::ZalvaRel.Contracts.iOS.Protocol.Proto.UnityCustomMetricPoint), global::ZalvaRel.Contracts.iOS.Protocol.Proto.UnityCustomMetricPoint.Parser, new[]{ "SessionId", "Name", "Value", "Unit", "TimestampMs" }, null, null, null, null)
          }));
    }
    #endregion

  }
}

#endregion Designer generated code
