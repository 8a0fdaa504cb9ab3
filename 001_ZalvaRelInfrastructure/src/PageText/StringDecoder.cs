/*
 * Supplies every fixed string of the infrastructure through parameterless methods, each returning
 * one literal. The literals cover slices of the android_agent.proto descriptor in base64, the
 * property names of the generated Envelope and SampleNotification classes, separators, parameter
 * names, sysfs and proc paths read on the device, GPU family words and counter-name tokens.
 * Literals are interned, so each call returns the same string object and allocates nothing. The
 * descriptor slices only have meaning when concatenated in declaration order; the remaining
 * methods are independent lookups with no shared state and no required call order.
 */
namespace PageText;

/// <summary>
/// Fixed texts of the infrastructure: the android_agent.proto descriptor (base64, in pieces joined by
/// AndroidAgentReflection), the CLR names of its fields, separators, parameter names and device paths.
/// </summary>
public static class StringDecoder
{
    // android_agent.proto descriptor, base64.
    public static string BX() => "ChNhbmRyb2lkX2FnZW50LnByb3RvEhl6YWx2YXJlb";
    /// <summary>
    /// Each slice continues exactly where the previous literal stops and may break off inside a
    /// base64 group, so one slice alone need not be valid base64. Inserting, dropping, reordering
    /// or editing a slice can make the joined text undecodable, or can yield a descriptor that no
    /// longer parses. The method names differ only by letter case in pairs (BX and Bx are separate
    /// members), so a case-insensitive search or rename can confuse them.
    /// </summary>
    public static string Bx() => "C5hbmRyb2lkLmFnZW50LnYxGhxhbmRyb2lkX2FnZW";
    public static string BY() => "50X21lc3NhZ2VzLnByb3RvIqoHCghFbnZlbG9wZRI";
    public static string By() => "YChBwcm90b2NvbF92ZXJzaW9uGAEgASgNEhAKCHNl";
    public static string BZ() => "cXVlbmNlGAIgASgEEhIKCnNlc3Npb25faWQYAyABK";
    public static string Bz() => "AkSGQoRbW9ub3RvbmljX3RpbWVfbXMYBCABKAMSQA";
    public static string bA() => "oNaGVsbG9fcmVxdWVzdBgKIAEoCzInLnphbHZhcmV";
    public static string ba() => "sLmFuZHJvaWQuYWdlbnQudjEuSGVsbG9SZXF1ZXN0";
    public static string bB() => "SAASQgoOaGVsbG9fcmVzcG9uc2UYCyABKAsyKC56Y";
    public static string bb() => "Wx2YXJlbC5hbmRyb2lkLmFnZW50LnYxLkhlbGxvUm";
    public static string bC() => "VzcG9uc2VIABJPChVzdGFydF9zZXNzaW9uX3JlcXV";
    public static string bc() => "lc3QYDCABKAsyLi56YWx2YXJlbC5hbmRyb2lkLmFn";
    public static string bD() => "ZW50LnYxLlN0YXJ0U2Vzc2lvblJlcXVlc3RIABJNC";
    public static string bd() => "hRzdG9wX3Nlc3Npb25fcmVxdWVzdBgNIAEoCzItLn";
    public static string bE() => "phbHZhcmVsLmFuZHJvaWQuYWdlbnQudjEuU3RvcFN";
    public static string be() => "lc3Npb25SZXF1ZXN0SAASTAoTc2FtcGxlX25vdGlm";
    public static string bF() => "aWNhdGlvbhgOIAEoCzItLnphbHZhcmVsLmFuZHJva";
    public static string bf() => "WQuYWdlbnQudjEuU2FtcGxlTm90aWZpY2F0aW9uSA";
    public static string bG() => "ASSgoSc2NyZWVuc2hvdF9yZXF1ZXN0GA8gASgLMiw";
    public static string bg() => "uemFsdmFyZWwuYW5kcm9pZC5hZ2VudC52MS5TY3Jl";
    public static string bH() => "ZW5zaG90UmVxdWVzdEgAElQKF3NjcmVlbnNob3Rfb";
    public static string bh() => "m90aWZpY2F0aW9uGBAgASgLMjEuemFsdmFyZWwuYW";
    public static string bI() => "5kcm9pZC5hZ2VudC52MS5TY3JlZW5zaG90Tm90aWZ";
    public static string bi() => "pY2F0aW9uSAASRgoQc2NyZWVuc2hvdF9jaHVuaxgR";
    public static string bJ() => "IAEoCzIqLnphbHZhcmVsLmFuZHJvaWQuYWdlbnQud";
    public static string bj() => "jEuU2NyZWVuc2hvdENodW5rSAASSgoSZXJyb3Jfbm";
    public static string bK() => "90aWZpY2F0aW9uGBIgASgLMiwuemFsdmFyZWwuYW5";
    public static string bk() => "kcm9pZC5hZ2VudC52MS5FcnJvck5vdGlmaWNhdGlv";
    public static string bL() => "bkgAEjkKCWhlYXJ0YmVhdBgTIAEoCzIkLnphbHZhc";
    public static string bl() => "mVsLmFuZHJvaWQuYWdlbnQudjEuSGVhcnRiZWF0SA";
    public static string bM() => "ASUwoXc2NyZWVuc2hvdF9zdG9wX3JlcXVlc3QYFCA";
    public static string bm() => "BKAsyMC56YWx2YXJlbC5hbmRyb2lkLmFnZW50LnYx";
    public static string bN() => "LlNjcmVlbnNob3RTdG9wUmVxdWVzdEgAQgkKB3Bhe";
    public static string bn() => "WxvYWQinQwKElNhbXBsZU5vdGlmaWNhdGlvbhIRCg";
    public static string bO() => "lkZXZpY2VfaWQYASABKAkSDwoHYXBwX3BpZBgCIAE";
    public static string bo() => "oBRILCgNmcHMYAyABKAESFQoNZnJhbWVfdGltZV9t";
    public static string bP() => "cxgEIAEoARIbChNjcHVfcHJvY2Vzc19wZXJjZW50G";
    public static string bp() => "AUgASgBEhkKEWNwdV90b3RhbF9wZXJjZW50GAYgAS";
    public static string bQ() => "gBEhMKC2dwdV9iYWNrZW5kGAcgASgJEhUKDW1lbW9";
    public static string bq() => "yeV9wc3Nfa2IYCCABKAUSFgoObWVtb3J5X2phdmFf";
    public static string bR() => "a2IYCSABKAUSGAoQbWVtb3J5X25hdGl2ZV9rYhgKI";
    public static string br() => "AEoBRIZChF0aW1lc3RhbXBfdW5peF9tcxgLIAEoAx";
    public static string bS() => "ITCgtyZWxhdGl2ZV9tcxgMIAEoAxJUCgxncHVfY29";
    public static string bs() => "1bnRlcnMYDSADKAsyPi56YWx2YXJlbC5hbmRyb2lk";
    public static string bT() => "LmFnZW50LnYxLlNhbXBsZU5vdGlmaWNhdGlvbi5Hc";
    public static string bt() => "HVDb3VudGVyc0VudHJ5EhkKEWNwdV9jb3JlX3Blcm";
    public static string bU() => "NlbnRzGA4gAygBEhkKEWNwdV9jb3JlX2ZyZXFfa2h";
    public static string bu() => "6GA8gAygDEhoKEmNwdV9jb3JlX2dvdmVybm9ycxgQ";
    public static string bV() => "IAMoCRIfChdjcHVfdGVtcGVyYXR1cmVfY2Vsc2l1c";
    public static string bv() => "xgRIAEoARIRCglncHVfbW9kZWwYEiABKAkSaAoXbW";
    public static string bW() => "Vtb3J5X3Bzc19icmVha2Rvd25fa2IYEyADKAsyRy5";
    public static string bw() => "6YWx2YXJlbC5hbmRyb2lkLmFnZW50LnYxLlNhbXBs";
    public static string bX() => "ZU5vdGlmaWNhdGlvbi5NZW1vcnlQc3NCcmVha2Rvd";
    public static string bx() => "25LYkVudHJ5EhUKDW1lbW9yeV9yc3Nfa2IYFCABKA";
    public static string bY() => "USFgoObWVtb3J5X3N3YXBfa2IYFSABKAUSFQoNbWV";
    public static string by() => "tb3J5X3Vzc19rYhgWIAEoBRIZChFtZW1vcnlfdmly";
    public static string bZ() => "dHVhbF9rYhgXIAEoBRIbChNtZW1vcnlfYXZhaWxhY";
    public static string bz() => "mxlX2tiGBggASgFEm4KGm1lbW9yeV9kZXRhaWxfYn";
    public static string CA() => "JlYWtkb3duX2tiGBkgAygLMkouemFsdmFyZWwuYW5";
    public static string Ca() => "kcm9pZC5hZ2VudC52MS5TYW1wbGVOb3RpZmljYXRp";
    public static string CB() => "b24uTWVtb3J5RGV0YWlsQnJlYWtkb3duS2JFbnRye";
    public static string Cb() => "RIdChVuZXR3b3JrX3NlbmRfa2JfcGVyX3MYGiABKA";
    public static string CC() => "ESHQoVbmV0d29ya19yZWN2X2tiX3Blcl9zGBsgASg";
    public static string Cc() => "BEhkKEWdwdV91c2FnZV9wZXJjZW50GBwgASgBEhQK";
    public static string CD() => "DGdwdV9mcmVxX2toehgdIAEoAxIfChdncHVfdGVtc";
    public static string Cd() => "GVyYXR1cmVfY2Vsc2l1cxgeIAEoARJkChRzYW1wbG";
    public static string CE() => "luZ19kaWFnbm9zdGljcxgfIAMoCzJGLnphbHZhcmV";
    public static string Ce() => "sLmFuZHJvaWQuYWdlbnQudjEuU2FtcGxlTm90aWZp";
    public static string CF() => "Y2F0aW9uLlNhbXBsaW5nRGlhZ25vc3RpY3NFbnRye";
    public static string Cf() => "RJPChR1bml0eV9jdXN0b21fbWV0cmljcxggIAMoCz";
    public static string CG() => "IxLnphbHZhcmVsLmFuZHJvaWQuYWdlbnQudjEuVW5";
    public static string Cg() => "pdHlDdXN0b21NZXRyaWNQb2ludBIaChJ1bml0eV9j";
    public static string CH() => "dXN0b21fbGFiZWwYISABKAkSGgoSdW5pdHlfY3Vzd";
    public static string Ch() => "G9tX25vdGVzGCIgAygJEhoKEmZyYW1lX3RpbWVzX2";
    public static string CI() => "1zX3gxMBgjIAMoBRIdChVkaXNrX3JlYWRfYnl0ZXN";
    public static string Ci() => "fcGVyX3MYJCABKAESHgoWZGlza193cml0ZV9ieXRl";
    public static string CJ() => "c19wZXJfcxglIAEoARoyChBHcHVDb3VudGVyc0Vud";
    public static string Cj() => "HJ5EgsKA2tleRgBIAEoCRINCgV2YWx1ZRgCIAEoAT";
    public static string CK() => "oCOAEaOwoZTWVtb3J5UHNzQnJlYWtkb3duS2JFbnR";
    public static string Ck() => "yeRILCgNrZXkYASABKAkSDQoFdmFsdWUYAiABKAU6";
    public static string CL() => "AjgBGj4KHE1lbW9yeURldGFpbEJyZWFrZG93bktiR";
    public static string Cl() => "W50cnkSCwoDa2V5GAEgASgJEg0KBXZhbHVlGAIgAS";
    public static string CM() => "gFOgI4ARo6ChhTYW1wbGluZ0RpYWdub3N0aWNzRW5";
    public static string Cm() => "0cnkSCwoDa2V5GAEgASgJEg0KBXZhbHVlGAIgASgD";
    public static string CN() => "OgI4AUIxqgIuWmFsdmFSZWwuSW5mcmFzdHJ1Y3R1c";
    public static string Cn() => "mUuQW5kcm9pZC5Qcm90b2NvbC5Qcm90b2IGcHJvdG";
    /// <summary>
    /// The final slice is shorter than the others; only the full concatenation has to form whole
    /// base64 groups, not each slice.
    /// </summary>
    public static string CO() => "8z";
    public static string Co() => "";

    // CLR property names of the Envelope and SampleNotification fields.
    public static string CP() => "ProtocolVersion";
    /// <summary>
    /// Spelling must match the generated property exactly, including case. AndroidWireMapper stamps
    /// ProtocolVersion and SessionId on each envelope it creates, and leaves Sequence and
    /// MonotonicTimeMs at their defaults.
    /// </summary>
    public static string Cp() => "Sequence";
    public static string CQ() => "SessionId";
    public static string Cq() => "MonotonicTimeMs";
    public static string CR() => "HelloRequest";
    public static string Cr() => "HelloResponse";
    public static string CS() => "StartSessionRequest";
    public static string Cs() => "StopSessionRequest";
    public static string CT() => "SampleNotification";
    public static string Ct() => "ScreenshotRequest";
    public static string CU() => "ScreenshotNotification";
    public static string Cu() => "ScreenshotChunk";
    public static string CV() => "ErrorNotification";
    public static string Cv() => "Heartbeat";
    public static string CW() => "ScreenshotStopRequest";
    /// <summary>
    /// Payload is the name of the oneof that holds the message kinds listed just above, not the
    /// name of a field. Google.Protobuf derives the PayloadCase property and the PayloadOneofCase
    /// enum from it, and AndroidWireMapper checks these before it reads HelloResponse.
    /// </summary>
    public static string Cw() => "Payload";
    /// <summary>
    /// From here on, the names are SampleNotification properties that
    /// AndroidWireMapper.MapProtoSampleNotification reads one by one. Renaming a field means this
    /// text, the base64 descriptor and that mapper all have to change together.
    /// </summary>
    public static string Cx() => "DeviceId";
    public static string cG() => "AppPid";
    public static string cg() => "Fps";
    public static string cH() => "FrameTimeMs";
    public static string ch() => "CpuProcessPercent";
    public static string cI() => "CpuTotalPercent";
    public static string CZ() => "GpuBackend";
    public static string ci() => "MemoryPssKb";
    public static string cJ() => "MemoryJavaKb";
    public static string cj() => "MemoryNativeKb";
    public static string cB() => "TimestampUnixMs";
    public static string cK() => "RelativeMs";
    /// <summary>
    /// The mapper reads GpuCounters as a string-to-double map and copies it into a dictionary with
    /// ordinal keys, so counter names that differ only in case stay distinct.
    /// </summary>
    public static string ck() => "GpuCounters";
    /// <summary>
    /// CpuCorePercents, CpuCoreFreqKhz and CpuCoreGovernors are repeated fields; the mapper turns
    /// each into an array, or into null when it is empty.
    /// </summary>
    public static string cL() => "CpuCorePercents";
    public static string cl() => "CpuCoreFreqKhz";
    public static string cM() => "CpuCoreGovernors";
    public static string cm() => "CpuTemperatureCelsius";
    public static string Cz() => "GpuModel";
    public static string cN() => "MemoryPssBreakdownKb";
    public static string cn() => "MemoryRssKb";
    public static string cO() => "MemorySwapKb";
    public static string co() => "MemoryUssKb";
    public static string cP() => "MemoryVirtualKb";
    public static string cp() => "MemoryAvailableKb";
    public static string cQ() => "MemoryDetailBreakdownKb";
    public static string cq() => "NetworkSendKbPerS";
    public static string cR() => "NetworkRecvKbPerS";
    public static string cr() => "GpuUsagePercent";
    public static string cS() => "GpuFreqKhz";
    public static string cs() => "GpuTemperatureCelsius";
    public static string cT() => "SamplingDiagnostics";
    /// <summary>
    /// For each UnityCustomMetrics element, the mapper copies Category, Key, Type, Aggregate and
    /// Value into a UnityCustomMetricPoint.
    /// </summary>
    public static string ct() => "UnityCustomMetrics";
    public static string cU() => "UnityCustomLabel";
    public static string cu() => "UnityCustomNotes";
    /// <summary>
    /// The mapper narrows each FrameTimesMsX10 value to short, so the values sent under this field
    /// have to fit in 16 bits.
    /// </summary>
    public static string cV() => "FrameTimesMsX10";
    public static string cv() => "DiskReadBytesPerS";
    public static string cW() => "DiskWriteBytesPerS";

    // Separators, parameter names, device paths and GPU families.
    /// <summary>Line separator.</summary>
    public static string G() => "\n";
    /// <summary>Windows line separator.</summary>
    public static string EC() => "\r\n";
    /// <summary>Tab separator.</summary>
    public static string Ec() => "\t";
    /// <summary>Space separator.</summary>
    public static string ag() => " ";
    /// <summary>Placeholder for a missing value.</summary>
    public static string aM() => "-";
    /// <summary>Parameter name of AndroidAgentTransportModes.Normalize.</summary>
    public static string Ea() => "mode";
    /// <summary>Parameter name of ConnectedDeviceDetailsService.ReadDetails.</summary>
    public static string EG() => "deviceSerial";
    /// <summary>Parameter name of IosTunnelPrewarmService.</summary>
    public static string EQ() => "runner";
    /// <summary>Parameter name of IosTunnelPrewarmService.Prewarm.</summary>
    public static string ES() => "udid";
    /// <summary>Adreno GPU model file.</summary>
    public static string DO() => "/sys/class/kgsl/kgsl-3d0/gpu_model";
    /// <summary>Adreno kgsl sysfs directory.</summary>
    public static string Ei() => "/sys/class/kgsl/kgsl-3d0";
    /// <summary>Mali sysfs device.</summary>
    public static string Eh() => "/sys/class/misc/mali0";
    /// <summary>Mali proc directory.</summary>
    public static string EI() => "/proc/mali";
    /// <summary>devfreq sysfs directory.</summary>
    public static string EJ() => "/sys/class/devfreq";
    /// <summary>cpufreq sysfs directory.</summary>
    public static string Ej() => "/sys/devices/system/cpu/cpufreq";
    /// <summary>Vulkan version line of pm list features.</summary>
    public static string EK() => "feature:android.hardware.vulkan.version=";
    /// <summary>Adreno GPU family (catalog id 1404561211).</summary>
    public static string Eg() => "adreno";
    /// <summary>Mali GPU family (catalog id 1464815649).</summary>
    public static string EH() => "mali";
    /// <summary>Sample counter holding the number of raw perf-counter groups read.</summary>
    public static string dy() => "adreno.perfcounters.read_groups";
    // Counter-name tokens that CounterFactory shows as they are, and the one it shows as the percent unit.
    public static string DV() => "GPU";
    /// <summary>
    /// The shown-as-is tokens are the ten from DV to Dz; Du is declared after them, even though its
    /// name sorts among them.
    /// </summary>
    public static string Dv() => "SP";
    public static string DW() => "TP";
    public static string Dw() => "UCHE";
    public static string DX() => "LRZ";
    public static string Dx() => "RB";
    public static string DY() => "VFD";
    public static string Dy() => "CP";
    public static string DZ() => "ALU";
    public static string Dz() => "EFU";
    public static string Du() => "PCT";
}
