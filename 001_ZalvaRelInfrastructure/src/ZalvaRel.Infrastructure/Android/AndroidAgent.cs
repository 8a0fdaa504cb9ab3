/*
 * Holds one sample of readings under field numbers 1 to 37: scalars named for frame timing, CPU,
 * GPU, memory, network and disk, plus lists, string-keyed maps and a list of
 * UnityCustomMetricPoint messages, all as a Google.Protobuf message. Every member works from the
 * same private backing fields. InternalMergeFrom fills them from wire tags, InternalWriteTo emits
 * them in ascending field-number order, and CalculateSize must predict exactly the byte count
 * InternalWriteTo produces. A scalar at its default (zero or empty string) is never written,
 * hashed or merged, so an unset field and one set to zero cannot be told apart. A new field must
 * be added in the copy constructor, Equals, GetHashCode, InternalWriteTo, CalculateSize, both
 * MergeFrom overloads and InternalMergeFrom together.
 */
using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;

namespace ZalvaRel.Infrastructure.Android.Protocol.Proto;

#pragma warning disable 1591, 0612, 3021, 8981
/// <summary>
/// The debugger shows the JSON text from ToString, and the nq specifier drops the surrounding
/// quotes.
/// </summary>
[global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
public sealed class SampleNotification : pb::IMessage<SampleNotification>
    , pb::IBufferMessage
{
    /// <summary>
    /// A single shared parser whose factory builds an empty SampleNotification for each parse
    /// before input is merged into it.
    /// </summary>
    private static readonly pb::MessageParser<SampleNotification> _parser = new pb::MessageParser<SampleNotification>(() => new SampleNotification());
    /// <summary>
    /// Stays null until InternalMergeFrom meets a tag that no case handles, or until MergeFrom
    /// copies unknowns from another message. Those fields are written back out after the known
    /// ones, so they survive a parse-and-write round trip.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;

    /// <summary>
    /// Each FieldNumber constant is the schema number. The wire tag is number shifted left three
    /// bits, OR'd with the wire type: field 1 as a length-delimited string gives 1&lt;&lt;3|2 = 10,
    /// the tag checked in InternalWriteTo and InternalMergeFrom.
    /// </summary>
    public const int DeviceIdFieldNumber = 1;
    /// <summary>
    /// String fields start as "" rather than null, and their setters reject null. That lets every
    /// method call .Length on them without a null check.
    /// </summary>
    private string deviceId_ = "";

    public const int AppPidFieldNumber = 2;
    private int appPid_;

    public const int FpsFieldNumber = 3;
    private double fps_;

    public const int FrameTimeMsFieldNumber = 4;
    private double frameTimeMs_;

    public const int CpuProcessPercentFieldNumber = 5;
    private double cpuProcessPercent_;

    public const int CpuTotalPercentFieldNumber = 6;
    private double cpuTotalPercent_;

    public const int GpuBackendFieldNumber = 7;
    /// <summary>
    /// As with deviceId_, the empty string is the default, and GpuBackend is only written when its
    /// Length is non-zero.
    /// </summary>
    private string gpuBackend_ = "";

    public const int MemoryPssKbFieldNumber = 8;
    private int memoryPssKb_;

    public const int MemoryJavaKbFieldNumber = 9;
    private int memoryJavaKb_;

    public const int MemoryNativeKbFieldNumber = 10;
    private int memoryNativeKb_;

    public const int TimestampUnixMsFieldNumber = 11;
    private long timestampUnixMs_;

    public const int RelativeMsFieldNumber = 12;
    private long relativeMs_;

    public const int GpuCountersFieldNumber = 13;
    /// <summary>
    /// Map entries travel as small nested messages with the key as field 1 (tag 10, string) and the
    /// value as field 2 (tag 17 = 2&lt;&lt;3|1, a fixed 64-bit double). The whole entry uses tag
    /// 106 = 13&lt;&lt;3|2.
    /// </summary>
    private static readonly pbc::MapField<string, double>.Codec _map_gpuCounters_codec
        = new pbc::MapField<string, double>.Codec(pb::FieldCodec.ForString(10, ""), pb::FieldCodec.ForDouble(17, 0D), 106);
    /// <summary>
    /// Readonly here but reassigned in the copy constructor, which is allowed only inside a
    /// constructor. Callers get no setter and must change the map in place.
    /// </summary>
    private readonly pbc::MapField<string, double> gpuCounters_ = new pbc::MapField<string, double>();

    public const int CpuCorePercentsFieldNumber = 14;
    /// <summary>
    /// Tag 114 = 14&lt;&lt;3|2 makes the codec write the list packed, as one length-delimited block
    /// of 8-byte doubles, instead of one tag per element.
    /// </summary>
    private static readonly pb::FieldCodec<double> _repeated_cpuCorePercents_codec
        = pb::FieldCodec.ForDouble(114);
    private readonly pbc::RepeatedField<double> cpuCorePercents_ = new pbc::RepeatedField<double>();

    public const int CpuCoreFreqKhzFieldNumber = 15;
    /// <summary>
    /// Tag 122 = 15&lt;&lt;3|2 is the packed form, so all frequencies share one length prefix and
    /// are stored as varints inside it.
    /// </summary>
    private static readonly pb::FieldCodec<long> _repeated_cpuCoreFreqKhz_codec
        = pb::FieldCodec.ForInt64(122);
    private readonly pbc::RepeatedField<long> cpuCoreFreqKhz_ = new pbc::RepeatedField<long>();

    public const int CpuCoreGovernorsFieldNumber = 16;
    /// <summary>
    /// Strings cannot be packed, so 130 = 16&lt;&lt;3|2 is written before every element. Because
    /// 130 is at least 128, each tag costs two bytes.
    /// </summary>
    private static readonly pb::FieldCodec<string> _repeated_cpuCoreGovernors_codec
        = pb::FieldCodec.ForString(130);
    private readonly pbc::RepeatedField<string> cpuCoreGovernors_ = new pbc::RepeatedField<string>();

    public const int CpuTemperatureCelsiusFieldNumber = 17;
    private double cpuTemperatureCelsius_;

    public const int GpuModelFieldNumber = 18;
    private string gpuModel_ = "";

    public const int MemoryPssBreakdownKbFieldNumber = 19;
    /// <summary>
    /// Here the value is an int32 varint, tag 16 = 2&lt;&lt;3|0. The entry tag is 154 =
    /// 19&lt;&lt;3|2.
    /// </summary>
    private static readonly pbc::MapField<string, int>.Codec _map_memoryPssBreakdownKb_codec
        = new pbc::MapField<string, int>.Codec(pb::FieldCodec.ForString(10, ""), pb::FieldCodec.ForInt32(16, 0), 154);
    private readonly pbc::MapField<string, int> memoryPssBreakdownKb_ = new pbc::MapField<string, int>();

    public const int MemoryRssKbFieldNumber = 20;
    private int memoryRssKb_;

    public const int MemorySwapKbFieldNumber = 21;
    private int memorySwapKb_;

    public const int MemoryUssKbFieldNumber = 22;
    private int memoryUssKb_;

    public const int MemoryVirtualKbFieldNumber = 23;
    private int memoryVirtualKb_;

    public const int MemoryAvailableKbFieldNumber = 24;
    private int memoryAvailableKb_;

    public const int MemoryDetailBreakdownKbFieldNumber = 25;
    /// <summary>
    /// Same key/value layout as memoryPssBreakdownKb_, under entry tag 202 = 25&lt;&lt;3|2.
    /// </summary>
    private static readonly pbc::MapField<string, int>.Codec _map_memoryDetailBreakdownKb_codec
        = new pbc::MapField<string, int>.Codec(pb::FieldCodec.ForString(10, ""), pb::FieldCodec.ForInt32(16, 0), 202);
    private readonly pbc::MapField<string, int> memoryDetailBreakdownKb_ = new pbc::MapField<string, int>();

    public const int NetworkSendKbPerSFieldNumber = 26;
    private double networkSendKbPerS_;

    public const int NetworkRecvKbPerSFieldNumber = 27;
    private double networkRecvKbPerS_;

    public const int GpuUsagePercentFieldNumber = 28;
    private double gpuUsagePercent_;

    public const int GpuFreqKhzFieldNumber = 29;
    private long gpuFreqKhz_;

    public const int GpuTemperatureCelsiusFieldNumber = 30;
    private double gpuTemperatureCelsius_;

    public const int SamplingDiagnosticsFieldNumber = 31;
    /// <summary>
    /// Values are int64 varints (tag 16), so a large count costs more bytes than a small one. The
    /// entry tag is 250 = 31&lt;&lt;3|2.
    /// </summary>
    private static readonly pbc::MapField<string, long>.Codec _map_samplingDiagnostics_codec
        = new pbc::MapField<string, long>.Codec(pb::FieldCodec.ForString(10, ""), pb::FieldCodec.ForInt64(16, 0L), 250);
    private readonly pbc::MapField<string, long> samplingDiagnostics_ = new pbc::MapField<string, long>();

    public const int UnityCustomMetricsFieldNumber = 32;
    /// <summary>
    /// Each element is a nested message under tag 258 = 32&lt;&lt;3|2, parsed by
    /// UnityCustomMetricPoint.Parser and sized by its own CalculateSize.
    /// </summary>
    private static readonly pb::FieldCodec<UnityCustomMetricPoint> _repeated_unityCustomMetrics_codec
        = pb::FieldCodec.ForMessage(258, UnityCustomMetricPoint.Parser);
    private readonly pbc::RepeatedField<UnityCustomMetricPoint> unityCustomMetrics_ = new pbc::RepeatedField<UnityCustomMetricPoint>();

    public const int UnityCustomLabelFieldNumber = 33;
    private string unityCustomLabel_ = "";

    public const int UnityCustomNotesFieldNumber = 34;
    /// <summary>
    /// Unpacked strings, one tag 274 = 34&lt;&lt;3|2 per note, so an empty list writes nothing.
    /// </summary>
    private static readonly pb::FieldCodec<string> _repeated_unityCustomNotes_codec
        = pb::FieldCodec.ForString(274);
    private readonly pbc::RepeatedField<string> unityCustomNotes_ = new pbc::RepeatedField<string>();

    public const int FrameTimesMsX10FieldNumber = 35;
    /// <summary>
    /// Packed int32 list under tag 282 = 35&lt;&lt;3|2. On input InternalMergeFrom also accepts the
    /// unpacked tag 280.
    /// </summary>
    private static readonly pb::FieldCodec<int> _repeated_frameTimesMsX10_codec
        = pb::FieldCodec.ForInt32(282);
    private readonly pbc::RepeatedField<int> frameTimesMsX10_ = new pbc::RepeatedField<int>();

    public const int DiskReadBytesPerSFieldNumber = 36;
    private double diskReadBytesPerS_;

    public const int DiskWriteBytesPerSFieldNumber = 37;
    private double diskWriteBytesPerS_;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<SampleNotification> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Looks up the descriptor by position 1 in AndroidAgentReflection.Descriptor.MessageTypes,
      // so reflection and JSON formatting depend on that index matching this message.
      get { return AndroidAgentReflection.Descriptor.MessageTypes[1]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      // Explicit IMessage implementation that forwards to the static descriptor, so code holding
      // only an IMessage sees the same metadata.
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public SampleNotification() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public SampleNotification(SampleNotification other) : this() {
      // Deep copy. Scalars and immutable strings are copied as values, while every list and map
      // below is cloned, so changing the copy's collections leaves other untouched.
      deviceId_ = other.deviceId_;
      appPid_ = other.appPid_;
      fps_ = other.fps_;
      frameTimeMs_ = other.frameTimeMs_;
      cpuProcessPercent_ = other.cpuProcessPercent_;
      cpuTotalPercent_ = other.cpuTotalPercent_;
      gpuBackend_ = other.gpuBackend_;
      memoryPssKb_ = other.memoryPssKb_;
      memoryJavaKb_ = other.memoryJavaKb_;
      memoryNativeKb_ = other.memoryNativeKb_;
      timestampUnixMs_ = other.timestampUnixMs_;
      relativeMs_ = other.relativeMs_;
      // Clone gives the copy its own MapField. A plain reference copy would let both messages
      // mutate one dictionary.
      gpuCounters_ = other.gpuCounters_.Clone();
      cpuCorePercents_ = other.cpuCorePercents_.Clone();
      cpuCoreFreqKhz_ = other.cpuCoreFreqKhz_.Clone();
      cpuCoreGovernors_ = other.cpuCoreGovernors_.Clone();
      cpuTemperatureCelsius_ = other.cpuTemperatureCelsius_;
      gpuModel_ = other.gpuModel_;
      memoryPssBreakdownKb_ = other.memoryPssBreakdownKb_.Clone();
      memoryRssKb_ = other.memoryRssKb_;
      memorySwapKb_ = other.memorySwapKb_;
      memoryUssKb_ = other.memoryUssKb_;
      memoryVirtualKb_ = other.memoryVirtualKb_;
      memoryAvailableKb_ = other.memoryAvailableKb_;
      memoryDetailBreakdownKb_ = other.memoryDetailBreakdownKb_.Clone();
      networkSendKbPerS_ = other.networkSendKbPerS_;
      networkRecvKbPerS_ = other.networkRecvKbPerS_;
      gpuUsagePercent_ = other.gpuUsagePercent_;
      gpuFreqKhz_ = other.gpuFreqKhz_;
      gpuTemperatureCelsius_ = other.gpuTemperatureCelsius_;
      samplingDiagnostics_ = other.samplingDiagnostics_.Clone();
      unityCustomMetrics_ = other.unityCustomMetrics_.Clone();
      unityCustomLabel_ = other.unityCustomLabel_;
      unityCustomNotes_ = other.unityCustomNotes_.Clone();
      frameTimesMsX10_ = other.frameTimesMsX10_.Clone();
      diskReadBytesPerS_ = other.diskReadBytesPerS_;
      diskWriteBytesPerS_ = other.diskWriteBytesPerS_;
      // Unknown fields are cloned too, so a copied message writes the same extra bytes as its
      // source.
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public SampleNotification Clone() {
      // Delegates to the copy constructor, so Clone shares its deep-copy rules.
      return new SampleNotification(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string DeviceId {
      get { return deviceId_; }
      set {
        // CheckNotNull throws ArgumentNullException for null. This keeps the "never null" rule
        // that Equals, GetHashCode, CalculateSize and InternalWriteTo rely on.
        deviceId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int AppPid {
      get { return appPid_; }
      set {
        // No range check: negative values are accepted, and on the wire they cost ten bytes as
        // varints (see CalculateSize).
        appPid_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public double Fps {
      get { return fps_; }
      set {
        fps_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public double FrameTimeMs {
      get { return frameTimeMs_; }
      set {
        frameTimeMs_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public double CpuProcessPercent {
      get { return cpuProcessPercent_; }
      set {
        cpuProcessPercent_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public double CpuTotalPercent {
      get { return cpuTotalPercent_; }
      set {
        cpuTotalPercent_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string GpuBackend {
      get { return gpuBackend_; }
      set {
        // Same null guard as DeviceId, so a parse can only store a string the reader produced.
        gpuBackend_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int MemoryPssKb {
      get { return memoryPssKb_; }
      set {
        memoryPssKb_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int MemoryJavaKb {
      get { return memoryJavaKb_; }
      set {
        memoryJavaKb_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int MemoryNativeKb {
      get { return memoryNativeKb_; }
      set {
        memoryNativeKb_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public long TimestampUnixMs {
      get { return timestampUnixMs_; }
      set {
        timestampUnixMs_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public long RelativeMs {
      get { return relativeMs_; }
      set {
        relativeMs_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::MapField<string, double> GpuCounters {
      // Map and list properties have no setter. Callers fill them with Add or the indexer, and
      // MergeFrom and InternalMergeFrom add to the same instance.
      get { return gpuCounters_; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::RepeatedField<double> CpuCorePercents {
      get { return cpuCorePercents_; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::RepeatedField<long> CpuCoreFreqKhz {
      get { return cpuCoreFreqKhz_; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::RepeatedField<string> CpuCoreGovernors {
      get { return cpuCoreGovernors_; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public double CpuTemperatureCelsius {
      get { return cpuTemperatureCelsius_; }
      set {
        cpuTemperatureCelsius_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string GpuModel {
      get { return gpuModel_; }
      set {
        // Null is rejected like the other string setters. An empty string is allowed and means
        // "not written".
        gpuModel_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::MapField<string, int> MemoryPssBreakdownKb {
      get { return memoryPssBreakdownKb_; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int MemoryRssKb {
      get { return memoryRssKb_; }
      set {
        memoryRssKb_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int MemorySwapKb {
      get { return memorySwapKb_; }
      set {
        memorySwapKb_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int MemoryUssKb {
      get { return memoryUssKb_; }
      set {
        memoryUssKb_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int MemoryVirtualKb {
      get { return memoryVirtualKb_; }
      set {
        memoryVirtualKb_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int MemoryAvailableKb {
      get { return memoryAvailableKb_; }
      set {
        memoryAvailableKb_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::MapField<string, int> MemoryDetailBreakdownKb {
      get { return memoryDetailBreakdownKb_; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public double NetworkSendKbPerS {
      get { return networkSendKbPerS_; }
      set {
        networkSendKbPerS_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public double NetworkRecvKbPerS {
      get { return networkRecvKbPerS_; }
      set {
        networkRecvKbPerS_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public double GpuUsagePercent {
      get { return gpuUsagePercent_; }
      set {
        gpuUsagePercent_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public long GpuFreqKhz {
      get { return gpuFreqKhz_; }
      set {
        gpuFreqKhz_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public double GpuTemperatureCelsius {
      get { return gpuTemperatureCelsius_; }
      set {
        gpuTemperatureCelsius_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::MapField<string, long> SamplingDiagnostics {
      get { return samplingDiagnostics_; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::RepeatedField<UnityCustomMetricPoint> UnityCustomMetrics {
      get { return unityCustomMetrics_; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string UnityCustomLabel {
      get { return unityCustomLabel_; }
      set {
        // Null is rejected. An empty label is simply skipped when serializing.
        unityCustomLabel_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::RepeatedField<string> UnityCustomNotes {
      get { return unityCustomNotes_; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::RepeatedField<int> FrameTimesMsX10 {
      // The list is returned as-is, and its int values are written packed under tag 282.
      get { return frameTimesMsX10_; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public double DiskReadBytesPerS {
      get { return diskReadBytesPerS_; }
      set {
        diskReadBytesPerS_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public double DiskWriteBytesPerS {
      get { return diskWriteBytesPerS_; }
      set {
        diskWriteBytesPerS_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      // The as cast yields null for a non-SampleNotification argument, which the typed overload
      // turns into false.
      return Equals(other as SampleNotification);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(SampleNotification other) {
      // A null argument is never equal, even to a message whose fields are all default.
      if (ReferenceEquals(other, null)) {
        return false;
      }
      // Same-instance shortcut, which skips comparing all 37 fields and the collections.
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // String != uses ordinal content comparison, so "abc" and "ABC" make the messages unequal.
      if (DeviceId != other.DeviceId) return false;
      if (AppPid != other.AppPid) return false;
      // Doubles are compared by their 64-bit patterns rather than with ==. Two NaN readings
      // therefore count as equal, while 0.0 and -0.0 do not, which keeps Equals reflexive for NaN.
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(Fps, other.Fps)) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(FrameTimeMs, other.FrameTimeMs)) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(CpuProcessPercent, other.CpuProcessPercent)) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(CpuTotalPercent, other.CpuTotalPercent)) return false;
      if (GpuBackend != other.GpuBackend) return false;
      if (MemoryPssKb != other.MemoryPssKb) return false;
      if (MemoryJavaKb != other.MemoryJavaKb) return false;
      if (MemoryNativeKb != other.MemoryNativeKb) return false;
      if (TimestampUnixMs != other.TimestampUnixMs) return false;
      if (RelativeMs != other.RelativeMs) return false;
      // MapField equality checks the same keys with equal values, so two maps built in different
      // insertion order still compare equal.
      if (!GpuCounters.Equals(other.GpuCounters)) return false;
      // RepeatedField equality compares element by element in order, so [10, 20] and [20, 10] make
      // the messages unequal.
      if(!cpuCorePercents_.Equals(other.cpuCorePercents_)) return false;
      if(!cpuCoreFreqKhz_.Equals(other.cpuCoreFreqKhz_)) return false;
      if(!cpuCoreGovernors_.Equals(other.cpuCoreGovernors_)) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(CpuTemperatureCelsius, other.CpuTemperatureCelsius)) return false;
      if (GpuModel != other.GpuModel) return false;
      if (!MemoryPssBreakdownKb.Equals(other.MemoryPssBreakdownKb)) return false;
      if (MemoryRssKb != other.MemoryRssKb) return false;
      if (MemorySwapKb != other.MemorySwapKb) return false;
      if (MemoryUssKb != other.MemoryUssKb) return false;
      if (MemoryVirtualKb != other.MemoryVirtualKb) return false;
      if (MemoryAvailableKb != other.MemoryAvailableKb) return false;
      if (!MemoryDetailBreakdownKb.Equals(other.MemoryDetailBreakdownKb)) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(NetworkSendKbPerS, other.NetworkSendKbPerS)) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(NetworkRecvKbPerS, other.NetworkRecvKbPerS)) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(GpuUsagePercent, other.GpuUsagePercent)) return false;
      if (GpuFreqKhz != other.GpuFreqKhz) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(GpuTemperatureCelsius, other.GpuTemperatureCelsius)) return false;
      if (!SamplingDiagnostics.Equals(other.SamplingDiagnostics)) return false;
      // Element comparison calls each UnityCustomMetricPoint's own Equals, so nested differences
      // also make the messages unequal.
      if(!unityCustomMetrics_.Equals(other.unityCustomMetrics_)) return false;
      if (UnityCustomLabel != other.UnityCustomLabel) return false;
      if(!unityCustomNotes_.Equals(other.unityCustomNotes_)) return false;
      if(!frameTimesMsX10_.Equals(other.frameTimesMsX10_)) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(DiskReadBytesPerS, other.DiskReadBytesPerS)) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(DiskWriteBytesPerS, other.DiskWriteBytesPerS)) return false;
      // The static object.Equals treats two null unknown sets as equal, and a null set as unequal
      // to a non-null one.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // Starts at 1 and XORs in each field's hash. A message with only AppPid = 5 hashes to 1 ^ 5
      // = 4, since an int's hash is its value.
      int hash = 1;
      // Default scalars are skipped, so an empty message hashes to 1 plus whatever its empty
      // collections contribute. Equal messages still hash alike, because skipping depends only on
      // the value.
      if (DeviceId.Length != 0) hash ^= DeviceId.GetHashCode();
      if (AppPid != 0) hash ^= AppPid.GetHashCode();
      // The bitwise comparer's hash matches its Equals, so two NaN fields hash alike, as Equals
      // requires.
      if (Fps != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(Fps);
      if (FrameTimeMs != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(FrameTimeMs);
      if (CpuProcessPercent != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(CpuProcessPercent);
      if (CpuTotalPercent != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(CpuTotalPercent);
      if (GpuBackend.Length != 0) hash ^= GpuBackend.GetHashCode();
      if (MemoryPssKb != 0) hash ^= MemoryPssKb.GetHashCode();
      if (MemoryJavaKb != 0) hash ^= MemoryJavaKb.GetHashCode();
      if (MemoryNativeKb != 0) hash ^= MemoryNativeKb.GetHashCode();
      if (TimestampUnixMs != 0L) hash ^= TimestampUnixMs.GetHashCode();
      if (RelativeMs != 0L) hash ^= RelativeMs.GetHashCode();
      // Collections are XORed in whether empty or not, because the map or list computes its own
      // hash from its contents.
      hash ^= GpuCounters.GetHashCode();
      hash ^= cpuCorePercents_.GetHashCode();
      hash ^= cpuCoreFreqKhz_.GetHashCode();
      hash ^= cpuCoreGovernors_.GetHashCode();
      if (CpuTemperatureCelsius != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(CpuTemperatureCelsius);
      if (GpuModel.Length != 0) hash ^= GpuModel.GetHashCode();
      hash ^= MemoryPssBreakdownKb.GetHashCode();
      if (MemoryRssKb != 0) hash ^= MemoryRssKb.GetHashCode();
      if (MemorySwapKb != 0) hash ^= MemorySwapKb.GetHashCode();
      if (MemoryUssKb != 0) hash ^= MemoryUssKb.GetHashCode();
      if (MemoryVirtualKb != 0) hash ^= MemoryVirtualKb.GetHashCode();
      if (MemoryAvailableKb != 0) hash ^= MemoryAvailableKb.GetHashCode();
      hash ^= MemoryDetailBreakdownKb.GetHashCode();
      if (NetworkSendKbPerS != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(NetworkSendKbPerS);
      if (NetworkRecvKbPerS != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(NetworkRecvKbPerS);
      if (GpuUsagePercent != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(GpuUsagePercent);
      if (GpuFreqKhz != 0L) hash ^= GpuFreqKhz.GetHashCode();
      if (GpuTemperatureCelsius != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(GpuTemperatureCelsius);
      hash ^= SamplingDiagnostics.GetHashCode();
      hash ^= unityCustomMetrics_.GetHashCode();
      if (UnityCustomLabel.Length != 0) hash ^= UnityCustomLabel.GetHashCode();
      hash ^= unityCustomNotes_.GetHashCode();
      hash ^= frameTimesMsX10_.GetHashCode();
      if (DiskReadBytesPerS != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(DiskReadBytesPerS);
      if (DiskWriteBytesPerS != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(DiskWriteBytesPerS);
      // Unknown fields are hashed only when present, mirroring the null handling in Equals.
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      // Renders the message as JSON text for diagnostics. The DebuggerDisplay attribute shows this
      // string.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      // WriteRawMessage goes through the IBufferMessage path below. The caller sizes buffers with
      // CalculateSize, so both must stay in step.
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Fields are written in ascending field-number order. A string gets tag 10 and then a varint
      // length followed by its UTF-8 bytes.
      if (DeviceId.Length != 0) {
        output.WriteRawTag(10);
        output.WriteString(DeviceId);
      }
      if (AppPid != 0) {
        // Tag 16 = 2<<3|0 marks a varint. WriteInt32 sign-extends negatives to 64 bits, which is
        // why they take ten bytes.
        output.WriteRawTag(16);
        output.WriteInt32(AppPid);
      }
      if (Fps != 0D) {
        // Tag 25 = 3<<3|1 marks a fixed 64-bit value, so a double always takes exactly 8 bytes
        // after the tag.
        output.WriteRawTag(25);
        output.WriteDouble(Fps);
      }
      if (FrameTimeMs != 0D) {
        output.WriteRawTag(33);
        output.WriteDouble(FrameTimeMs);
      }
      if (CpuProcessPercent != 0D) {
        output.WriteRawTag(41);
        output.WriteDouble(CpuProcessPercent);
      }
      if (CpuTotalPercent != 0D) {
        output.WriteRawTag(49);
        output.WriteDouble(CpuTotalPercent);
      }
      if (GpuBackend.Length != 0) {
        output.WriteRawTag(58);
        output.WriteString(GpuBackend);
      }
      if (MemoryPssKb != 0) {
        output.WriteRawTag(64);
        output.WriteInt32(MemoryPssKb);
      }
      if (MemoryJavaKb != 0) {
        output.WriteRawTag(72);
        output.WriteInt32(MemoryJavaKb);
      }
      if (MemoryNativeKb != 0) {
        output.WriteRawTag(80);
        output.WriteInt32(MemoryNativeKb);
      }
      if (TimestampUnixMs != 0L) {
        output.WriteRawTag(88);
        output.WriteInt64(TimestampUnixMs);
      }
      if (RelativeMs != 0L) {
        output.WriteRawTag(96);
        output.WriteInt64(RelativeMs);
      }
      // Writes one tag-106 entry per key. An empty map writes nothing, which is how "no counters"
      // is represented on the wire.
      gpuCounters_.WriteTo(ref output, _map_gpuCounters_codec);
      // Packed write: one tag 114, one byte-length prefix, then 8 bytes per double, or nothing at
      // all when the list is empty.
      cpuCorePercents_.WriteTo(ref output, _repeated_cpuCorePercents_codec);
      cpuCoreFreqKhz_.WriteTo(ref output, _repeated_cpuCoreFreqKhz_codec);
      cpuCoreGovernors_.WriteTo(ref output, _repeated_cpuCoreGovernors_codec);
      if (CpuTemperatureCelsius != 0D) {
        // Tags from field 16 up need two varint bytes: 137 carries the low seven bits 9 with the
        // continuation bit, and 1 adds 128, giving 137 = 17<<3|1.
        output.WriteRawTag(137, 1);
        output.WriteDouble(CpuTemperatureCelsius);
      }
      if (GpuModel.Length != 0) {
        // 146,1 decodes to 18 + 128 = 146 = 18<<3|2, a length-delimited string.
        output.WriteRawTag(146, 1);
        output.WriteString(GpuModel);
      }
      memoryPssBreakdownKb_.WriteTo(ref output, _map_memoryPssBreakdownKb_codec);
      if (MemoryRssKb != 0) {
        // 160,1 decodes to 32 + 128 = 160 = 20<<3|0, a varint.
        output.WriteRawTag(160, 1);
        output.WriteInt32(MemoryRssKb);
      }
      if (MemorySwapKb != 0) {
        output.WriteRawTag(168, 1);
        output.WriteInt32(MemorySwapKb);
      }
      if (MemoryUssKb != 0) {
        output.WriteRawTag(176, 1);
        output.WriteInt32(MemoryUssKb);
      }
      if (MemoryVirtualKb != 0) {
        output.WriteRawTag(184, 1);
        output.WriteInt32(MemoryVirtualKb);
      }
      if (MemoryAvailableKb != 0) {
        output.WriteRawTag(192, 1);
        output.WriteInt32(MemoryAvailableKb);
      }
      memoryDetailBreakdownKb_.WriteTo(ref output, _map_memoryDetailBreakdownKb_codec);
      if (NetworkSendKbPerS != 0D) {
        // 209,1 decodes to 81 + 128 = 209 = 26<<3|1, a fixed 64-bit double.
        output.WriteRawTag(209, 1);
        output.WriteDouble(NetworkSendKbPerS);
      }
      if (NetworkRecvKbPerS != 0D) {
        output.WriteRawTag(217, 1);
        output.WriteDouble(NetworkRecvKbPerS);
      }
      if (GpuUsagePercent != 0D) {
        output.WriteRawTag(225, 1);
        output.WriteDouble(GpuUsagePercent);
      }
      if (GpuFreqKhz != 0L) {
        output.WriteRawTag(232, 1);
        output.WriteInt64(GpuFreqKhz);
      }
      if (GpuTemperatureCelsius != 0D) {
        output.WriteRawTag(241, 1);
        output.WriteDouble(GpuTemperatureCelsius);
      }
      samplingDiagnostics_.WriteTo(ref output, _map_samplingDiagnostics_codec);
      unityCustomMetrics_.WriteTo(ref output, _repeated_unityCustomMetrics_codec);
      if (UnityCustomLabel.Length != 0) {
        // 138,2 decodes to 10 + 2*128 = 266 = 33<<3|2, the tag InternalMergeFrom matches for this
        // label.
        output.WriteRawTag(138, 2);
        output.WriteString(UnityCustomLabel);
      }
      unityCustomNotes_.WriteTo(ref output, _repeated_unityCustomNotes_codec);
      frameTimesMsX10_.WriteTo(ref output, _repeated_frameTimesMsX10_codec);
      if (DiskReadBytesPerS != 0D) {
        // 161,2 decodes to 33 + 256 = 289 = 36<<3|1. DiskWriteBytesPerS below likewise gives 169,2
        // = 297 = 37<<3|1.
        output.WriteRawTag(161, 2);
        output.WriteDouble(DiskReadBytesPerS);
      }
      if (DiskWriteBytesPerS != 0D) {
        output.WriteRawTag(169, 2);
        output.WriteDouble(DiskWriteBytesPerS);
      }
      // Unknown fields go after every known one, keeping their original bytes for readers that
      // know those numbers.
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      // Each branch must match the matching branch in InternalWriteTo byte for byte. If it
      // undercounts, a caller-allocated buffer is too small for the write.
      int size = 0;
      if (DeviceId.Length != 0) {
        // 1 is the one-byte tag. ComputeStringSize adds the length prefix and the UTF-8 bytes, so
        // DeviceId "abc" costs 1 + 1 + 3 = 5 bytes.
        size += 1 + pb::CodedOutputStream.ComputeStringSize(DeviceId);
      }
      if (AppPid != 0) {
        // A varint's size depends on its value: AppPid 100 costs 1 + 1 = 2 bytes, while -1 costs 1
        // + 10 = 11.
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(AppPid);
      }
      if (Fps != 0D) {
        // A fixed double needs no computation: one tag byte plus 8 value bytes, so Fps 60.0 adds
        // 9.
        size += 1 + 8;
      }
      if (FrameTimeMs != 0D) {
        size += 1 + 8;
      }
      if (CpuProcessPercent != 0D) {
        size += 1 + 8;
      }
      if (CpuTotalPercent != 0D) {
        size += 1 + 8;
      }
      if (GpuBackend.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(GpuBackend);
      }
      if (MemoryPssKb != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(MemoryPssKb);
      }
      if (MemoryJavaKb != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(MemoryJavaKb);
      }
      if (MemoryNativeKb != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(MemoryNativeKb);
      }
      if (TimestampUnixMs != 0L) {
        size += 1 + pb::CodedOutputStream.ComputeInt64Size(TimestampUnixMs);
      }
      if (RelativeMs != 0L) {
        size += 1 + pb::CodedOutputStream.ComputeInt64Size(RelativeMs);
      }
      size += gpuCounters_.CalculateSize(_map_gpuCounters_codec);
      // The codec supplies the tag and packing rules. Five doubles cost 1 tag + 1 length + 40 = 42
      // bytes, and an empty list costs 0.
      size += cpuCorePercents_.CalculateSize(_repeated_cpuCorePercents_codec);
      size += cpuCoreFreqKhz_.CalculateSize(_repeated_cpuCoreFreqKhz_codec);
      size += cpuCoreGovernors_.CalculateSize(_repeated_cpuCoreGovernors_codec);
      if (CpuTemperatureCelsius != 0D) {
        // From field 16 on the tag takes two bytes, so each double adds 2 + 8 = 10.
        size += 2 + 8;
      }
      if (GpuModel.Length != 0) {
        // Two tag bytes plus the length prefix and text: GpuModel "ab" costs 2 + 1 + 2 = 5.
        size += 2 + pb::CodedOutputStream.ComputeStringSize(GpuModel);
      }
      size += memoryPssBreakdownKb_.CalculateSize(_map_memoryPssBreakdownKb_codec);
      if (MemoryRssKb != 0) {
        size += 2 + pb::CodedOutputStream.ComputeInt32Size(MemoryRssKb);
      }
      if (MemorySwapKb != 0) {
        size += 2 + pb::CodedOutputStream.ComputeInt32Size(MemorySwapKb);
      }
      if (MemoryUssKb != 0) {
        size += 2 + pb::CodedOutputStream.ComputeInt32Size(MemoryUssKb);
      }
      if (MemoryVirtualKb != 0) {
        size += 2 + pb::CodedOutputStream.ComputeInt32Size(MemoryVirtualKb);
      }
      if (MemoryAvailableKb != 0) {
        size += 2 + pb::CodedOutputStream.ComputeInt32Size(MemoryAvailableKb);
      }
      size += memoryDetailBreakdownKb_.CalculateSize(_map_memoryDetailBreakdownKb_codec);
      if (NetworkSendKbPerS != 0D) {
        size += 2 + 8;
      }
      if (NetworkRecvKbPerS != 0D) {
        size += 2 + 8;
      }
      if (GpuUsagePercent != 0D) {
        size += 2 + 8;
      }
      if (GpuFreqKhz != 0L) {
        size += 2 + pb::CodedOutputStream.ComputeInt64Size(GpuFreqKhz);
      }
      if (GpuTemperatureCelsius != 0D) {
        size += 2 + 8;
      }
      size += samplingDiagnostics_.CalculateSize(_map_samplingDiagnostics_codec);
      // Each nested metric adds its tag, its length prefix and its own CalculateSize result.
      size += unityCustomMetrics_.CalculateSize(_repeated_unityCustomMetrics_codec);
      if (UnityCustomLabel.Length != 0) {
        size += 2 + pb::CodedOutputStream.ComputeStringSize(UnityCustomLabel);
      }
      size += unityCustomNotes_.CalculateSize(_repeated_unityCustomNotes_codec);
      size += frameTimesMsX10_.CalculateSize(_repeated_frameTimesMsX10_codec);
      if (DiskReadBytesPerS != 0D) {
        size += 2 + 8;
      }
      if (DiskWriteBytesPerS != 0D) {
        size += 2 + 8;
      }
      // Unknown fields count exactly what they will write, so a round-tripped message keeps the
      // same size.
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(SampleNotification other) {
      // Merging null is a no-op rather than an error.
      if (other == null) {
        return;
      }
      // A scalar is copied only when other's value is non-default, so merging in a zero or empty
      // string never clears a value already set here.
      if (other.DeviceId.Length != 0) {
        DeviceId = other.DeviceId;
      }
      if (other.AppPid != 0) {
        AppPid = other.AppPid;
      }
      if (other.Fps != 0D) {
        Fps = other.Fps;
      }
      if (other.FrameTimeMs != 0D) {
        FrameTimeMs = other.FrameTimeMs;
      }
      if (other.CpuProcessPercent != 0D) {
        CpuProcessPercent = other.CpuProcessPercent;
      }
      if (other.CpuTotalPercent != 0D) {
        CpuTotalPercent = other.CpuTotalPercent;
      }
      if (other.GpuBackend.Length != 0) {
        GpuBackend = other.GpuBackend;
      }
      if (other.MemoryPssKb != 0) {
        MemoryPssKb = other.MemoryPssKb;
      }
      if (other.MemoryJavaKb != 0) {
        MemoryJavaKb = other.MemoryJavaKb;
      }
      if (other.MemoryNativeKb != 0) {
        MemoryNativeKb = other.MemoryNativeKb;
      }
      if (other.TimestampUnixMs != 0L) {
        TimestampUnixMs = other.TimestampUnixMs;
      }
      if (other.RelativeMs != 0L) {
        RelativeMs = other.RelativeMs;
      }
      // Keys from other are added to this map, and a key present in both takes other's value.
      gpuCounters_.MergeFrom(other.gpuCounters_);
      // Lists append rather than replace: merging [3] into [1, 2] gives [1, 2, 3].
      cpuCorePercents_.Add(other.cpuCorePercents_);
      cpuCoreFreqKhz_.Add(other.cpuCoreFreqKhz_);
      cpuCoreGovernors_.Add(other.cpuCoreGovernors_);
      if (other.CpuTemperatureCelsius != 0D) {
        CpuTemperatureCelsius = other.CpuTemperatureCelsius;
      }
      if (other.GpuModel.Length != 0) {
        GpuModel = other.GpuModel;
      }
      memoryPssBreakdownKb_.MergeFrom(other.memoryPssBreakdownKb_);
      if (other.MemoryRssKb != 0) {
        MemoryRssKb = other.MemoryRssKb;
      }
      if (other.MemorySwapKb != 0) {
        MemorySwapKb = other.MemorySwapKb;
      }
      if (other.MemoryUssKb != 0) {
        MemoryUssKb = other.MemoryUssKb;
      }
      if (other.MemoryVirtualKb != 0) {
        MemoryVirtualKb = other.MemoryVirtualKb;
      }
      if (other.MemoryAvailableKb != 0) {
        MemoryAvailableKb = other.MemoryAvailableKb;
      }
      memoryDetailBreakdownKb_.MergeFrom(other.memoryDetailBreakdownKb_);
      if (other.NetworkSendKbPerS != 0D) {
        NetworkSendKbPerS = other.NetworkSendKbPerS;
      }
      if (other.NetworkRecvKbPerS != 0D) {
        NetworkRecvKbPerS = other.NetworkRecvKbPerS;
      }
      if (other.GpuUsagePercent != 0D) {
        GpuUsagePercent = other.GpuUsagePercent;
      }
      if (other.GpuFreqKhz != 0L) {
        GpuFreqKhz = other.GpuFreqKhz;
      }
      if (other.GpuTemperatureCelsius != 0D) {
        GpuTemperatureCelsius = other.GpuTemperatureCelsius;
      }
      samplingDiagnostics_.MergeFrom(other.samplingDiagnostics_);
      // Appends other's metric elements after this message's own.
      unityCustomMetrics_.Add(other.unityCustomMetrics_);
      if (other.UnityCustomLabel.Length != 0) {
        UnityCustomLabel = other.UnityCustomLabel;
      }
      unityCustomNotes_.Add(other.unityCustomNotes_);
      frameTimesMsX10_.Add(other.frameTimesMsX10_);
      if (other.DiskReadBytesPerS != 0D) {
        DiskReadBytesPerS = other.DiskReadBytesPerS;
      }
      if (other.DiskWriteBytesPerS != 0D) {
        DiskWriteBytesPerS = other.DiskWriteBytesPerS;
      }
      // Unknown fields from both sides are combined, so neither message's extras are lost.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      // ReadRawMessage drives InternalMergeFrom. Input is merged into the current state rather
      // than replacing it, so reuse a fresh instance for a clean parse.
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at end of input, which ends the loop. Each case consumes exactly one
      // field value before the next tag is read.
      while ((tag = input.ReadTag()) != 0) {
      switch(tag) {
          // Any tag with no case, including a known field number sent with an unexpected wire type
          // (field 3 as varint tag 24, for example), is stored in _unknownFields instead of a
          // property.
          default:
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // When a scalar tag repeats in one input, each read overwrites the last, so the final
            // occurrence wins.
            DeviceId = input.ReadString();
            break;
          }
          case 16: {
            AppPid = input.ReadInt32();
            break;
          }
          case 25: {
            Fps = input.ReadDouble();
            break;
          }
          case 33: {
            FrameTimeMs = input.ReadDouble();
            break;
          }
          case 41: {
            CpuProcessPercent = input.ReadDouble();
            break;
          }
          case 49: {
            CpuTotalPercent = input.ReadDouble();
            break;
          }
          case 58: {
            GpuBackend = input.ReadString();
            break;
          }
          case 64: {
            MemoryPssKb = input.ReadInt32();
            break;
          }
          case 72: {
            MemoryJavaKb = input.ReadInt32();
            break;
          }
          case 80: {
            MemoryNativeKb = input.ReadInt32();
            break;
          }
          case 88: {
            TimestampUnixMs = input.ReadInt64();
            break;
          }
          case 96: {
            RelativeMs = input.ReadInt64();
            break;
          }
          case 106: {
            // Each tag-106 entry is decoded with the map codec and added to gpuCounters_, so
            // entries build up across the input.
            gpuCounters_.AddEntriesFrom(ref input, _map_gpuCounters_codec);
            break;
          }
          // Accepts both encodings: 114 is the packed block and 113 = 14<<3|1 is a single unpacked
          // double, so either kind of writer can be read.
          case 114:
          case 113: {
            cpuCorePercents_.AddEntriesFrom(ref input, _repeated_cpuCorePercents_codec);
            break;
          }
          // 122 is packed, and 120 = 15<<3|0 is one unpacked varint.
          case 122:
          case 120: {
            cpuCoreFreqKhz_.AddEntriesFrom(ref input, _repeated_cpuCoreFreqKhz_codec);
            break;
          }
          // Each tag-130 occurrence adds one string, in input order.
          case 130: {
            cpuCoreGovernors_.AddEntriesFrom(ref input, _repeated_cpuCoreGovernors_codec);
            break;
          }
          // The two-byte tag written as 137,1 arrives here as the single decoded number 137.
          case 137: {
            CpuTemperatureCelsius = input.ReadDouble();
            break;
          }
          case 146: {
            GpuModel = input.ReadString();
            break;
          }
          case 154: {
            memoryPssBreakdownKb_.AddEntriesFrom(ref input, _map_memoryPssBreakdownKb_codec);
            break;
          }
          case 160: {
            MemoryRssKb = input.ReadInt32();
            break;
          }
          case 168: {
            MemorySwapKb = input.ReadInt32();
            break;
          }
          case 176: {
            MemoryUssKb = input.ReadInt32();
            break;
          }
          case 184: {
            MemoryVirtualKb = input.ReadInt32();
            break;
          }
          case 192: {
            MemoryAvailableKb = input.ReadInt32();
            break;
          }
          case 202: {
            memoryDetailBreakdownKb_.AddEntriesFrom(ref input, _map_memoryDetailBreakdownKb_codec);
            break;
          }
          case 209: {
            NetworkSendKbPerS = input.ReadDouble();
            break;
          }
          case 217: {
            NetworkRecvKbPerS = input.ReadDouble();
            break;
          }
          case 225: {
            GpuUsagePercent = input.ReadDouble();
            break;
          }
          case 232: {
            GpuFreqKhz = input.ReadInt64();
            break;
          }
          case 241: {
            GpuTemperatureCelsius = input.ReadDouble();
            break;
          }
          case 250: {
            samplingDiagnostics_.AddEntriesFrom(ref input, _map_samplingDiagnostics_codec);
            break;
          }
          case 258: {
            // Each occurrence parses one nested metric message and appends it to the list.
            unityCustomMetrics_.AddEntriesFrom(ref input, _repeated_unityCustomMetrics_codec);
            break;
          }
          // 266 is the decoded value of the two-byte tag 138,2 written in InternalWriteTo.
          case 266: {
            UnityCustomLabel = input.ReadString();
            break;
          }
          case 274: {
            unityCustomNotes_.AddEntriesFrom(ref input, _repeated_unityCustomNotes_codec);
            break;
          }
          // 282 is the packed block, and 280 = 35<<3|0 is one unpacked int32 varint.
          case 282:
          case 280: {
            frameTimesMsX10_.AddEntriesFrom(ref input, _repeated_frameTimesMsX10_codec);
            break;
          }
          // 289 = 36<<3|1 and, below, 297 = 37<<3|1: the decoded forms of the two-byte tags 161,2
          // and 169,2.
          case 289: {
            DiskReadBytesPerS = input.ReadDouble();
            break;
          }
          case 297: {
            DiskWriteBytesPerS = input.ReadDouble();
            break;
          }
        }
      }
    }
  }
