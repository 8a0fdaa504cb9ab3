/*
 * Wraps a connection to the Android agent as a session transport that exchanges length-prefixed
 * protobuf envelopes. Connect opens a TcpClient with retries, and the main constructor then reads
 * the agent's first frame at once. AndroidWireMapper turns that frame into the InitialHelloLine
 * string. Each Send method builds an envelope through AndroidWireMapper, encodes it with the codec
 * and writes one frame. ReadNotification reads one frame and maps it to a sample or screenshot
 * notification. Reads and writes can share one stream or use two separate streams.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Sockets;
using ZalvaRel.Contracts.Messages;
using ZalvaRel.Contracts.Resources;
using ZalvaRel.Infrastructure.Android.Adb;
using ZalvaRel.Infrastructure.Android.Protocol;
using ZalvaRel.Infrastructure.Android.Protocol.Mapping;
using ZalvaRel.Infrastructure.Android.Protocol.Proto;

namespace ZalvaRel.Infrastructure.Android.Socket;

public sealed class ProtobufSocketSessionTransport : IAgentSessionTransport
{
  /// <summary>
  /// The inbound cap is 16 × 1024 × 1024 = 16,777,216 bytes, passed to the frame reader on every
  /// read.
  /// </summary>
  private const int MaxInboundFrameBytes = 16 * 1024 * 1024;
  /// <summary>
  /// With a 5 s connect window and a 50 ms pause between attempts, Connect makes roughly 100
  /// attempts at most before giving up.
  /// </summary>
  private static readonly TimeSpan DefaultConnectTimeout = TimeSpan.FromSeconds(5);
  private static readonly TimeSpan DefaultRetryInterval = TimeSpan.FromMilliseconds(50);

  private readonly TcpClient? _client;
  private readonly Stream _readStream;
  private readonly Stream _writeStream;
  private readonly ProtobufAgentProtocolCodec _codec;
  private readonly string _initialHelloLine;

  private ProtobufSocketSessionTransport(TcpClient client, ProtobufAgentProtocolCodec codec)
      : this(client.GetStream(), client.GetStream(), codec, client)
  {
  }

  private ProtobufSocketSessionTransport(Stream readStream, Stream writeStream, ProtobufAgentProtocolCodec codec, TcpClient? client = null)
  {
    _readStream = readStream ?? throw new ArgumentNullException(nameof(readStream));
    _writeStream = writeStream ?? throw new ArgumentNullException(nameof(writeStream));
    _codec = codec ?? throw new ArgumentNullException(nameof(codec));
    _client = client;
    // The hello frame is read inside the constructor, so construction blocks until the agent sends
    // its first frame. A failed read here makes that connect attempt fail.
    _initialHelloLine = AndroidWireMapper.MapProtoHelloResponseToJsonLine(ReadEnvelope());
  }

  public string InitialHelloLine => _initialHelloLine;

  public static ProtobufSocketSessionTransport Connect(string host, int port)
  {
    return ConnectWithRetry(host, port, DefaultConnectTimeout, DefaultRetryInterval);
  }

  internal static ProtobufSocketSessionTransport ConnectWithRetry(string host, int port, TimeSpan connectTimeout, TimeSpan retryInterval)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(host);
    if (port <= 0)
    {
      throw new ArgumentOutOfRangeException(nameof(port), ClientInvariantResourceRuntime.Get(1459134260));
    }

    var stopwatch = Stopwatch.StartNew();
    Exception? lastConnectException = null;
    // An exception from the constructor's hello read reaches the same catches as a connect
    // failure. So a socket that accepts but closes before sending the hello is also retried.
    do
    {
      TcpClient? client = null;
      // A retry happens only while the window is still open. A non-retryable error, or a retryable
      // one after the window has passed, falls through to the next catch, which disposes the
      // client and rethrows the original exception.
      try
      {
        client = new TcpClient();
        client.Connect(host, port);
        return new ProtobufSocketSessionTransport(client, new ProtobufAgentProtocolCodec());
      }
      catch (Exception ex) when (IsRetryableConnectFailure(ex) && stopwatch.Elapsed < connectTimeout)
      {
        lastConnectException = ex;
        client?.Dispose();
        Thread.Sleep(retryInterval);
      }
      catch
      {
        client?.Dispose();
        throw;
      }
    }
    while (stopwatch.Elapsed < connectTimeout);

    // Reached when a sleep carries the elapsed time past the window; the last retryable failure
    // becomes the inner exception.
    throw new InvalidOperationException(
        string.Format(
            CultureInfo.CurrentCulture,
            ClientInvariantResourceRuntime.Get(1564722041),
            host,
            port),
        lastConnectException);
  }

  internal static ProtobufSocketSessionTransport FromStreams(Stream readStream, Stream writeStream)
  {
    return new ProtobufSocketSessionTransport(readStream, writeStream, new ProtobufAgentProtocolCodec());
  }

  public void SendStartSession(string sessionId, string targetPackage, int cpuGpuIntervalMs, int memoryIntervalMs, int samplingFlags, IReadOnlyList<string>? adrenoCounterRequestSpecs = null, string? targetProcessName = null)
  {
    WriteEnvelope(AndroidWireMapper.CreateProtoStartSessionEnvelope(sessionId, targetPackage, cpuGpuIntervalMs, memoryIntervalMs, samplingFlags, adrenoCounterRequestSpecs, targetProcessName));
  }

  public void SendStopSession(string sessionId)
  {
    WriteEnvelope(AndroidWireMapper.CreateProtoStopSessionEnvelope(sessionId));
  }

  public void SendScreenshotRequest(string sessionId, ScreenshotMode mode, int intervalMs, ScreenshotKind kind = ScreenshotKind.Device, ScreenshotImageFormat format = ScreenshotImageFormat.Jpeg, int quality = 100, int maxLongEdge = 0)
  {
    WriteEnvelope(AndroidWireMapper.CreateProtoScreenshotRequestEnvelope(sessionId, mode, intervalMs, kind, format, quality, maxLongEdge));
  }

  public void SendScreenshotStop(string sessionId)
  {
    WriteEnvelope(AndroidWireMapper.CreateProtoScreenshotStopEnvelope(sessionId));
  }

  public AgentNotification ReadNotification()
  {
    var envelope = ReadEnvelope();
    // Each call consumes exactly one frame. Sample and screenshot payloads fill one slot of
    // AgentNotification and leave the other null. An agent error, or any other payload case,
    // throws.
    return envelope.PayloadCase switch
    {
      Envelope.PayloadOneofCase.SampleNotification => new AgentNotification(AndroidWireMapper.MapProtoSampleNotification(envelope), null),
      Envelope.PayloadOneofCase.ScreenshotNotification => new AgentNotification(null, AndroidWireMapper.MapProtoScreenshotNotification(envelope)),
      Envelope.PayloadOneofCase.ErrorNotification => throw new InvalidOperationException(
          string.Format(
              CultureInfo.CurrentCulture,
              ClientInvariantResourceRuntime.Get(1385948173),
              envelope.ErrorNotification.Code,
              envelope.ErrorNotification.Message)),
      _ => throw new InvalidOperationException(
          string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1344405010), envelope.PayloadCase)),
    };
  }

  public void Dispose()
  {
    // When both fields hold the same stream, as with a TcpClient, it is disposed once. The client
    // is disposed afterwards in either case.
    if (!ReferenceEquals(_readStream, _writeStream))
    {
      _writeStream.Dispose();
      _readStream.Dispose();
    }
    else
    {
      _readStream.Dispose();
    }

    _client?.Dispose();
  }

  private Envelope ReadEnvelope()
  {
    return _codec.Decode(ProtobufFrameReader.ReadFrame(_readStream, MaxInboundFrameBytes));
  }

  private void WriteEnvelope(Envelope envelope)
  {
    ProtobufFrameWriter.WriteFrame(_writeStream, _codec.Encode(envelope));
  }

  private static bool IsRetryableConnectFailure(Exception exception)
  {
    // Socket, IO and end-of-stream errors are always retryable. An InvalidOperationException is
    // retryable only when its message contains one of two resource texts, compared
    // case-insensitively.
    return exception is SocketException or IOException or EndOfStreamException
        || exception is InvalidOperationException
        {
          Message: var message
        } && (message.Contains(ClientInvariantResourceRuntime.Get(1394833892), StringComparison.OrdinalIgnoreCase)
              || message.Contains(ClientInvariantResourceRuntime.Get(1640982247), StringComparison.OrdinalIgnoreCase));
  }
}
