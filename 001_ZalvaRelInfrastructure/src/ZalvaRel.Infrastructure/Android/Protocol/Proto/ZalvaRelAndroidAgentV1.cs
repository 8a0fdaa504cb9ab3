/*
 * Defines the root message exchanged between the PC side and the Android agent: four header
 * scalars plus a oneof payload in which at most one of eleven sub-messages is set at a time.
 * Outgoing messages go through WriteTo, which reaches InternalWriteTo. That method emits each
 * non-default field in ascending field-number order, and CalculateSize must produce the matching
 * byte count. Incoming bytes go through Parser or MergeFrom(CodedInputStream), which reach
 * InternalMergeFrom and dispatch on each tag. All payload properties share payload_ and
 * payloadCase_, so setting one replaces whichever was set before, and every reader of the oneof
 * checks payloadCase_ first. Fields with unrecognised tags are kept in _unknownFields and written
 * back out, so an envelope passed through is not stripped of them.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace ZalvaRel.Infrastructure.Android.Protocol.Proto {
#region Messages
/// <summary>
/// Envelope 是 PC 与 Android Agent 之间唯一允许跨进程传输的根消息。
/// 服务端不能直接读取 AIDL Binder 对象、ACoreManager 资源对象或任意应用内部类。
/// </summary>
[global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
public sealed class Envelope : pb::IMessage<Envelope>
    , pb::IBufferMessage
{
    /// <summary>
    /// Shared parser whose factory builds a fresh Envelope for every parse, so parsed messages
    /// never share state with each other or with an earlier result.
    /// </summary>
    private static readonly pb::MessageParser<Envelope> _parser = new pb::MessageParser<Envelope>(() => new Envelope());
    /// <summary>
    /// Holds fields read with tags this class does not recognise. It stays null until the first
    /// such field is read or merged, so null simply means there are none.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;
    /// <summary>
    /// Entry point for decoding: for example Envelope.Parser.ParseFrom(bytes) creates a new
    /// instance through the factory above and fills it via InternalMergeFrom.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<Envelope> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Resolves to the first message type in the descriptor held by AndroidAgentReflection. The
      // index must match the declaration order there, or reflection and JSON formatting would
      // describe a different message.
      get { return global::ZalvaRel.Infrastructure.Android.Protocol.Proto.AndroidAgentReflection.Descriptor.MessageTypes[0]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      // Explicit interface implementation, so code holding only an IMessage reaches the same
      // static descriptor.
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public Envelope() {
    }

    /// <summary>
    /// Deep-copy constructor used by Clone, so the copy can be changed without affecting the source
    /// envelope.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public Envelope(Envelope other) : this() {
      // Scalars and the string are copied directly; strings are immutable, so sharing the
      // reference cannot let one copy change the other.
      protocolVersion_ = other.protocolVersion_;
      sequence_ = other.sequence_;
      sessionId_ = other.sessionId_;
      monotonicTimeMs_ = other.monotonicTimeMs_;
      // Only the active payload case is cloned. There is no arm for None, so a source without a
      // payload leaves the copy's payload null. Cloning rather than assigning keeps the two
      // envelopes from sharing one mutable sub-message.
      switch (other.PayloadCase) {
        case PayloadOneofCase.HelloRequest:
          HelloRequest = other.HelloRequest.Clone();
          break;
        case PayloadOneofCase.HelloResponse:
          HelloResponse = other.HelloResponse.Clone();
          break;
        case PayloadOneofCase.StartSessionRequest:
          StartSessionRequest = other.StartSessionRequest.Clone();
          break;
        case PayloadOneofCase.StopSessionRequest:
          StopSessionRequest = other.StopSessionRequest.Clone();
          break;
        case PayloadOneofCase.SampleNotification:
          SampleNotification = other.SampleNotification.Clone();
          break;
        case PayloadOneofCase.ScreenshotRequest:
          ScreenshotRequest = other.ScreenshotRequest.Clone();
          break;
        case PayloadOneofCase.ScreenshotNotification:
          ScreenshotNotification = other.ScreenshotNotification.Clone();
          break;
        case PayloadOneofCase.ScreenshotChunk:
          ScreenshotChunk = other.ScreenshotChunk.Clone();
          break;
        case PayloadOneofCase.ErrorNotification:
          ErrorNotification = other.ErrorNotification.Clone();
          break;
        case PayloadOneofCase.Heartbeat:
          Heartbeat = other.Heartbeat.Clone();
          break;
        case PayloadOneofCase.ScreenshotStopRequest:
          ScreenshotStopRequest = other.ScreenshotStopRequest.Clone();
          break;
      }

      // Unknown fields are copied as well, so a cloned envelope re-serialises the same
      // unrecognised data as the original.
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public Envelope Clone() {
      // Delegates to the copy constructor, so the header fields, the active payload and the
      // unknown fields are all duplicated in one place.
      return new Envelope(this);
    }

    /// <summary>Field number for the "protocol_version" field.</summary>
    public const int ProtocolVersionFieldNumber = 1;
    /// <summary>
    /// The default 0 means the field is not written at all, so a receiver cannot tell an explicit 0
    /// from an absent version.
    /// </summary>
    private uint protocolVersion_;
    /// <summary>
    /// 当前是 1。后续服务端/客户端如果不兼容，必须递增版本并拒绝旧连接。
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public uint ProtocolVersion {
      get { return protocolVersion_; }
      set {
        protocolVersion_ = value;
      }
    }

    /// <summary>Field number for the "sequence" field.</summary>
    public const int SequenceFieldNumber = 2;
    /// <summary>
    /// Encoded as an unsigned varint. For example, 300 needs two bytes, so this field costs 1 tag
    /// byte plus 2 in CalculateSize.
    /// </summary>
    private ulong sequence_;
    /// <summary>
    /// 客户端为每个请求分配的递增序号，服务端响应时用 header.reply_to 回填。
    /// 这样可以在一条 Unix Socket 上关联并发请求。
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ulong Sequence {
      get { return sequence_; }
      set {
        sequence_ = value;
      }
    }

    /// <summary>Field number for the "session_id" field.</summary>
    public const int SessionIdFieldNumber = 3;
    /// <summary>
    /// Starts as the empty string rather than null, so the SessionId.Length checks in Equals,
    /// hashing, writing and merging never meet a null.
    /// </summary>
    private string sessionId_ = "";
    /// <summary>
    /// 会话级消息必须携带 session_id；Hello 消息此时允许为空。
    /// PC 侧用它防止 stale socket 或重复 attach 把事件投递到错误会话。
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string SessionId {
      get { return sessionId_; }
      set {
        // Null is rejected here with an ArgumentNullException. To clear the id, assign the empty
        // string, which is also what marks it as absent on the wire.
        sessionId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "monotonic_time_ms" field.</summary>
    public const int MonotonicTimeMsFieldNumber = 4;
    /// <summary>
    /// Written as a signed 64-bit varint: a negative value is sign-extended and costs ten bytes,
    /// while small non-negative times cost one or two.
    /// </summary>
    private long monotonicTimeMs_;
    /// <summary>
    /// Agent 发送时的进程 monotonic 时间，单位 ms。仅用于诊断 Agent 内部顺序，
    /// 跨机/跨进程同步仍必须以 PC 侧 receive time 为准。
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public long MonotonicTimeMs {
      get { return monotonicTimeMs_; }
      set {
        monotonicTimeMs_ = value;
      }
    }

    /// <summary>Field number for the "hello_request" field.</summary>
    public const int HelloRequestFieldNumber = 10;
    /// <summary>
    /// 请求类消息：这些消息由 host/server 发起，response 需要 header.reply_to 对应 sequence。
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::ZalvaRel.Infrastructure.Android.Protocol.Proto.HelloRequest HelloRequest {
      // Returns null whenever another payload case is active. Callers must test PayloadCase or the
      // result for null rather than assume the message they expect arrived.
      get { return payloadCase_ == PayloadOneofCase.HelloRequest ? (global::ZalvaRel.Infrastructure.Android.Protocol.Proto.HelloRequest) payload_ : null; }
      set {
        // Assigning any payload overwrites the shared slot and discards the payload set before.
        // Assigning null resets the case to None instead of leaving a case with no object.
        payload_ = value;
        payloadCase_ = value == null ? PayloadOneofCase.None : PayloadOneofCase.HelloRequest;
      }
    }

    /// <summary>Field number for the "hello_response" field.</summary>
    public const int HelloResponseFieldNumber = 11;
    /// <summary>
    /// Shares the payload slot with every other case, so a HelloResponse set here replaces a
    /// HelloRequest set earlier on the same envelope.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::ZalvaRel.Infrastructure.Android.Protocol.Proto.HelloResponse HelloResponse {
      get { return payloadCase_ == PayloadOneofCase.HelloResponse ? (global::ZalvaRel.Infrastructure.Android.Protocol.Proto.HelloResponse) payload_ : null; }
      set {
        payload_ = value;
        payloadCase_ = value == null ? PayloadOneofCase.None : PayloadOneofCase.HelloResponse;
      }
    }

    /// <summary>Field number for the "start_session_request" field.</summary>
    public const int StartSessionRequestFieldNumber = 12;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::ZalvaRel.Infrastructure.Android.Protocol.Proto.StartSessionRequest StartSessionRequest {
      get { return payloadCase_ == PayloadOneofCase.StartSessionRequest ? (global::ZalvaRel.Infrastructure.Android.Protocol.Proto.StartSessionRequest) payload_ : null; }
      set {
        payload_ = value;
        payloadCase_ = value == null ? PayloadOneofCase.None : PayloadOneofCase.StartSessionRequest;
      }
    }

    /// <summary>Field number for the "stop_session_request" field.</summary>
    public const int StopSessionRequestFieldNumber = 13;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::ZalvaRel.Infrastructure.Android.Protocol.Proto.StopSessionRequest StopSessionRequest {
      get { return payloadCase_ == PayloadOneofCase.StopSessionRequest ? (global::ZalvaRel.Infrastructure.Android.Protocol.Proto.StopSessionRequest) payload_ : null; }
      set {
        payload_ = value;
        payloadCase_ = value == null ? PayloadOneofCase.None : PayloadOneofCase.StopSessionRequest;
      }
    }

    /// <summary>Field number for the "sample_notification" field.</summary>
    public const int SampleNotificationFieldNumber = 14;
    /// <summary>
    /// 高频事件：Agent 持续推送采样结果，PC 侧必须按 sample_index 和 device_time_ms/monotonic_time_ms 去重。
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::ZalvaRel.Infrastructure.Android.Protocol.Proto.SampleNotification SampleNotification {
      get { return payloadCase_ == PayloadOneofCase.SampleNotification ? (global::ZalvaRel.Infrastructure.Android.Protocol.Proto.SampleNotification) payload_ : null; }
      set {
        payload_ = value;
        payloadCase_ = value == null ? PayloadOneofCase.None : PayloadOneofCase.SampleNotification;
      }
    }

    /// <summary>Field number for the "screenshot_request" field.</summary>
    public const int ScreenshotRequestFieldNumber = 15;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::ZalvaRel.Infrastructure.Android.Protocol.Proto.ScreenshotRequest ScreenshotRequest {
      get { return payloadCase_ == PayloadOneofCase.ScreenshotRequest ? (global::ZalvaRel.Infrastructure.Android.Protocol.Proto.ScreenshotRequest) payload_ : null; }
      set {
        payload_ = value;
        payloadCase_ = value == null ? PayloadOneofCase.None : PayloadOneofCase.ScreenshotRequest;
      }
    }

    /// <summary>Field number for the "screenshot_notification" field.</summary>
    public const int ScreenshotNotificationFieldNumber = 16;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::ZalvaRel.Infrastructure.Android.Protocol.Proto.ScreenshotNotification ScreenshotNotification {
      // From field 16 upward the tag no longer fits in one byte, which is why this payload and the
      // following ones cost two tag bytes when written.
      get { return payloadCase_ == PayloadOneofCase.ScreenshotNotification ? (global::ZalvaRel.Infrastructure.Android.Protocol.Proto.ScreenshotNotification) payload_ : null; }
      set {
        payload_ = value;
        payloadCase_ = value == null ? PayloadOneofCase.None : PayloadOneofCase.ScreenshotNotification;
      }
    }

    /// <summary>Field number for the "screenshot_chunk" field.</summary>
    public const int ScreenshotChunkFieldNumber = 17;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::ZalvaRel.Infrastructure.Android.Protocol.Proto.ScreenshotChunk ScreenshotChunk {
      // Like the other payload getters, this returns the stored object itself, not a copy, so
      // changing it alters the envelope's payload.
      get { return payloadCase_ == PayloadOneofCase.ScreenshotChunk ? (global::ZalvaRel.Infrastructure.Android.Protocol.Proto.ScreenshotChunk) payload_ : null; }
      set {
        payload_ = value;
        payloadCase_ = value == null ? PayloadOneofCase.None : PayloadOneofCase.ScreenshotChunk;
      }
    }

    /// <summary>Field number for the "error_notification" field.</summary>
    public const int ErrorNotificationFieldNumber = 18;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::ZalvaRel.Infrastructure.Android.Protocol.Proto.ErrorNotification ErrorNotification {
      get { return payloadCase_ == PayloadOneofCase.ErrorNotification ? (global::ZalvaRel.Infrastructure.Android.Protocol.Proto.ErrorNotification) payload_ : null; }
      set {
        payload_ = value;
        payloadCase_ = value == null ? PayloadOneofCase.None : PayloadOneofCase.ErrorNotification;
      }
    }

    /// <summary>Field number for the "heartbeat" field.</summary>
    public const int HeartbeatFieldNumber = 19;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::ZalvaRel.Infrastructure.Android.Protocol.Proto.Heartbeat Heartbeat {
      get { return payloadCase_ == PayloadOneofCase.Heartbeat ? (global::ZalvaRel.Infrastructure.Android.Protocol.Proto.Heartbeat) payload_ : null; }
      set {
        payload_ = value;
        payloadCase_ = value == null ? PayloadOneofCase.None : PayloadOneofCase.Heartbeat;
      }
    }

    /// <summary>Field number for the "screenshot_stop_request" field.</summary>
    public const int ScreenshotStopRequestFieldNumber = 20;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::ZalvaRel.Infrastructure.Android.Protocol.Proto.ScreenshotStopRequest ScreenshotStopRequest {
      get { return payloadCase_ == PayloadOneofCase.ScreenshotStopRequest ? (global::ZalvaRel.Infrastructure.Android.Protocol.Proto.ScreenshotStopRequest) payload_ : null; }
      set {
        payload_ = value;
        payloadCase_ = value == null ? PayloadOneofCase.None : PayloadOneofCase.ScreenshotStopRequest;
      }
    }

    /// <summary>
    /// Single backing slot for all eleven payload properties. Only the payload setters and
    /// ClearPayload write it, and they set payloadCase_ in the same step, which keeps its runtime
    /// type in line with the case.
    /// </summary>
    private object payload_;
    /// <summary>Enum of possible cases for the "payload" oneof.</summary>
    public enum PayloadOneofCase {
      /// <summary>
      /// None is the state of a new envelope and of one whose payload was cleared or set to null.
      /// </summary>
      None = 0,
      /// <summary>
      /// Each case value equals the payload's wire field number, so (int)PayloadCase gives the
      /// field number; for example, Heartbeat is 19.
      /// </summary>
      HelloRequest = 10,
      HelloResponse = 11,
      StartSessionRequest = 12,
      StopSessionRequest = 13,
      SampleNotification = 14,
      ScreenshotRequest = 15,
      ScreenshotNotification = 16,
      ScreenshotChunk = 17,
      ErrorNotification = 18,
      Heartbeat = 19,
      ScreenshotStopRequest = 20,
    }
    /// <summary>
    /// Defaults to None, so a new envelope reports no payload and writes none.
    /// </summary>
    private PayloadOneofCase payloadCase_ = PayloadOneofCase.None;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public PayloadOneofCase PayloadCase {
      // Read-only: the case changes only through a payload setter or ClearPayload, which keeps it
      // in step with payload_.
      get { return payloadCase_; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearPayload() {
      // Both fields are reset together so the case and the stored object stay consistent for the
      // getters, hashing and serialisation.
      payloadCase_ = PayloadOneofCase.None;
      payload_ = null;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      // Any object that is not an Envelope, including null, becomes null through the as-cast and
      // so compares unequal.
      return Equals(other as Envelope);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(Envelope other) {
      // A null argument is never equal, and the same reference is equal without comparing any
      // fields.
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Header fields are compared by value; SessionId uses string value equality, so equal ids
      // from different buffers still match.
      if (ProtocolVersion != other.ProtocolVersion) return false;
      if (Sequence != other.Sequence) return false;
      if (SessionId != other.SessionId) return false;
      if (MonotonicTimeMs != other.MonotonicTimeMs) return false;
      // Each payload getter yields null unless its case is active, so these checks compare only
      // the active sub-messages and pass when both sides have that case unset. object.Equals then
      // defers to the sub-message's own Equals.
      if (!object.Equals(HelloRequest, other.HelloRequest)) return false;
      if (!object.Equals(HelloResponse, other.HelloResponse)) return false;
      if (!object.Equals(StartSessionRequest, other.StartSessionRequest)) return false;
      if (!object.Equals(StopSessionRequest, other.StopSessionRequest)) return false;
      if (!object.Equals(SampleNotification, other.SampleNotification)) return false;
      if (!object.Equals(ScreenshotRequest, other.ScreenshotRequest)) return false;
      if (!object.Equals(ScreenshotNotification, other.ScreenshotNotification)) return false;
      if (!object.Equals(ScreenshotChunk, other.ScreenshotChunk)) return false;
      if (!object.Equals(ErrorNotification, other.ErrorNotification)) return false;
      if (!object.Equals(Heartbeat, other.Heartbeat)) return false;
      if (!object.Equals(ScreenshotStopRequest, other.ScreenshotStopRequest)) return false;
      // The case is compared after the payloads. Unknown fields must also match, so an envelope
      // carrying extra unrecognised data is not equal to one without it.
      if (PayloadCase != other.PayloadCase) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // Starts from 1 and XORs in only non-default fields, so an unset field and one set to its
      // default hash the same, matching Equals, which treats them as equal.
      int hash = 1;
      if (ProtocolVersion != 0U) hash ^= ProtocolVersion.GetHashCode();
      if (Sequence != 0UL) hash ^= Sequence.GetHashCode();
      if (SessionId.Length != 0) hash ^= SessionId.GetHashCode();
      if (MonotonicTimeMs != 0L) hash ^= MonotonicTimeMs.GetHashCode();
      // Only the active payload's hash is mixed in, and the case guard keeps the null returned for
      // inactive cases from being dereferenced.
      if (payloadCase_ == PayloadOneofCase.HelloRequest) hash ^= HelloRequest.GetHashCode();
      if (payloadCase_ == PayloadOneofCase.HelloResponse) hash ^= HelloResponse.GetHashCode();
      if (payloadCase_ == PayloadOneofCase.StartSessionRequest) hash ^= StartSessionRequest.GetHashCode();
      if (payloadCase_ == PayloadOneofCase.StopSessionRequest) hash ^= StopSessionRequest.GetHashCode();
      if (payloadCase_ == PayloadOneofCase.SampleNotification) hash ^= SampleNotification.GetHashCode();
      if (payloadCase_ == PayloadOneofCase.ScreenshotRequest) hash ^= ScreenshotRequest.GetHashCode();
      if (payloadCase_ == PayloadOneofCase.ScreenshotNotification) hash ^= ScreenshotNotification.GetHashCode();
      if (payloadCase_ == PayloadOneofCase.ScreenshotChunk) hash ^= ScreenshotChunk.GetHashCode();
      if (payloadCase_ == PayloadOneofCase.ErrorNotification) hash ^= ErrorNotification.GetHashCode();
      if (payloadCase_ == PayloadOneofCase.Heartbeat) hash ^= Heartbeat.GetHashCode();
      if (payloadCase_ == PayloadOneofCase.ScreenshotStopRequest) hash ^= ScreenshotStopRequest.GetHashCode();
      // Folding in the case number separates envelopes whose payload hashes collide but whose
      // cases differ.
      hash ^= (int) payloadCase_;
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      // Produces diagnostic JSON through the protobuf JsonFormatter, and this is what the
      // DebuggerDisplay attribute on the class shows.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      // Routes through the buffer-based writer, which ends in InternalWriteTo below.
      output.WriteRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Default values are skipped: a zero, empty or unset field produces no bytes, so an envelope
      // with nothing set and no unknown fields serialises to zero bytes.
      if (ProtocolVersion != 0) {
        // The tag byte is (field number << 3) | wire type: 8 is field 1 with varint type 0, and 26
        // below is field 3 with length-delimited type 2.
        output.WriteRawTag(8);
        output.WriteUInt32(ProtocolVersion);
      }
      // Sequence 0 counts as absent, so a message numbered 0 goes out with no sequence field and
      // reads back as 0 anyway.
      if (Sequence != 0) {
        output.WriteRawTag(16);
        output.WriteUInt64(Sequence);
      }
      if (SessionId.Length != 0) {
        output.WriteRawTag(26);
        output.WriteString(SessionId);
      }
      if (MonotonicTimeMs != 0L) {
        output.WriteRawTag(32);
        output.WriteInt64(MonotonicTimeMs);
      }
      if (payloadCase_ == PayloadOneofCase.HelloRequest) {
        // 82 is field 10 with wire type 2 (10 × 8 + 2), and WriteMessage prefixes the sub-message
        // with its length.
        output.WriteRawTag(82);
        output.WriteMessage(HelloRequest);
      }
      if (payloadCase_ == PayloadOneofCase.HelloResponse) {
        output.WriteRawTag(90);
        output.WriteMessage(HelloResponse);
      }
      if (payloadCase_ == PayloadOneofCase.StartSessionRequest) {
        output.WriteRawTag(98);
        output.WriteMessage(StartSessionRequest);
      }
      if (payloadCase_ == PayloadOneofCase.StopSessionRequest) {
        output.WriteRawTag(106);
        output.WriteMessage(StopSessionRequest);
      }
      if (payloadCase_ == PayloadOneofCase.SampleNotification) {
        output.WriteRawTag(114);
        output.WriteMessage(SampleNotification);
      }
      if (payloadCase_ == PayloadOneofCase.ScreenshotRequest) {
        output.WriteRawTag(122);
        output.WriteMessage(ScreenshotRequest);
      }
      if (payloadCase_ == PayloadOneofCase.ScreenshotNotification) {
        // Field 16 gives tag 16 × 8 + 2 = 130, which as a varint needs two bytes: 130 & 0x7F = 2
        // with the continuation bit set is 0x82 = 130, then 130 >> 7 = 1.
        output.WriteRawTag(130, 1);
        output.WriteMessage(ScreenshotNotification);
      }
      if (payloadCase_ == PayloadOneofCase.ScreenshotChunk) {
        output.WriteRawTag(138, 1);
        output.WriteMessage(ScreenshotChunk);
      }
      if (payloadCase_ == PayloadOneofCase.ErrorNotification) {
        output.WriteRawTag(146, 1);
        output.WriteMessage(ErrorNotification);
      }
      if (payloadCase_ == PayloadOneofCase.Heartbeat) {
        output.WriteRawTag(154, 1);
        output.WriteMessage(Heartbeat);
      }
      if (payloadCase_ == PayloadOneofCase.ScreenshotStopRequest) {
        output.WriteRawTag(162, 1);
        output.WriteMessage(ScreenshotStopRequest);
      }
      // Unknown fields are written after all known fields, so data this class could not interpret
      // is passed on unchanged.
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      // Must mirror InternalWriteTo exactly, because callers use this count to size buffers and
      // length prefixes. Each branch adds the tag length plus the value size.
      int size = 0;
      if (ProtocolVersion != 0) {
        // For example, ProtocolVersion 1 costs 1 tag byte plus a 1-byte varint, 2 bytes in total.
        size += 1 + pb::CodedOutputStream.ComputeUInt32Size(ProtocolVersion);
      }
      if (Sequence != 0) {
        size += 1 + pb::CodedOutputStream.ComputeUInt64Size(Sequence);
      }
      if (SessionId.Length != 0) {
        // ComputeStringSize counts the UTF-8 byte length plus its varint length prefix, so a
        // 36-character ASCII id costs 1 + 1 + 36 = 38 bytes.
        size += 1 + pb::CodedOutputStream.ComputeStringSize(SessionId);
      }
      if (MonotonicTimeMs != 0L) {
        size += 1 + pb::CodedOutputStream.ComputeInt64Size(MonotonicTimeMs);
      }
      if (payloadCase_ == PayloadOneofCase.HelloRequest) {
        // ComputeMessageSize already includes the nested message's length prefix, so only the
        // 1-byte tag is added here.
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(HelloRequest);
      }
      if (payloadCase_ == PayloadOneofCase.HelloResponse) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(HelloResponse);
      }
      if (payloadCase_ == PayloadOneofCase.StartSessionRequest) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(StartSessionRequest);
      }
      if (payloadCase_ == PayloadOneofCase.StopSessionRequest) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(StopSessionRequest);
      }
      if (payloadCase_ == PayloadOneofCase.SampleNotification) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(SampleNotification);
      }
      if (payloadCase_ == PayloadOneofCase.ScreenshotRequest) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(ScreenshotRequest);
      }
      if (payloadCase_ == PayloadOneofCase.ScreenshotNotification) {
        // Two tag bytes from here on, matching the two-byte tags written for fields 16 to 20.
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(ScreenshotNotification);
      }
      if (payloadCase_ == PayloadOneofCase.ScreenshotChunk) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(ScreenshotChunk);
      }
      if (payloadCase_ == PayloadOneofCase.ErrorNotification) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(ErrorNotification);
      }
      if (payloadCase_ == PayloadOneofCase.Heartbeat) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(Heartbeat);
      }
      if (payloadCase_ == PayloadOneofCase.ScreenshotStopRequest) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(ScreenshotStopRequest);
      }
      // Counted so the total covers the unknown bytes that InternalWriteTo appends.
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(Envelope other) {
      // Merging from null does nothing instead of failing.
      if (other == null) {
        return;
      }
      // Scalars are overwritten only when the source holds a non-default value, so merging can
      // never reset a field back to 0 or to the empty string.
      if (other.ProtocolVersion != 0) {
        ProtocolVersion = other.ProtocolVersion;
      }
      if (other.Sequence != 0) {
        Sequence = other.Sequence;
      }
      if (other.SessionId.Length != 0) {
        SessionId = other.SessionId;
      }
      if (other.MonotonicTimeMs != 0L) {
        MonotonicTimeMs = other.MonotonicTimeMs;
      }
      // When the source payload has the same case as this one, its fields are merged into the
      // existing sub-message. When the case differs, the getter here returns null, a new empty
      // sub-message is assigned in place of the current payload, and the source is merged into it.
      switch (other.PayloadCase) {
        case PayloadOneofCase.HelloRequest:
          if (HelloRequest == null) {
            // Assigning through the setter also switches payloadCase_, which drops any payload of
            // a different case.
            HelloRequest = new global::ZalvaRel.Infrastructure.Android.Protocol.Proto.HelloRequest();
          }
          HelloRequest.MergeFrom(other.HelloRequest);
          break;
        case PayloadOneofCase.HelloResponse:
          if (HelloResponse == null) {
            HelloResponse = new global::ZalvaRel.Infrastructure.Android.Protocol.Proto.HelloResponse();
          }
          HelloResponse.MergeFrom(other.HelloResponse);
          break;
        case PayloadOneofCase.StartSessionRequest:
          if (StartSessionRequest == null) {
            StartSessionRequest = new global::ZalvaRel.Infrastructure.Android.Protocol.Proto.StartSessionRequest();
          }
          StartSessionRequest.MergeFrom(other.StartSessionRequest);
          break;
        case PayloadOneofCase.StopSessionRequest:
          if (StopSessionRequest == null) {
            StopSessionRequest = new global::ZalvaRel.Infrastructure.Android.Protocol.Proto.StopSessionRequest();
          }
          StopSessionRequest.MergeFrom(other.StopSessionRequest);
          break;
        case PayloadOneofCase.SampleNotification:
          if (SampleNotification == null) {
            SampleNotification = new global::ZalvaRel.Infrastructure.Android.Protocol.Proto.SampleNotification();
          }
          SampleNotification.MergeFrom(other.SampleNotification);
          break;
        case PayloadOneofCase.ScreenshotRequest:
          if (ScreenshotRequest == null) {
            ScreenshotRequest = new global::ZalvaRel.Infrastructure.Android.Protocol.Proto.ScreenshotRequest();
          }
          ScreenshotRequest.MergeFrom(other.ScreenshotRequest);
          break;
        case PayloadOneofCase.ScreenshotNotification:
          if (ScreenshotNotification == null) {
            ScreenshotNotification = new global::ZalvaRel.Infrastructure.Android.Protocol.Proto.ScreenshotNotification();
          }
          ScreenshotNotification.MergeFrom(other.ScreenshotNotification);
          break;
        case PayloadOneofCase.ScreenshotChunk:
          if (ScreenshotChunk == null) {
            ScreenshotChunk = new global::ZalvaRel.Infrastructure.Android.Protocol.Proto.ScreenshotChunk();
          }
          ScreenshotChunk.MergeFrom(other.ScreenshotChunk);
          break;
        case PayloadOneofCase.ErrorNotification:
          if (ErrorNotification == null) {
            ErrorNotification = new global::ZalvaRel.Infrastructure.Android.Protocol.Proto.ErrorNotification();
          }
          ErrorNotification.MergeFrom(other.ErrorNotification);
          break;
        case PayloadOneofCase.Heartbeat:
          if (Heartbeat == null) {
            Heartbeat = new global::ZalvaRel.Infrastructure.Android.Protocol.Proto.Heartbeat();
          }
          Heartbeat.MergeFrom(other.Heartbeat);
          break;
        case PayloadOneofCase.ScreenshotStopRequest:
          if (ScreenshotStopRequest == null) {
            ScreenshotStopRequest = new global::ZalvaRel.Infrastructure.Android.Protocol.Proto.ScreenshotStopRequest();
          }
          ScreenshotStopRequest.MergeFrom(other.ScreenshotStopRequest);
          break;
      }

      // Unknown fields from both envelopes are combined rather than replaced.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      // Hands off to InternalMergeFrom through the buffer-based reader; the fields read are merged
      // into this instance rather than replacing it wholesale.
      input.ReadRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of the input, which ends the loop; each pass handles one
      // field.
      while ((tag = input.ReadTag()) != 0) {
      // Cases match the full tag value, field number and wire type together. A known field
      // arriving with another wire type, such as field 1 as length-delimited tag 10, falls to
      // default and is kept as unknown.
      switch(tag) {
          default:
            // Unrecognised fields are consumed and stored, so parsing carries on and those bytes
            // are written back on the next serialisation.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 8: {
            // A repeated scalar tag simply overwrites the earlier value, so the last occurrence in
            // the stream wins.
            ProtocolVersion = input.ReadUInt32();
            break;
          }
          case 16: {
            Sequence = input.ReadUInt64();
            break;
          }
          case 26: {
            SessionId = input.ReadString();
            break;
          }
          case 32: {
            MonotonicTimeMs = input.ReadInt64();
            break;
          }
          case 82: {
            // A new sub-message is built first, and if the same case is already active its
            // contents are merged in, so two occurrences of field 10 in one stream combine instead
            // of the later one replacing the earlier.
            global::ZalvaRel.Infrastructure.Android.Protocol.Proto.HelloRequest subBuilder = new global::ZalvaRel.Infrastructure.Android.Protocol.Proto.HelloRequest();
            if (payloadCase_ == PayloadOneofCase.HelloRequest) {
              subBuilder.MergeFrom(HelloRequest);
            }
            input.ReadMessage(subBuilder);
            // Assigning at the end sets the case and drops a payload of any other case, so the
            // last payload field in the stream decides the final case.
            HelloRequest = subBuilder;
            break;
          }
          case 90: {
            global::ZalvaRel.Infrastructure.Android.Protocol.Proto.HelloResponse subBuilder = new global::ZalvaRel.Infrastructure.Android.Protocol.Proto.HelloResponse();
            if (payloadCase_ == PayloadOneofCase.HelloResponse) {
              subBuilder.MergeFrom(HelloResponse);
            }
            input.ReadMessage(subBuilder);
            HelloResponse = subBuilder;
            break;
          }
          case 98: {
            global::ZalvaRel.Infrastructure.Android.Protocol.Proto.StartSessionRequest subBuilder = new global::ZalvaRel.Infrastructure.Android.Protocol.Proto.StartSessionRequest();
            if (payloadCase_ == PayloadOneofCase.StartSessionRequest) {
              subBuilder.MergeFrom(StartSessionRequest);
            }
            input.ReadMessage(subBuilder);
            StartSessionRequest = subBuilder;
            break;
          }
          case 106: {
            global::ZalvaRel.Infrastructure.Android.Protocol.Proto.StopSessionRequest subBuilder = new global::ZalvaRel.Infrastructure.Android.Protocol.Proto.StopSessionRequest();
            if (payloadCase_ == PayloadOneofCase.StopSessionRequest) {
              subBuilder.MergeFrom(StopSessionRequest);
            }
            input.ReadMessage(subBuilder);
            StopSessionRequest = subBuilder;
            break;
          }
          case 114: {
            global::ZalvaRel.Infrastructure.Android.Protocol.Proto.SampleNotification subBuilder = new global::ZalvaRel.Infrastructure.Android.Protocol.Proto.SampleNotification();
            if (payloadCase_ == PayloadOneofCase.SampleNotification) {
              subBuilder.MergeFrom(SampleNotification);
            }
            input.ReadMessage(subBuilder);
            SampleNotification = subBuilder;
            break;
          }
          case 122: {
            global::ZalvaRel.Infrastructure.Android.Protocol.Proto.ScreenshotRequest subBuilder = new global::ZalvaRel.Infrastructure.Android.Protocol.Proto.ScreenshotRequest();
            if (payloadCase_ == PayloadOneofCase.ScreenshotRequest) {
              subBuilder.MergeFrom(ScreenshotRequest);
            }
            input.ReadMessage(subBuilder);
            ScreenshotRequest = subBuilder;
            break;
          }
          // 130 is the decoded tag for field 16, the value written as the two bytes 130, 1 in
          // InternalWriteTo.
          case 130: {
            global::ZalvaRel.Infrastructure.Android.Protocol.Proto.ScreenshotNotification subBuilder = new global::ZalvaRel.Infrastructure.Android.Protocol.Proto.ScreenshotNotification();
            if (payloadCase_ == PayloadOneofCase.ScreenshotNotification) {
              subBuilder.MergeFrom(ScreenshotNotification);
            }
            input.ReadMessage(subBuilder);
            ScreenshotNotification = subBuilder;
            break;
          }
          case 138: {
            global::ZalvaRel.Infrastructure.Android.Protocol.Proto.ScreenshotChunk subBuilder = new global::ZalvaRel.Infrastructure.Android.Protocol.Proto.ScreenshotChunk();
            if (payloadCase_ == PayloadOneofCase.ScreenshotChunk) {
              subBuilder.MergeFrom(ScreenshotChunk);
            }
            input.ReadMessage(subBuilder);
            ScreenshotChunk = subBuilder;
            break;
          }
          case 146: {
            global::ZalvaRel.Infrastructure.Android.Protocol.Proto.ErrorNotification subBuilder = new global::ZalvaRel.Infrastructure.Android.Protocol.Proto.ErrorNotification();
            if (payloadCase_ == PayloadOneofCase.ErrorNotification) {
              subBuilder.MergeFrom(ErrorNotification);
            }
            input.ReadMessage(subBuilder);
            ErrorNotification = subBuilder;
            break;
          }
          case 154: {
            global::ZalvaRel.Infrastructure.Android.Protocol.Proto.Heartbeat subBuilder = new global::ZalvaRel.Infrastructure.Android.Protocol.Proto.Heartbeat();
            if (payloadCase_ == PayloadOneofCase.Heartbeat) {
              subBuilder.MergeFrom(Heartbeat);
            }
            input.ReadMessage(subBuilder);
            Heartbeat = subBuilder;
            break;
          }
          // Last known payload, field 20 with tag 162; it follows the same merge-then-assign
          // pattern as the other payload cases.
          case 162: {
            global::ZalvaRel.Infrastructure.Android.Protocol.Proto.ScreenshotStopRequest subBuilder = new global::ZalvaRel.Infrastructure.Android.Protocol.Proto.ScreenshotStopRequest();
            if (payloadCase_ == PayloadOneofCase.ScreenshotStopRequest) {
              subBuilder.MergeFrom(ScreenshotStopRequest);
            }
            input.ReadMessage(subBuilder);
            ScreenshotStopRequest = subBuilder;
            break;
          }
        }
      }
    }
  }

}

#endregion


#endregion Designer generated code
