/*
 * Defines a protobuf message that carries a protocol version and at most one payload, chosen from
 * six notification and request message kinds. The payload sits in one object field, and
 * payloadCase_ records which kind it is. Each typed property reads the payload only when the case
 * matches, and sets the payload and the case together. CalculateSize and InternalWriteTo serialize
 * the message, and InternalMergeFrom parses it; all three key each field by its wire tag, so field
 * numbers, tags and size prefixes must stay in step. Clone, Equals, GetHashCode and MergeFrom each
 * branch on the active case and handle only the payload that is set.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace ZalvaRel.Contracts.iOS.Protocol.Proto {

  /// <summary>
  /// The debugger display shows the ToString output, which is diagnostic JSON, without surrounding
  /// quotes.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class Envelope : pb::IMessage<Envelope>
      , pb::IBufferMessage
  {
    #region Fields
    /// <summary>Field number for the "protocol_version" field.</summary>
    public const int ProtocolVersionFieldNumber = 1;

    /// <summary>Field number for the "sample_notification" field.</summary>
    public const int SampleNotificationFieldNumber = 10;

    /// <summary>Field number for the "status_notification" field.</summary>
    public const int StatusNotificationFieldNumber = 11;

    /// <summary>Field number for the "error_notification" field.</summary>
    public const int ErrorNotificationFieldNumber = 12;

    /// <summary>Field number for the "screenshot_notification" field.</summary>
    public const int ScreenshotNotificationFieldNumber = 13;

    /// <summary>Field number for the "screenshot_request" field.</summary>
    public const int ScreenshotRequestFieldNumber = 20;

    /// <summary>Field number for the "screenshot_stop_request" field.</summary>
    public const int ScreenshotStopRequestFieldNumber = 21;

    /// <summary>
    /// This shared parser uses its factory to give each parse a fresh, empty Envelope for
    /// InternalMergeFrom to fill.
    /// </summary>
    private static readonly pb::MessageParser<Envelope> _parser = new pb::MessageParser<Envelope>(() => new Envelope());
    /// <summary>
    /// Holds fields read from the wire with tags this class does not recognize, so they are written
    /// back out and counted in size, equality and hashing; it stays null until such a field is
    /// seen.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;
    private uint protocolVersion_;
    /// <summary>
    /// Holds whichever payload message is active; its runtime type must match payloadCase_, because
    /// the getters cast it on that basis alone.
    /// </summary>
    private object payload_;
    /// <summary>
    /// Starts at None, so a new Envelope has no payload and every payload getter returns null.
    /// </summary>
    private Envelope.PayloadOneofCase payloadCase_ = Envelope.PayloadOneofCase.None;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<Envelope> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 0 ties this class to the first message type in the file descriptor, so Envelope must
      // stay first in that list.
      get { return global::ZalvaRel.Contracts.iOS.Protocol.Proto.IosDeviceStreamReflection.Descriptor.MessageTypes[0]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    #endregion

    #region Constructors

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public Envelope() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public Envelope(Envelope other) : this() {
      // Makes a deep copy: the version is a plain value, and only the active payload is cloned, so
      // the copy shares no payload message with the source.
      protocolVersion_ = other.protocolVersion_;
      switch (other.PayloadCase) {
        case PayloadOneofCase.SampleNotification:
          SampleNotification = other.SampleNotification.Clone();
          break;
        case PayloadOneofCase.StatusNotification:
          StatusNotification = other.StatusNotification.Clone();
          break;
        case PayloadOneofCase.ErrorNotification:
          ErrorNotification = other.ErrorNotification.Clone();
          break;
        case PayloadOneofCase.ScreenshotNotification:
          ScreenshotNotification = other.ScreenshotNotification.Clone();
          break;
        case PayloadOneofCase.ScreenshotRequest:
          ScreenshotRequest = other.ScreenshotRequest.Clone();
          break;
        case PayloadOneofCase.ScreenshotStopRequest:
          ScreenshotStopRequest = other.ScreenshotStopRequest.Clone();
          break;
      }

      // Unknown fields are cloned as well, so writing the copy reproduces the unrecognized data
      // held by the source.
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public Envelope Clone() {
      return new Envelope(this);
    }

    #endregion

    #region Properties

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public uint ProtocolVersion {
      get { return protocolVersion_; }
      set {
        protocolVersion_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public SampleNotification SampleNotification {
      // Returns null both when no payload is set and when a different kind is active; the case
      // check guards the cast.
      get { return payloadCase_ == PayloadOneofCase.SampleNotification ? (SampleNotification) payload_ : null; }
      set {
        payload_ = value;
        // The setter overwrites payload_ first, so assigning null clears the payload even if
        // another kind was active, and assigning a message replaces any other kind.
        payloadCase_ = value == null ? PayloadOneofCase.None : PayloadOneofCase.SampleNotification;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public StatusNotification StatusNotification {
      get { return payloadCase_ == PayloadOneofCase.StatusNotification ? (StatusNotification) payload_ : null; }
      set {
        payload_ = value;
        payloadCase_ = value == null ? PayloadOneofCase.None : PayloadOneofCase.StatusNotification;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ErrorNotification ErrorNotification {
      get { return payloadCase_ == PayloadOneofCase.ErrorNotification ? (ErrorNotification) payload_ : null; }
      set {
        payload_ = value;
        payloadCase_ = value == null ? PayloadOneofCase.None : PayloadOneofCase.ErrorNotification;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ScreenshotNotification ScreenshotNotification {
      get { return payloadCase_ == PayloadOneofCase.ScreenshotNotification ? (ScreenshotNotification) payload_ : null; }
      set {
        payload_ = value;
        payloadCase_ = value == null ? PayloadOneofCase.None : PayloadOneofCase.ScreenshotNotification;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ScreenshotRequest ScreenshotRequest {
      get { return payloadCase_ == PayloadOneofCase.ScreenshotRequest ? (ScreenshotRequest) payload_ : null; }
      set {
        payload_ = value;
        payloadCase_ = value == null ? PayloadOneofCase.None : PayloadOneofCase.ScreenshotRequest;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ScreenshotStopRequest ScreenshotStopRequest {
      get { return payloadCase_ == PayloadOneofCase.ScreenshotStopRequest ? (ScreenshotStopRequest) payload_ : null; }
      set {
        payload_ = value;
        payloadCase_ = value == null ? PayloadOneofCase.None : PayloadOneofCase.ScreenshotStopRequest;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public PayloadOneofCase PayloadCase {
      // Tells callers which payload is set; switch on this rather than probing each getter for
      // null.
      get { return payloadCase_; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearPayload() {
      // Resets the case and drops the reference together, keeping payload_ and payloadCase_
      // consistent.
      payloadCase_ = PayloadOneofCase.None;
      payload_ = null;
    }
    #endregion

    #region Methods

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      // The as cast turns any argument that is not an Envelope into null, which then compares
      // unequal.
      return Equals(other as Envelope);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(Envelope other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (ProtocolVersion != other.ProtocolVersion) return false;
      // Inactive payload getters return null, so a comparison fails only where one side has that
      // kind set or the two set messages differ in content.
      if (!object.Equals(SampleNotification, other.SampleNotification)) return false;
      if (!object.Equals(StatusNotification, other.StatusNotification)) return false;
      if (!object.Equals(ErrorNotification, other.ErrorNotification)) return false;
      if (!object.Equals(ScreenshotNotification, other.ScreenshotNotification)) return false;
      if (!object.Equals(ScreenshotRequest, other.ScreenshotRequest)) return false;
      if (!object.Equals(ScreenshotStopRequest, other.ScreenshotStopRequest)) return false;
      // The last checks require the active case and the retained unknown fields to match as well.
      if (PayloadCase != other.PayloadCase) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // Worked example: an envelope with version 0, no payload and no unknown fields starts at 1,
      // skips every conditional step, then XORs case None (0), giving 1.
      int hash = 1;
      // Version 0 is skipped, matching the serializer, which writes nothing for 0.
      if (ProtocolVersion != 0) hash ^= ProtocolVersion.GetHashCode();
      if (payloadCase_ == PayloadOneofCase.SampleNotification) hash ^= SampleNotification.GetHashCode();
      if (payloadCase_ == PayloadOneofCase.StatusNotification) hash ^= StatusNotification.GetHashCode();
      if (payloadCase_ == PayloadOneofCase.ErrorNotification) hash ^= ErrorNotification.GetHashCode();
      if (payloadCase_ == PayloadOneofCase.ScreenshotNotification) hash ^= ScreenshotNotification.GetHashCode();
      if (payloadCase_ == PayloadOneofCase.ScreenshotRequest) hash ^= ScreenshotRequest.GetHashCode();
      if (payloadCase_ == PayloadOneofCase.ScreenshotStopRequest) hash ^= ScreenshotStopRequest.GetHashCode();
      // XORing in the case number separates envelopes whose payloads hash alike but are of
      // different kinds.
      hash ^= (int) payloadCase_;
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      // Delegates to InternalWriteTo through the buffer-based writer.
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Each tag is the field number shifted left three bits, plus the wire type. The version is
      // field 1 as a varint, so its tag is 1 << 3 | 0 = 8. A value of zero is omitted because
      // proto3 treats it as the default.
      if (ProtocolVersion != 0) {
        output.WriteRawTag(8);
        output.WriteUInt32(ProtocolVersion);
      }
      if (payloadCase_ == PayloadOneofCase.SampleNotification) {
        // Payload messages use the length-delimited wire type 2, so field 10 gives 10 << 3 | 2 =
        // 82, and fields 11 to 13 give 90, 98 and 106.
        output.WriteRawTag(82);
        output.WriteMessage(SampleNotification);
      }
      if (payloadCase_ == PayloadOneofCase.StatusNotification) {
        output.WriteRawTag(90);
        output.WriteMessage(StatusNotification);
      }
      if (payloadCase_ == PayloadOneofCase.ErrorNotification) {
        output.WriteRawTag(98);
        output.WriteMessage(ErrorNotification);
      }
      if (payloadCase_ == PayloadOneofCase.ScreenshotNotification) {
        output.WriteRawTag(106);
        output.WriteMessage(ScreenshotNotification);
      }
      if (payloadCase_ == PayloadOneofCase.ScreenshotRequest) {
        // Field 20 gives tag 162, which needs two varint bytes: first the low seven bits with the
        // continuation bit set (34 | 128 = 162), then 162 >> 7 = 1. Field 21 gives 170, 1 in the
        // same way.
        output.WriteRawTag(162, 1);
        output.WriteMessage(ScreenshotRequest);
      }
      if (payloadCase_ == PayloadOneofCase.ScreenshotStopRequest) {
        output.WriteRawTag(170, 1);
        output.WriteMessage(ScreenshotStopRequest);
      }
      if (_unknownFields != null) {
        // Unrecognized fields read earlier are written last, after all known fields.
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      // The result must agree byte for byte with what InternalWriteTo emits, because an enclosing
      // message's length prefix is taken from it.
      int size = 0;
      if (ProtocolVersion != 0) {
        // One byte for tag 8 plus the varint size of the value; for example, version 300 takes two
        // varint bytes, so three bytes in total.
        size += 1 + pb::CodedOutputStream.ComputeUInt32Size(ProtocolVersion);
      }
      if (payloadCase_ == PayloadOneofCase.SampleNotification) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(SampleNotification);
      }
      if (payloadCase_ == PayloadOneofCase.StatusNotification) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(StatusNotification);
      }
      if (payloadCase_ == PayloadOneofCase.ErrorNotification) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(ErrorNotification);
      }
      if (payloadCase_ == PayloadOneofCase.ScreenshotNotification) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(ScreenshotNotification);
      }
      if (payloadCase_ == PayloadOneofCase.ScreenshotRequest) {
        // Two bytes here, because tags 162 and 170 each take two varint bytes; ComputeMessageSize
        // counts both the length prefix and the body.
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(ScreenshotRequest);
      }
      if (payloadCase_ == PayloadOneofCase.ScreenshotStopRequest) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(ScreenshotStopRequest);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(Envelope other) {
      // Merging from null changes nothing.
      if (other == null) {
        return;
      }
      // A zero version in the source counts as unset and does not overwrite this envelope's
      // version.
      if (other.ProtocolVersion != 0) {
        ProtocolVersion = other.ProtocolVersion;
      }
      // Only the source's active payload is merged; if the source has none, this envelope's
      // payload is left as it is.
      switch (other.PayloadCase) {
        case PayloadOneofCase.SampleNotification:
          // If this envelope holds a different payload kind, the getter returns null and a new
          // empty message replaces that payload. If it holds the same kind, the source's fields
          // are merged into it in place.
          if (SampleNotification == null) {
            SampleNotification = new SampleNotification();
          }
          SampleNotification.MergeFrom(other.SampleNotification);
          break;
        case PayloadOneofCase.StatusNotification:
          if (StatusNotification == null) {
            StatusNotification = new StatusNotification();
          }
          StatusNotification.MergeFrom(other.StatusNotification);
          break;
        case PayloadOneofCase.ErrorNotification:
          if (ErrorNotification == null) {
            ErrorNotification = new ErrorNotification();
          }
          ErrorNotification.MergeFrom(other.ErrorNotification);
          break;
        case PayloadOneofCase.ScreenshotNotification:
          if (ScreenshotNotification == null) {
            ScreenshotNotification = new ScreenshotNotification();
          }
          ScreenshotNotification.MergeFrom(other.ScreenshotNotification);
          break;
        case PayloadOneofCase.ScreenshotRequest:
          if (ScreenshotRequest == null) {
            ScreenshotRequest = new ScreenshotRequest();
          }
          ScreenshotRequest.MergeFrom(other.ScreenshotRequest);
          break;
        case PayloadOneofCase.ScreenshotStopRequest:
          if (ScreenshotStopRequest == null) {
            ScreenshotStopRequest = new ScreenshotStopRequest();
          }
          ScreenshotStopRequest.MergeFrom(other.ScreenshotStopRequest);
          break;
      }

      // The source's unknown fields are added to this envelope's own unknown fields.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      // Delegates to InternalMergeFrom through the buffer-based reader; parsing merges into the
      // existing state rather than clearing it first.
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // Reads tags until ReadTag returns 0, which marks the end of the input or of the enclosing
      // length-limited message.
      while ((tag = input.ReadTag()) != 0) {
      switch(tag) {
          default:
            // Any tag not listed below is kept as an unknown field rather than rejected; this
            // includes a known field number that arrives with an unexpected wire type.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 8: {
            // A repeated version field simply overwrites the earlier value, so the last value on
            // the wire wins.
            ProtocolVersion = input.ReadUInt32();
            break;
          }
          case 82: {
            SampleNotification subBuilder = new SampleNotification();
            // If the same payload kind is already set, its contents are copied into the fresh
            // message first so the incoming bytes merge onto them. A payload of a different kind
            // is discarded when the setter below runs.
            if (payloadCase_ == PayloadOneofCase.SampleNotification) {
              subBuilder.MergeFrom(SampleNotification);
            }
            // Reads the length-prefixed body into subBuilder.
            input.ReadMessage(subBuilder);
            SampleNotification = subBuilder;
            break;
          }
          case 90: {
            StatusNotification subBuilder = new StatusNotification();
            if (payloadCase_ == PayloadOneofCase.StatusNotification) {
              subBuilder.MergeFrom(StatusNotification);
            }
            input.ReadMessage(subBuilder);
            StatusNotification = subBuilder;
            break;
          }
          case 98: {
            ErrorNotification subBuilder = new ErrorNotification();
            if (payloadCase_ == PayloadOneofCase.ErrorNotification) {
              subBuilder.MergeFrom(ErrorNotification);
            }
            input.ReadMessage(subBuilder);
            ErrorNotification = subBuilder;
            break;
          }
          case 106: {
            ScreenshotNotification subBuilder = new ScreenshotNotification();
            if (payloadCase_ == PayloadOneofCase.ScreenshotNotification) {
              subBuilder.MergeFrom(ScreenshotNotification);
            }
            input.ReadMessage(subBuilder);
            ScreenshotNotification = subBuilder;
            break;
          }
          // ReadTag returns the full decoded tag, so the two-byte tags written by InternalWriteTo
          // arrive here as 162 and 170.
          case 162: {
            ScreenshotRequest subBuilder = new ScreenshotRequest();
            if (payloadCase_ == PayloadOneofCase.ScreenshotRequest) {
              subBuilder.MergeFrom(ScreenshotRequest);
            }
            input.ReadMessage(subBuilder);
            ScreenshotRequest = subBuilder;
            break;
          }
          case 170: {
            ScreenshotStopRequest subBuilder = new ScreenshotStopRequest();
            if (payloadCase_ == PayloadOneofCase.ScreenshotStopRequest) {
              subBuilder.MergeFrom(ScreenshotStopRequest);
            }
            input.ReadMessage(subBuilder);
            // The last payload on the wire wins, because each assignment switches payloadCase_ to
            // its own kind.
            ScreenshotStopRequest = subBuilder;
            break;
          }
        }
      }
    }
    #endregion

    #region Nested types
    /// <summary>
    /// Each value equals its payload's field number, and None (0) means no payload is set.
    /// </summary>
    public enum PayloadOneofCase {
      None = 0,
      SampleNotification = 10,
      StatusNotification = 11,
      ErrorNotification = 12,
      ScreenshotNotification = 13,
      ScreenshotRequest = 20,
      ScreenshotStopRequest = 21,
    }
    #endregion
  }

}

#endregion Designer generated code
