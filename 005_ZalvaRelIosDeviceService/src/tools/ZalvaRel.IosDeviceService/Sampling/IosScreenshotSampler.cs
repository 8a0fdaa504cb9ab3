/*
 * Captures screenshots from a device over a binary message protocol and keeps at most one prepared
 * session, tied to the last device identifier used. CaptureScreenshot holds the lock for the whole
 * capture. If no session exists or the identifier differs, it releases the old session and opens a
 * new one: first each name in ServiceNames through a DeviceServiceClient, then a fallback through
 * the ServiceOpener. Opening a session runs a handshake: a capabilities request, a wait for a
 * specific notification, then a text request and its matching reply. Each capture then sends a
 * numbered request, waits a bounded time for the reply with the same identifier, and decodes the
 * image bytes from its payload. Any failure other than cancellation discards the session, so the
 * next call reopens it, and Run can close the stream from another thread to unblock a pending
 * read.
 */
using System.Globalization;
using App.Capture;
using ZalvaRel.Contracts.Resources;
using ZalvaRel.IosDeviceService.Localization;

namespace Adapters;

/// <summary>Captures real screenshots through the iOS screenshot services, keeping one prepared service per device.</summary>
internal sealed class ScreenshotClient2 : IBinaryChannel, IDisposable, IWorkerLoop
{
    /// <summary>
    /// Used twice: as the stream read and write timeout (2500 ms) and as the deadline for each
    /// screenshot reply.
    /// </summary>
    private static readonly TimeSpan MessageTimeout = TimeSpan.FromSeconds(2.5);

    /// <summary>
    /// Tried in this order when opening a session. The third name is also the one requested from
    /// the ServiceOpener fallback.
    /// </summary>
    private static readonly string[] ServiceNames =
    [
        ClientInvariantResourceRuntime.Get(1608786122),
        ClientInvariantResourceRuntime.Get(1446800456),
        ClientInvariantResourceRuntime.Get(1460844079)
    ];

    /// <summary>
    /// Sent once per session in the capabilities request that starts the handshake.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, object?> CapabilitiesPayload = new Dictionary<string, object?>(StringComparer.Ordinal)
    {
        ["com.apple.dtx.instruments.version"] = 0L,
        ["com.apple.instruments.client.processcontrol.capability.terminateWithAuthorization"] = 1L,
        ["com.apple.instruments.client.processcontrol.capability.suspendOrResumeApps"] = 1L
    };

    private readonly ServiceOpener serviceOpener;
    /// <summary>
    /// Guards session: every capture and Dispose run under this lock.
    /// </summary>
    private readonly object syncRoot = new();
    private ScreenshotSession? session;
    private bool disposed;

    public ScreenshotClient2()
        : this(new ServiceOpener())
    {
    }

    internal ScreenshotClient2(ServiceOpener serviceOpener)
    {
        this.serviceOpener = serviceOpener ?? throw new ArgumentNullException(StringTable.Text190());
    }

    /// <summary>Captures one screenshot for a public iOS device identifier.</summary>
    public byte[] ReadBytes(string udid, CancellationToken cancellationToken)
    {
        return CaptureScreenshot(udid, cancellationToken).ImageBytes;
    }

    /// <summary>Captures one screenshot and reports whether a capture service was prepared for it.</summary>
    public ScreenshotService.CaptureResult CaptureScreenshot(string udid, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(udid, StringTable.Text144());
        // This check runs before the lock is taken, so a Dispose that starts later still waits for
        // the capture below to finish.
        ObjectDisposedException.ThrowIf(disposed, this);
        lock (syncRoot)
        {
            var prepared = false;
            try
            {
                // A new session is opened when none exists or the cached one belongs to another
                // device, and prepared reports that to the caller.
                if (session is null || !session.MatchesUdid(udid))
                {
                    Trace(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1330703199), udid, session is null ? ClientInvariantResourceRuntime.Get(1393309937) : ClientInvariantResourceRuntime.Get(1439871365)));
                    ReleaseSession();
                    session = OpenPreparedScreenshotService(udid, cancellationToken);
                    prepared = true;
                    Trace(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1498426754), udid));
                }

                var current = session;
                if (current is null)
                {
                    throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1483041042), udid));
                }

                Trace(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1634462990), udid, prepared ? 1 : 0));
                return new ScreenshotService.CaptureResult(current.RequestImage(cancellationToken), prepared);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // Dropping the session here means a half-broken connection is never reused. An
                // OperationCanceledException skips this handler, so the session is kept.
                Trace(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1520980910), udid, Summarize(exception)));
                ReleaseSession();
                throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1663601696), udid), exception);
            }
        }
    }

    /// <summary>
    /// The flag is set before the lock is taken, so Dispose waits for any capture in progress and
    /// then releases its session, and a second Dispose returns at once.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        lock (syncRoot)
        {
            ReleaseSession();
        }
    }

    /// <summary>Closes the stream of the prepared service so that a pending read is released.</summary>
    public void Run()
    {
        // Reads the field without taking the lock, so it can run while a capture is blocked inside
        // it. Closing the stream makes that blocked read fail.
        Volatile.Read(ref session)?.CloseStream();
    }

    /// <summary>
    /// One opened service connection and its request counter. nextIdentifier starts at 1 and is
    /// incremented per request, so each reply can be matched to the request that asked for it.
    /// </summary>
    private sealed class ScreenshotSession : IDisposable
    {
        private readonly string udid;
        private readonly IDisposable serviceSession;
        private readonly string serviceName;
        private readonly Stream stream;
        private uint nextIdentifier = 1U;
        private bool disposed;

        private ScreenshotSession(string udid, IDisposable serviceSession, Stream stream, string serviceName)
        {
            this.udid = udid;
            this.serviceSession = serviceSession;
            this.stream = stream;
            this.serviceName = serviceName;
        }

        public string Udid => udid;

        /// <summary>
        /// Open must run before RequestImage. The handshake uses identifier 1 for capabilities and
        /// 2 for the text request, so the first screenshot request uses 3. On any failure the new
        /// session is disposed before the exception is rethrown, which releases the underlying
        /// service session.
        /// </summary>
        public static ScreenshotSession Open(string udid, IDisposable serviceSession, Stream stream, CancellationToken cancellationToken, string serviceName)
        {
            var service = new ScreenshotSession(udid, serviceSession, stream, serviceName);
            try
            {
                // Set first, so no handshake read or write can block longer than the stream
                // timeout.
                ConfigureTimeouts(service.stream);
                Trace($"prepared stage=capabilities.begin udid={udid} service={serviceName} identifier={service.nextIdentifier}");
                WriteMessage(service.stream, PacketBuilder.CreateCapabilitiesRequest(
                    service.nextIdentifier++,
                    CapabilitiesPayload));
                // The return value is ignored, because the method only returns true after a match
                // and otherwise throws.
                WaitForNotification(service.stream, cancellationToken);
                Trace($"prepared stage=capabilities.end udid={udid} service={serviceName} nextIdentifier={service.nextIdentifier}");

                WriteMessage(service.stream, PacketBuilder.CreateTextRequest(
                    service.nextIdentifier++,
                    1,
                    StringTable.Text290()));
                // The post-increment above has already moved the counter, so nextIdentifier - 1 is
                // the identifier just sent.
                ReadDtxResponse(service.stream, service.nextIdentifier - 1U, cancellationToken);
                Trace(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1381575827), udid, serviceName));
                return service;
            }
            catch
            {
                service.Dispose();
                throw;
            }
        }

        public bool MatchesUdid(string candidateUdid)
        {
            return string.Equals(udid, candidateUdid, StringComparison.Ordinal);
        }

        public byte[] RequestImage(CancellationToken cancellationToken)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // Saved before the post-increment, because the reply is matched against the identifier
            // actually sent.
            var identifier = nextIdentifier;
            Trace($"prepared stage=screenshot.request-sent udid={udid} service={serviceName} identifier={identifier}");
            WriteMessage(stream, PacketBuilder.CreateNamedRequest(
                nextIdentifier++,
                1,
                ClientInvariantResourceRuntime.Get(1396646558),
                null));
            // Unlike the handshake, this wait has its own deadline, and on expiry the stream is
            // closed.
            var message = ReadDtxResponseWithTimeout(stream, identifier, cancellationToken);
            Trace(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1660313093), udid, serviceName, identifier, message.PayloadBodyBytes.Length));
            if (!TryReadScreenshot(message, out var payload))
            {
                Trace($"prepared stage=screenshot.response-invalid udid={udid} service={serviceName} identifier={identifier}");
                throw new InvalidOperationException(ClientInvariantResourceRuntime.Get(1483139353));
            }

            var imageBytes = ExtractScreenshotBytes(payload);
            // A decoded payload that yields no bytes, or only an empty array, counts as a failed
            // capture.
            if (imageBytes is null || imageBytes.Length == 0)
            {
                Trace(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1480896040), udid, serviceName, identifier));
                throw new InvalidOperationException(ClientInvariantResourceRuntime.Get(1478557547));
            }

            Trace($"prepared stage=screenshot.payload-read udid={udid} service={serviceName} identifier={identifier} imageBytes={imageBytes.Length}");
            return imageBytes;
        }

        /// <summary>
        /// Only the service session is disposed here, and a second call does nothing.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            serviceSession.Dispose();
        }

        /// <summary>
        /// Called from Run on another thread, which is why it only closes the stream and leaves the
        /// disposed state unchanged.
        /// </summary>
        public void CloseStream()
        {
            CloseForCancellation(stream);
        }
    }

    /// <summary>
    /// Ties the lifetime of the client, its session and its connection to one IDisposable handed to
    /// ScreenshotSession.
    /// </summary>
    private sealed class ServiceChannelLease : IDisposable
    {
        private readonly DeviceServiceClient client;
        private readonly DeviceServiceClient.ServiceSession serviceSession;
        private readonly DeviceServiceClient.ServiceConnection serviceConnection;
        private bool disposed;

        public ServiceChannelLease(DeviceServiceClient client, DeviceServiceClient.ServiceSession serviceSession, DeviceServiceClient.ServiceConnection serviceConnection)
        {
            this.client = client;
            this.serviceSession = serviceSession;
            this.serviceConnection = serviceConnection;
        }

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            // The connection is disposed first, and the finally block still releases the session
            // and client if that throws.
            try
            {
                serviceConnection.Dispose();
            }
            finally
            {
                serviceSession.Dispose();
                client.Dispose();
            }
        }
    }

    /// <summary>
    /// Each attempt uses a new client with a 5-second session timeout. Cancellation is checked
    /// before every attempt and always propagates, while any other failure moves on to the next
    /// name. When every name fails, the ServiceOpener fallback is tried, and if that fails too, the
    /// last client failure and the fallback failure are thrown together in an AggregateException.
    /// </summary>
    private ScreenshotSession OpenPreparedScreenshotService(string udid, CancellationToken cancellationToken)
    {
        Exception? lastFailure = null;
        foreach (var serviceName in ServiceNames)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                Trace($"prepared-service stage=channel-request udid={udid} service={serviceName}");
                var client = new DeviceServiceClient();
                DeviceServiceClient.ServiceSession? serviceSession = null;
                DeviceServiceClient.ServiceConnection serviceConnection;
                try
                {
                    serviceSession = client.OpenSession(udid, TimeSpan.FromSeconds(5));
                    serviceConnection = serviceSession.StartService(serviceName);
                }
                catch
                {
                    // Only objects created before the failure exist here. After Open starts, the
                    // lease handles cleanup.
                    serviceSession?.Dispose();
                    client.Dispose();
                    throw;
                }

                var preparedService = ScreenshotSession.Open(udid, new ServiceChannelLease(client, serviceSession, serviceConnection), serviceConnection.Stream, cancellationToken, serviceName);
                Trace($"prepared-service stage=channel-open udid={udid} service={serviceName}");
                return preparedService;
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                Trace($"prepared-service fallback udid={udid} service={serviceName} error={Summarize(exception)}");
                lastFailure = exception;
            }
        }

        try
        {
            Trace(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1505847473), udid));
            var legacyConnection = serviceOpener.OpenService(udid, ClientInvariantResourceRuntime.Get(1460844079), TimeSpan.FromSeconds(5));
            var legacyService = ScreenshotSession.Open(udid, legacyConnection, legacyConnection.Stream, cancellationToken, ClientInvariantResourceRuntime.Get(1536742008));
            Trace(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1569051844), udid));
            return legacyService;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Trace(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1528606325), udid, Summarize(exception)));
            throw new InvalidOperationException($"Failed to open screenshot service for {udid}.", new AggregateException($"Failed to open screenshot service for {udid}.", new[] { lastFailure ?? exception, exception }));
        }
    }

    /// <summary>
    /// Every caller holds syncRoot. Calling this with no session does nothing apart from clearing
    /// the field.
    /// </summary>
    private void ReleaseSession()
    {
        if (session is not null)
        {
            Trace(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1637078293), session.Udid));
        }

        session?.Dispose();
        session = null;
    }

    private static void ConfigureTimeouts(Stream stream)
    {
        var timeoutMilliseconds = MessageTimeout.TotalMilliseconds;
        // The checked conversion throws instead of wrapping if the timeout is ever too large for
        // an int, and 2500.0 ms becomes 2500.
        stream.ReadTimeout = checked((int)Math.Ceiling(timeoutMilliseconds));
        stream.WriteTimeout = checked((int)Math.Ceiling(timeoutMilliseconds));
    }

    private static CancellationTokenSource CreateMessageCancellation(CancellationToken cancellationToken)
    {
        // The linked token fires on caller cancellation or after MessageTimeout, whichever comes
        // first.
        var messageCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        messageCancellation.CancelAfter(MessageTimeout);
        return messageCancellation;
    }

    /// <summary>
    /// Errors from disposing are swallowed, because this also runs inside a cancellation callback
    /// where an exception has nowhere useful to go.
    /// </summary>
    private static void CloseForCancellation(Stream stream)
    {
        try
        {
            stream.Dispose();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Reads and discards packets until one parses to the expected selector. Only the stream read
    /// timeout limits how long this can take.
    /// </summary>
    private static bool WaitForNotification(Stream stream, CancellationToken cancellationToken)
    {
        string name;
        do
        {
            cancellationToken.ThrowIfCancellationRequested();
        }
        while (!SelectorParser.TryParse(PacketReader.ReadPacket(stream), out name)
            || !string.Equals(name, ClientInvariantResourceRuntime.Get(1398861651), StringComparison.Ordinal));

        return true;
    }

    private static Packet ReadDtxResponse(Stream stream, uint identifier, CancellationToken cancellationToken)
    {
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var message = PacketReader.ReadPacket(stream);
            // A packet is skipped if it answers a different request or has conversation index 0.
            if (message.Header.Identifier != identifier || message.Header.ConversationIndex == 0U)
            {
                continue;
            }

            return message;
        }
    }

    private static Packet ReadDtxResponseWithTimeout(Stream stream, uint identifier, CancellationToken cancellationToken)
    {
        using var messageCancellation = CreateMessageCancellation(cancellationToken);
        // Closing the stream on cancellation is what unblocks a read that is already waiting,
        // because the token alone is only checked between packets.
        var registration = messageCancellation.Token.Register(state => CloseForCancellation((Stream)state!), stream);
        try
        {
            return ReadDtxResponse(stream, identifier, messageCancellation.Token);
        }
        catch (Exception) when (messageCancellation.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1508388926), MessageTimeout.TotalMilliseconds));
        }
        finally
        {
            registration.Dispose();
        }
    }

    private static void WriteMessage(Stream stream, DtxRequest message)
    {
        // The whole serialized message is written, then flushed so it is sent before any reply is
        // awaited.
        var bytes = PacketBuilder.Serialize(message);
        stream.Write(bytes, 0, bytes.Length);
        stream.Flush();
    }

    /// <summary>
    /// Tries four decodings in order. A message of type 1 with a body is taken as raw bytes. Next,
    /// selector arguments are used, with a single argument unwrapped and several kept as a list. An
    /// empty body fails, and otherwise the body is decoded as an object, with archive resolution
    /// when the archive key is present. Decode errors return false instead of throwing.
    /// </summary>
    private static bool TryReadScreenshot(Packet message, out object? payload)
    {
        payload = null;
        if (message.PayloadHeader.MessageType == 1 && message.PayloadBodyBytes.Length > 0)
        {
            payload = message.PayloadBodyBytes;
            return true;
        }

        if (SelectorParser.TryParse(message, out IReadOnlyList<object> payloads) && payloads.Count > 0)
        {
            payload = payloads.Count == 1 ? payloads[0] : payloads;
            return payload is not null;
        }

        if (message.PayloadBodyBytes.Length == 0)
        {
            return false;
        }

        try
        {
            var decoded = ObjectDecoder.Deserialize(message.PayloadBodyBytes);
            payload = decoded is IReadOnlyDictionary<string, object?> dictionary
                && dictionary.ContainsKey("DTSerializationObjectArchiveKey")
                ? ReferenceResolver.ResolveResponse(decoded)
                : decoded;
            return payload is not null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Lists are searched recursively and the first non-empty result wins. For example, a list
    /// holding a dictionary without data followed by a 3-byte array yields the 3-byte array.
    /// </summary>
    private static byte[]? ExtractScreenshotBytes(object? payload)
    {
        return payload switch
        {
            byte[] bytes => bytes,
            IReadOnlyDictionary<string, object?> dictionary when dictionary.TryGetValue("NSData", out var data) && data is byte[] nsData => nsData,
            IReadOnlyDictionary<string, object?> dictionary when dictionary.TryGetValue("bytes", out var bytes) && bytes is byte[] dictionaryBytes => dictionaryBytes,
            IReadOnlyList<object?> array => array.Select(ExtractScreenshotBytes).FirstOrDefault(candidate => candidate is { Length: > 0 }),
            _ => null
        };
    }

    private static void Trace(string message)
    {
        // Trace output goes to standard error with a fixed prefix.
        Console.Error.WriteLine($"ZalvaRel.IosDeviceService: {message}");
    }

    private static string Summarize(Exception exception)
    {
        var details = new List<string>();
        var current = exception;
        // Follows at most six exceptions down the inner-exception chain. A chain of seven gives
        // six entries followed by "...".
        for (var depth = 0; current is not null && depth < 6; current = current.InnerException, depth++)
        {
            details.Add($"{current.GetType().Name}: {SanitizeForLog(current.Message)}");
        }

        if (current is not null)
        {
            details.Add("...");
        }

        return string.Join(" -> ", details);
    }

    private static string SanitizeForLog(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "<empty>";
        }

        // Line breaks become spaces so each trace stays on a single line.
        return value.Replace('\r', ' ').Replace('\n', ' ').Trim();
    }
}
