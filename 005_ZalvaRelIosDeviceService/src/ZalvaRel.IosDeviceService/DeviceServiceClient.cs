/*
 * Connects to a device through a local multiplexer socket, opens a lockdown session with a stored
 * pair record, and starts named services on that device. OpenSession finds the device by serial
 * number with UsbmuxClient.ListDevices and loads its pair record. It then runs a handshake over a
 * lockdown connection, switching to TLS when the reply asks for it, and returns a ServiceSession.
 * ServiceSession.StartService repeats the handshake on a fresh lockdown connection, asks for a
 * service, and opens a second mux connection to the returned port, optionally wrapped in TLS.
 * Lockdown messages are plist dictionaries framed by a big-endian length, while mux messages use a
 * 16-byte little-endian header.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using ZalvaRel.Contracts.Resources;
using ZalvaRel.IosDeviceService.Localization;

namespace Adapters;

/// <summary>
/// Holds no instance state: every helper is static or lives in a nested type, so OpenSession can be
/// called repeatedly on one instance.
/// </summary>
internal sealed class DeviceServiceClient : IDisposable
{
    private const string LockdownHost = "127.0.0.1";
    private const int LockdownPort = 62078;
    private const int MuxPort = 27015;
    private const string ProgramName = "ZalvaRel";
    private const string ClientName = "ZalvaRel.IosDeviceService";

    /// <summary>
    /// Throws InvalidOperationException in three cases: no listed device has exactly this serial
    /// (ordinal, case-sensitive), the pair record file is missing or incomplete, or the session
    /// reply lacks a non-blank string session id. The lockdown connection is disposed when the
    /// method returns, so the returned session holds no open socket.
    /// </summary>
    public ServiceSession OpenSession(string udid, TimeSpan timeout)
    {
        var device = UsbmuxClient.ListDevices(timeout).FirstOrDefault(candidate => string.Equals(candidate.SerialNumber, udid, StringComparison.Ordinal))
            ?? throw new InvalidOperationException(ClientInvariantResourceRuntime.Get(1366038548));
        // The pair record is loaded before connecting because it supplies both the HostId and
        // SystemBuid values sent below and the client certificate used if TLS is enabled.
        var pairRecord = PairRecordLoader.Load(udid);
        using var lockdown = UsbmuxClient.ConnectDevice(device.DeviceId, LockdownPort, timeout);
        var protocol = new LockdownClient(lockdown.Stream, pairRecord);
        // The first request's reply is discarded, but SendRequest still throws if that reply names
        // a different request or carries a non-blank error.
        protocol.SendRequest(ClientInvariantResourceRuntime.Get(1307719360));
        var session = protocol.SendRequest(ClientInvariantResourceRuntime.Get(1566856450), new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            [ClientInvariantResourceRuntime.Get(1585438743)] = pairRecord.HostId,
            [ClientInvariantResourceRuntime.Get(1690565391)] = pairRecord.SystemBuid,
        });

        // EnableTls performs the TLS handshake immediately, so a pair certificate the device
        // rejects makes OpenSession fail here rather than later.
        if (ReadBoolean(session, ClientInvariantResourceRuntime.Get(1697469178)))
        {
            protocol.EnableTls();
        }

        if (!session.TryGetValue(ClientInvariantResourceRuntime.Get(1579020233), out var sessionIdValue) || sessionIdValue is not string sessionId || string.IsNullOrWhiteSpace(sessionId))
        {
            throw new InvalidOperationException(ClientInvariantResourceRuntime.Get(1625435808));
        }

        return new ServiceSession(device, pairRecord, sessionId, timeout);
    }

    public void Dispose()
    {
    }

    /// <summary>
    /// A missing key, a non-bool value and false all give false, so an absent flag means no TLS.
    /// </summary>
    private static bool ReadBoolean(IReadOnlyDictionary<string, object?> values, string key) => values.TryGetValue(key, out var value) && value is bool result && result;

    /// <summary>
    /// Plist integers may arrive as long, ulong or int. The checked casts make a value above
    /// int.MaxValue, e.g. 3000000000, throw OverflowException instead of wrapping into a bogus
    /// port. Any other type, a string included, throws with the value in the message, and so does a
    /// missing key.
    /// </summary>
    private static int ReadPort(IReadOnlyDictionary<string, object?> values)
    {
        if (!values.TryGetValue(ClientInvariantResourceRuntime.Get(1419283254), out var value))
        {
            throw new InvalidOperationException(ClientInvariantResourceRuntime.Get(1556845123));
        }

        int port = value switch
        {
            long longValue => checked((int)longValue),
            ulong ulongValue => checked((int)ulongValue),
            int intValue => intValue,
            _ => throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1489605941), value)),
        };
        return port;
    }

    /// <summary>
    /// Used both for upgrading a lockdown connection and for service connections; the pair record's
    /// host certificate and key are presented as the TLS client certificate.
    /// </summary>
    private static SslStream CreateClientSslStream(Stream innerStream, PairRecord2 pairRecord)
    {
        var pairedCertificate = X509Certificate2.CreateFromPem(pairRecord.HostCertificatePem, pairRecord.HostPrivateKeyPem);
        // The PEM-loaded certificate is exported to PFX and re-imported so that SslStream can use
        // its private key on platforms, such as Windows, that cannot present an ephemeral
        // PEM-loaded key.
        pairedCertificate = new X509Certificate2(pairedCertificate.Export(X509ContentType.Pfx));

        // With leaveInnerStreamOpen false, disposing the returned SslStream also disposes
        // innerStream.
        var sslStream = new SslStream(
            innerStream,
            leaveInnerStreamOpen: false,
            userCertificateValidationCallback: static (_, _, _, _) => true);

        // The handshake runs synchronously here; if it fails, the exception propagates and no
        // stream is returned. SslProtocols.None lets the operating system pick the protocol
        // version.
        sslStream.AuthenticateAsClient(new SslClientAuthenticationOptions
        {
            TargetHost = ClientInvariantResourceRuntime.Get(1576470606),
            ClientCertificates = [pairedCertificate],
            EnabledSslProtocols = System.Security.Authentication.SslProtocols.None,
            CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
        });
        return sslStream;
    }

    /// <summary>
    /// Frames a plist as a 4-byte big-endian length followed by the serialized bytes; a 300-byte
    /// payload gets the header 00 00 01 2C.
    /// </summary>
    private static void WritePlistFramedMessage(Stream stream, IReadOnlyDictionary<string, object?> values)
    {
        var payload = PlistXmlSerializer.Serialize(values);
        Span<byte> header = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(header, checked((uint)payload.Length));
        stream.Write(header);
        stream.Write(payload, 0, payload.Length);
        stream.Flush();
    }

    /// <summary>
    /// Reads one frame written in the same format; a length prefix above int.MaxValue throws
    /// OverflowException before anything is allocated.
    /// </summary>
    private static IReadOnlyDictionary<string, object?> ReadPlistFramedMessage(Stream stream)
    {
        Span<byte> header = stackalloc byte[4];
        ReadExactly(stream, header);
        var payload = new byte[checked((int)BinaryPrimitives.ReadUInt32BigEndian(header))];
        ReadExactly(stream, payload);
        return PlistXmlSerializer.DeserializeDictionary(payload);
    }

    /// <summary>
    /// Loops because Stream.Read may return fewer bytes than asked. A return of 0 means the peer
    /// closed the stream, which becomes EndOfStreamException, so a truncated message is never
    /// parsed.
    /// </summary>
    private static void ReadExactly(Stream stream, Span<byte> buffer)
    {
        int offset = 0;
        while (offset < buffer.Length)
        {
            int read = stream.Read(buffer[offset..]);
            if (read <= 0)
            {
                throw new EndOfStreamException(ClientInvariantResourceRuntime.Get(1331098682));
            }

            offset += read;
        }
    }

    /// <summary>
    /// Carries only what StartService needs to reach lockdown again; it holds no connection, and
    /// its Dispose does nothing, so disposing it leaves services it started open.
    /// </summary>
    internal sealed record ServiceSession(
        UsbDevice Device,
        PairRecord2 PairRecord,
        string SessionId,
        TimeSpan Timeout) : IDisposable
    {
        /// <summary>
        /// Each call opens its own lockdown connection and repeats the same two requests and
        /// optional TLS upgrade as OpenSession before asking for the service.
        /// </summary>
        public ServiceConnection StartService(string serviceName)
        {
            var lockdown = UsbmuxClient.ConnectDevice(this.Device.DeviceId, LockdownPort, this.Timeout);
            var protocol = new LockdownClient(lockdown.Stream, this.PairRecord);
            protocol.SendRequest(ClientInvariantResourceRuntime.Get(1307719360));
            var session = protocol.SendRequest(ClientInvariantResourceRuntime.Get(1566856450), new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                [ClientInvariantResourceRuntime.Get(1585438743)] = this.PairRecord.HostId,
                [ClientInvariantResourceRuntime.Get(1690565391)] = this.PairRecord.SystemBuid,
            });
            if (ReadBoolean(session, ClientInvariantResourceRuntime.Get(1697469178)))
            {
                protocol.EnableTls();
            }

            // The service request is sent after any TLS upgrade, so on a TLS session it travels
            // encrypted.
            var response = protocol.SendRequest(ClientInvariantResourceRuntime.Get(1463451020), new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                [ClientInvariantResourceRuntime.Get(1555751666)] = serviceName,
            });
            // Lockdown is closed once the service reply is in; the service then runs on its own
            // mux connection to the port the reply names.
            lockdown.Dispose();

            int port = ReadPort(response);
            var serviceConnection = UsbmuxClient.ConnectDevice(this.Device.DeviceId, port, this.Timeout);
            Stream serviceStream = serviceConnection.Stream;
            // TLS on the service stream is decided by a separate flag in the service reply,
            // independent of the session's flag, and reuses the same pair certificate.
            if (ReadBoolean(response, ClientInvariantResourceRuntime.Get(1367892773)))
            {
                serviceStream = CreateClientSslStream(serviceConnection.Stream, this.PairRecord);
            }

            // The caller owns the returned connection and must dispose it to close the socket.
            return new ServiceConnection(serviceName, serviceConnection, serviceStream);
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Bundles the service stream, which may be an SslStream over the mux stream, with the mux
    /// connection that owns the socket.
    /// </summary>
    internal sealed class ServiceConnection : IDisposable
    {
        private readonly MuxConnection serviceConnection;
        private readonly string service;
        private readonly Stream serviceStream;

        public ServiceConnection(string service, MuxConnection serviceConnection, Stream serviceStream)
        {
            this.service = service;
            this.serviceConnection = serviceConnection;
            this.serviceStream = serviceStream;
        }

        public string ServiceName => this.service;

        public Stream Stream => this.serviceStream;

        /// <summary>
        /// The stream is disposed first and the mux connection in finally, so the socket is closed
        /// even if disposing the TLS wrapper throws.
        /// </summary>
        public void Dispose()
        {
            try
            {
                this.serviceStream.Dispose();
            }
            finally
            {
                this.serviceConnection.Dispose();
            }
        }
    }

    /// <summary>
    /// Speaks the request/reply exchange over a stream it does not own; it never disposes the
    /// stream, so the caller's MuxConnection closes it.
    /// </summary>
    private sealed class LockdownClient
    {
        private Stream _stream;
        private readonly PairRecord2 _pairRecord;

        public LockdownClient(Stream stream, PairRecord2 pairRecord)
        {
            this._stream = stream;
            this._pairRecord = pairRecord;
        }

        /// <summary>
        /// Base keys are written first, and options are copied in with the indexer, so an option
        /// with the same key overwrites a base value. Each call writes one frame and then blocks
        /// for one reply, so requests cannot overlap on one stream.
        /// </summary>
        public IReadOnlyDictionary<string, object?> SendRequest(string request, IReadOnlyDictionary<string, object?>? options = null)
        {
            var payload = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                [ClientInvariantResourceRuntime.Get(1374990119)] = StringTable.Text353(),
                [ClientInvariantResourceRuntime.Get(1358017019)] = request,
            };
            if (options is not null)
            {
                foreach (var option in options)
                {
                    payload[option.Key] = option.Value;
                }
            }

            Trace(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1323701053), request));
            WritePlistFramedMessage(this._stream, payload);
            var response = ReadPlistFramedMessage(this._stream);
            Trace(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1429720328), request, string.Join(',', response.Keys)));
            ValidateResponse(request, response);
            return response;
        }

        /// <summary>
        /// Replaces the stream in place; every later SendRequest goes through the TLS layer. Call
        /// it only right after the reply that asks for TLS, before sending anything else.
        /// </summary>
        public void EnableTls()
        {
            this._stream = CreateClientSslStream(this._stream, this._pairRecord);
        }

        /// <summary>
        /// A reply without the echoed request name, or with a non-string one, passes; only a
        /// differing name fails. An error entry counts only when it is a non-blank string.
        /// </summary>
        private static void ValidateResponse(string request, IReadOnlyDictionary<string, object?> response)
        {
            if (response.TryGetValue(ClientInvariantResourceRuntime.Get(1358017019), out var responseRequest)
                && responseRequest is string responseRequestName
                && !string.Equals(responseRequestName, request, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1320578567), request, responseRequestName));
            }

            if (response.TryGetValue(ClientInvariantResourceRuntime.Get(1663208212), out var errorValue)
                && errorValue is string error
                && !string.IsNullOrWhiteSpace(error))
            {
                throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1342691613), request, error));
            }
        }

        /// <summary>
        /// Writes to standard error only when the environment variable equals the expected value
        /// exactly (ordinal), and reads the variable on every call.
        /// </summary>
        private static void Trace(string message)
        {
            if (!string.Equals(
                    Environment.GetEnvironmentVariable(ClientInvariantResourceRuntime.Get(1364694078)),
                    ClientInvariantResourceRuntime.Get(1621154635),
                    StringComparison.Ordinal))
            {
                return;
            }

            Console.Error.WriteLine(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1400691431), message));
        }
    }

    /// <summary>
    /// Each instance is one TCP connection to the local multiplexer on MuxPort. _tag starts at 1
    /// and advances with each reply read, pairing every request with its reply.
    /// </summary>
    private sealed class UsbmuxClient : IDisposable
    {
        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private uint _tag = 1;

        private UsbmuxClient(TcpClient client)
        {
            this._client = client;
            this._stream = client.GetStream();
        }

        /// <summary>
        /// The mux connection is used for this single request and disposed when the method returns.
        /// </summary>
        public static IReadOnlyList<UsbDevice> ListDevices(TimeSpan timeout)
        {
            using var mux = Connect(timeout);
            var response = mux.Request(new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                [ClientInvariantResourceRuntime.Get(1306272252)] = ClientInvariantResourceRuntime.Get(1568268903),
            });

            if (!response.TryGetValue(ClientInvariantResourceRuntime.Get(1328913014), out var devicesValue) || devicesValue is not IReadOnlyList<object?> devices)
            {
                throw new InvalidOperationException(ClientInvariantResourceRuntime.Get(1551755227));
            }

            // Entries that are not dictionaries are skipped silently, but a dictionary entry that
            // ParseDevice cannot read throws for the whole list. The connection-type filter
            // ignores case.
            return devices
                .OfType<IReadOnlyDictionary<string, object?>>()
                .Select(ParseDevice)
                .Where(device => string.Equals(device.ConnectionType, ClientInvariantResourceRuntime.Get(1681859071), StringComparison.OrdinalIgnoreCase))
                .ToArray();
        }

        /// <summary>
        /// After the connect request succeeds, the same TCP socket becomes a raw tunnel to the
        /// device port. It is not disposed here, because the returned MuxConnection takes ownership
        /// of the client and stream.
        /// </summary>
        public static MuxConnection ConnectDevice(uint deviceId, int port, TimeSpan timeout)
        {
            var mux = Connect(timeout);
            mux.Request(new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                [ClientInvariantResourceRuntime.Get(1306272252)] = ClientInvariantResourceRuntime.Get(1326266549),
                [ClientInvariantResourceRuntime.Get(1348484121)] = (long)deviceId,
                [ClientInvariantResourceRuntime.Get(1610554808)] = (long)IPAddress.HostToNetworkOrder((short)port),
            });
            return new MuxConnection(mux._client, mux._stream);
        }

        public void Dispose()
        {
            this._stream.Dispose();
            this._client.Dispose();
        }

        /// <summary>
        /// Both timeouts get a floor of one second: 250 ms becomes 1000, and 5 s stays 5000.
        /// </summary>
        private static UsbmuxClient Connect(TimeSpan timeout)
        {
            var client = new TcpClient(AddressFamily.InterNetwork)
            {
                ReceiveTimeout = (int)Math.Max(1000d, timeout.TotalMilliseconds),
                SendTimeout = (int)Math.Max(1000d, timeout.TotalMilliseconds),
            };
            client.Connect(StringTable.Text354(), MuxPort);
            return new UsbmuxClient(client);
        }

        /// <summary>
        /// Merges the fixed header keys with the caller's keys, which win on clashes, then sends
        /// one packet and reads one reply.
        /// </summary>
        private IReadOnlyDictionary<string, object?> Request(IReadOnlyDictionary<string, object?> request)
        {
            var payload = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                [ClientInvariantResourceRuntime.Get(1498163161)] = StringTable.Text355(),
                [ClientInvariantResourceRuntime.Get(1492333265)] = StringTable.Text353(),
                [ClientInvariantResourceRuntime.Get(1405129338)] = 3L,
            };
            foreach (var item in request)
            {
                payload[item.Key] = item.Value;
            }

            var requestPayload = PlistXmlSerializer.Serialize(payload);
            // The packet is sent with version 1 and message type 8, and the reply must carry
            // message type 8 as well, or the call throws.
            var requestPacket = BuildPacket(1, 8, requestPayload);
            this._stream.Write(requestPacket, 0, requestPacket.Length);
            this._stream.Flush();

            var response = ReadPacket();
            if (response.Message != 8)
            {
                throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1349702449), response.Message));
            }

            var values = PlistXmlSerializer.DeserializeDictionary(response.Payload);
            // A reply counts as a failure only if its message type matches the expected result
            // type and it holds a nonzero long error code. A code of 0 or one of another type is
            // returned to the caller unchecked.
            if (values.TryGetValue(ClientInvariantResourceRuntime.Get(1306272252), out var messageType)
                && string.Equals(messageType as string, ClientInvariantResourceRuntime.Get(1347430249), StringComparison.Ordinal)
                && values.TryGetValue(ClientInvariantResourceRuntime.Get(1422159995), out var errorValue)
                && errorValue is long errorCode
                && errorCode != 0)
            {
                throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1641983407), errorCode));
            }

            return values;
        }

        /// <summary>
        /// The first 4 bytes give the total packet length including that field. Reading the rest
        /// yields version, message type and tag (12 bytes) followed by the payload.
        /// </summary>
        private MuxPacket ReadPacket()
        {
            Span<byte> headerLength = stackalloc byte[4];
            ReadExactly(this._stream, headerLength);
            var length = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(headerLength));
            // For a length of 216, rest is 212 bytes and the payload 200. A length below 4 makes
            // this allocation throw, and one below 16 makes the slicing below throw.
            var rest = new byte[length - 4];
            ReadExactly(this._stream, rest);

            var version = BinaryPrimitives.ReadUInt32LittleEndian(rest.AsSpan(0, 4));
            var message = BinaryPrimitives.ReadUInt32LittleEndian(rest.AsSpan(4, 4));
            var tag = BinaryPrimitives.ReadUInt32LittleEndian(rest.AsSpan(8, 4));
            // The reply must echo the tag of the request just sent; only a match advances _tag, so
            // the next BuildPacket uses the next number.
            if (tag != this._tag)
            {
                throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1591887834), this._tag, tag));
            }

            this._tag++;
            return new MuxPacket(version, message, tag, rest.AsSpan(12).ToArray());
        }

        /// <summary>
        /// Lays out four little-endian words (total length, version, message type, current tag) and
        /// then the payload. A 200-byte payload gives a length of 216, written D8 00 00 00.
        /// </summary>
        private byte[] BuildPacket(uint version, uint message, byte[] payload)
        {
            var packet = new byte[16 + payload.Length];
            BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(0, 4), checked((uint)packet.Length));
            BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(4, 4), version);
            BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(8, 4), message);
            BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(12, 4), this._tag);
            Buffer.BlockCopy(payload, 0, packet, 16, payload.Length);
            return packet;
        }

        /// <summary>
        /// Payload is copied out of the read buffer, leaving the 12 header bytes behind.
        /// </summary>
        private readonly record struct MuxPacket(uint Version, uint Message, uint Tag, byte[] Payload);
    }

    /// <summary>
    /// DeviceId is the mux identifier used by ConnectDevice; SerialNumber is what OpenSession
    /// matches against the udid.
    /// </summary>
    internal sealed record UsbDevice(uint DeviceId, string SerialNumber, string ConnectionType);

    /// <summary>
    /// Owns both the TCP client and its stream once a mux connect has succeeded, and closes them in
    /// that order.
    /// </summary>
    internal sealed class MuxConnection : IDisposable
    {
        private readonly TcpClient _client;
        private readonly Stream _stream;

        public MuxConnection(TcpClient client, Stream stream)
        {
            this._client = client;
            this._stream = stream;
        }

        public Stream Stream => this._stream;

        public void Dispose()
        {
            try
            {
                this._stream.Dispose();
            }
            finally
            {
                this._client.Dispose();
            }
        }
    }

    /// <summary>
    /// Each device entry needs a long id and a properties dictionary holding a non-blank serial
    /// string and connection type string; any gap throws InvalidOperationException.
    /// </summary>
    private static UsbDevice ParseDevice(IReadOnlyDictionary<string, object?> item)
    {
        if (!item.TryGetValue(ClientInvariantResourceRuntime.Get(1348484121), out var id) || id is not long numericId)
        {
            throw new InvalidOperationException(ClientInvariantResourceRuntime.Get(1309494504));
        }

        if (!item.TryGetValue(ClientInvariantResourceRuntime.Get(1506907928), out var properties) || properties is not IReadOnlyDictionary<string, object?> meta)
        {
            throw new InvalidOperationException(ClientInvariantResourceRuntime.Get(1690704565));
        }

        string? serial = meta.TryGetValue(ClientInvariantResourceRuntime.Get(1602865613), out var serialValue) ? serialValue as string : null;
        string? connectionType = meta.TryGetValue(ClientInvariantResourceRuntime.Get(1506610434), out var connectionValue) ? connectionValue as string : null;
        if (string.IsNullOrWhiteSpace(serial) || string.IsNullOrWhiteSpace(connectionType))
        {
            throw new InvalidOperationException(ClientInvariantResourceRuntime.Get(1688076836));
        }

        // The checked cast makes a negative id or one above uint.MaxValue throw OverflowException.
        return new UsbDevice(checked((uint)numericId), serial, connectionType);
    }

    /// <summary>
    /// Reads the stored pair record for a device from a fixed folder, using a file name formatted
    /// from the udid.
    /// </summary>
    private sealed class PairRecordLoader
    {
        public static PairRecord2 Load(string udid)
        {
            var path = Path.Combine(ClientInvariantResourceRuntime.Get(1615833280), string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1389983867), udid));
            if (!File.Exists(path))
            {
                throw new InvalidOperationException(ClientInvariantResourceRuntime.Get(1569620888));
            }

            // The file is parsed with the same plist reader used for wire messages, so it must be
            // in the format that reader accepts.
            var values = PlistXmlSerializer.DeserializeDictionary(File.ReadAllBytes(path));
            string? hostId = values.TryGetValue(ClientInvariantResourceRuntime.Get(1585438743), out var hostValue) ? hostValue as string : null;
            string? systemBuid = values.TryGetValue(ClientInvariantResourceRuntime.Get(1690565391), out var buidValue) ? buidValue as string : null;
            byte[]? certificate = values.TryGetValue(ClientInvariantResourceRuntime.Get(1461100585), out var certificateValue) ? certificateValue as byte[] : null;
            byte[]? privateKey = values.TryGetValue(ClientInvariantResourceRuntime.Get(1508238547), out var privateKeyValue) ? privateKeyValue as byte[] : null;

            // All four fields are required; any missing or wrongly typed one throws, so
            // PairRecord2 never holds nulls.
            if (string.IsNullOrWhiteSpace(hostId) || string.IsNullOrWhiteSpace(systemBuid) || certificate is null || privateKey is null)
            {
                throw new InvalidOperationException(ClientInvariantResourceRuntime.Get(1557851718));
            }

            // The certificate and key bytes are decoded as ASCII PEM text, which
            // CreateClientSslStream later feeds to X509Certificate2.CreateFromPem.
            return new PairRecord2(values, hostId, systemBuid, Encoding.ASCII.GetString(certificate), Encoding.ASCII.GetString(privateKey));
        }
    }

    /// <summary>
    /// Values keeps the whole parsed record alongside the four fields pulled from it.
    /// </summary>
    internal sealed record PairRecord2(
        IReadOnlyDictionary<string, object?> Values,
        string HostId,
        string SystemBuid,
        string HostCertificatePem,
        string HostPrivateKeyPem);
}
