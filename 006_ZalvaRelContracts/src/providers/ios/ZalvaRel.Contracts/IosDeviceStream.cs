/*
 * Builds and exposes the protobuf file descriptor that describes the Envelope message, so
 * reflection, JSON formatting and Envelope.Descriptor can look up its fields and its oneof. The
 * static constructor decodes the descriptor once from embedded serialized bytes and links it to
 * the descriptor of the messages file it depends on.
 */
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
      // The static constructor runs before the first read of this property, so the field is
      // already assigned when read.
      get { return descriptor; }
    }
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// Joins the base64 pieces into one string and decodes it into the serialized descriptor bytes;
    /// the pieces must stay unchanged and in order.
    /// </summary>
    static IosDeviceStreamReflection() {
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "Chdpb3NfZGV2aWNlX3N0cmVhbS5wcm90bxIlWmFsdmFSZWwuQ29udHJhY3Rz",
            "LmlPUy5Qcm90b2NvbC5Qcm90bxogaW9zX2RldmljZV9zdHJlYW1fbWVzc2Fn",
            "ZXMucHJvdG8i1gQKCEVudmVsb3BlEhgKEHByb3RvY29sX3ZlcnNpb24YASAB",
            "KA0SWAoTc2FtcGxlX25vdGlmaWNhdGlvbhgKIAEoCzI5LlphbHZhUmVsLkNv",
            "bnRyYWN0cy5pT1MuUHJvdG9jb2wuUHJvdG8uU2FtcGxlTm90aWZpY2F0aW9u",
            "SAASWAoTc3RhdHVzX25vdGlmaWNhdGlvbhgLIAEoCzI5LlphbHZhUmVsLkNv",
            "bnRyYWN0cy5pT1MuUHJvdG9jb2wuUHJvdG8uU3RhdHVzTm90aWZpY2F0aW9u",
            "SAASVgoSZXJyb3Jfbm90aWZpY2F0aW9uGAwgASgLMjguWmFsdmFSZWwuQ29u",
            "dHJhY3RzLmlPUy5Qcm90b2NvbC5Qcm90by5FcnJvck5vdGlmaWNhdGlvbkgA",
            "EmAKF3NjcmVlbnNob3Rfbm90aWZpY2F0aW9uGA0gASgLMj0uWmFsdmFSZWwu",
            "Q29udHJhY3RzLmlPUy5Qcm90b2NvbC5Qcm90by5TY3JlZW5zaG90Tm90aWZp",
            "Y2F0aW9uSAASVgoSc2NyZWVuc2hvdF9yZXF1ZXN0GBQgASgLMjguWmFsdmFS",
            "ZWwuQ29udHJhY3RzLmlPUy5Qcm90b2NvbC5Qcm90by5TY3JlZW5zaG90UmVx",
            "dWVzdEgAEl8KF3NjcmVlbnNob3Rfc3RvcF9yZXF1ZXN0GBUgASgLMjwuWmFs",
            "dmFSZWwuQ29udHJhY3RzLmlPUy5Qcm90b2NvbC5Qcm90by5TY3JlZW5zaG90",
            "U3RvcFJlcXVlc3RIAEIJCgdwYXlsb2FkQiiqAiVaYWx2YVJlbC5Db250cmFj",
            "dHMuaU9TLlByb3RvY29sLlByb3RvYgZwcm90bzM="));
      // The dependency descriptors are passed in so that payload types from the messages file
      // resolve. The type info binds Envelope and its parser to the descriptor, listing the
      // property names in field order and naming the oneof Payload. Renaming a property therefore
      // needs the matching change here.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::ZalvaRel.Contracts.iOS.Protocol.Proto.IosDeviceStreamMessagesReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::ZalvaRel.Contracts.iOS.Protocol.Proto.Envelope), global::ZalvaRel.Contracts.iOS.Protocol.Proto.Envelope.Parser, new[]{ "ProtocolVersion", "SampleNotification", "StatusNotification", "ErrorNotification", "ScreenshotNotification", "ScreenshotRequest", "ScreenshotStopRequest" }, new[]{ "Payload" }, null, null, null)
          }));
    }
    #endregion

  }
}

#endregion Designer generated code
