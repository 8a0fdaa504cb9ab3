/*
 * Bridges a device service stream to a Windows virtual network adapter so that IPv6 packets can
 * pass between the host and the device. A device session is opened and a service started on it. A
 * length-prefixed JSON handshake is exchanged on the service stream, and its reply supplies the
 * client address, netmask, MTU, server address and server RSD port. A Wintun adapter is then
 * created and configured from those values, and two background tasks copy packets in each
 * direction while sharing one TunnelDiagnostics. Execute keeps the tunnel alive only while its
 * callback runs, whereas OpenTunnel hands every resource to a TunnelSession that releases them on
 * Dispose.
 */
namespace Adapters;

using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

using App.Capture;
using ZalvaRel.Contracts.Resources;
using ZalvaRel.IosDeviceService.Localization;
using ZalvaRel.IosDeviceService.Sampling;

internal sealed class CoreDeviceTunnel : ITunnelOperationRunner
{
    private const string CoreDeviceProxyServiceName = "com.apple.internal.devicecompute.CoreDeviceProxy";

    /// <summary>
    /// Sent to the device as the integer value in the handshake request; the MTU actually applied
    /// to the adapter comes from the device's reply.
    /// </summary>
    private const int HandshakeMtu = 16000;
    /// <summary>
    /// Opens the per-device sessions that both Execute and OpenTunnel start their service on.
    /// </summary>
    private readonly DeviceServiceClient deviceServiceClient;

    /// <summary>
    /// Used only to locate the Wintun DLL before an adapter is created.
    /// </summary>
    private readonly IIosRemoteEnvironment environment;
    /// <summary>
    /// Default wiring with a fresh DeviceServiceClient and DefaultRemoteEnvironment; the internal
    /// constructor exists so that both can be supplied instead.
    /// </summary>
    public CoreDeviceTunnel()
        : this(
            new DeviceServiceClient(),
            new DefaultRemoteEnvironment())
    {
    }

    /// <summary>
    /// A null argument for either dependency fails at once with ArgumentNullException, so later
    /// code never has to null-check these fields.
    /// </summary>
    internal CoreDeviceTunnel(
        DeviceServiceClient directAmDevice,
        IIosRemoteEnvironment environment)
    {
        this.deviceServiceClient = directAmDevice
            ?? throw new ArgumentNullException(StringTable.Text284());

        this.environment = environment
            ?? throw new ArgumentNullException(StringTable.Text285());
    }

    [DllImport(
        "MobileDevice.dll",
        EntryPoint = "AMDServiceConnectionSend",
        CallingConvention = CallingConvention.Cdecl)]
    private static extern long ServiceConnectionSend(
        nint connection,
        byte[] buffer,
        nuint length);

    [DllImport(
        "MobileDevice.dll",
        EntryPoint = "AMDServiceConnectionReceive",
        CallingConvention = CallingConvention.Cdecl)]
    private static extern long ServiceConnectionReceive(
        nint connection,
        byte[] buffer,
        nuint length);

    /// <summary>
    /// Synchronous, scoped use of the tunnel. The session and service are disposed by the using
    /// declarations only after RunOverTunnel has returned or thrown, which is after the pump tasks
    /// have been cancelled and waited on. The callback's result is passed back unchanged.
    /// </summary>
    public T Execute<T>(
        string udid,
        TimeSpan connectionTimeout,
        Func<ProbeContext, T> action)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(udid, StringTable.Text144());
        ArgumentNullException.ThrowIfNull(action, StringTable.Text177());

        using var amDevice = this.deviceServiceClient.OpenSession(
            udid,
            connectionTimeout);

        using var service = amDevice.StartService(
            StringTable.Text286());

        return this.RunOverTunnel(
            service.Stream,
            action);
    }

    /// <summary>
    /// Ownership moves step by step. If starting the service fails, the outer catch disposes the
    /// session. If TunnelSession.Open fails, the inner catch disposes the service and the outer
    /// catch then disposes the session. On success the caller owns both through the returned
    /// TunnelSession and must dispose it.
    /// </summary>
    public TunnelSession OpenTunnel(
        string udid,
        TimeSpan connectionTimeout)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(udid, StringTable.Text144());

        var amDevice = this.deviceServiceClient.OpenSession(
            udid,
            connectionTimeout);

        try
        {
            var service = amDevice.StartService(
                StringTable.Text286());

            try
            {
                return TunnelSession.Open(
                    amDevice,
                    service,
                    this.environment);
            }
            catch
            {
                service.Dispose();
                throw;
            }
        }
        catch
        {
            amDevice.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The order matters: the handshake must complete before any pump starts, because both read and
    /// write the same stream. The adapter must also be configured before the pumps, because its
    /// session handle is only set in Configure.
    /// </summary>
    private T RunOverTunnel<T>(
        Stream tunnel,
        Func<ProbeContext, T> action)
    {
        var handshake = CoreDeviceTunnel.PerformHandshake(tunnel);

        var wintunDllPath = this.environment.FindWintunDll()
            ?? throw new InvalidOperationException(ClientInvariantResourceRuntime.Get(1307179660));

        // The formatted name is cut to its first 18 characters; if the formatted string were
        // shorter than 18, the range would throw ArgumentOutOfRangeException.
        var adapterName = string
            .Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1521616627), Guid.NewGuid())
            [..18];

        using var adapter = new WintunAdapter(
            wintunDllPath,
            adapterName);

        adapter.Configure(
            handshake.ClientParameters.Address,
            handshake.ClientParameters.Netmask,
            handshake.ClientParameters.Mtu);

        using var cancellationSource = new CancellationTokenSource();
        var diagnostics = new TunnelDiagnostics();

        // This task runs PumpAdapterToTunnel and is the only writer to the stream once the
        // handshake has finished. The other task is the only reader, so no write or read on the
        // stream is ever concurrent with another of the same kind.
        var tunnelToAdapter = Task.Run(
            () => CoreDeviceTunnel.PumpAdapterToTunnel(
                adapter,
                tunnel,
                diagnostics,
                cancellationSource.Token),
            cancellationSource.Token);

        var adapterToTunnel = Task.Run(
            () => CoreDeviceTunnel.PumpTunnelToAdapter(
                adapter,
                tunnel,
                diagnostics,
                cancellationSource.Token),
            cancellationSource.Token);

        // While the callback runs, both pumps move traffic in the background. The TunnelParameters
        // it receives carry the handshake values and the live diagnostics object, whose counters
        // keep changing during the call.
        try
        {
            return action(new TunnelParameters(
                handshake.ClientParameters.Address,
                handshake.ServerAddress,
                handshake.ServerRsdPort,
                handshake.ClientParameters.Mtu,
                diagnostics));
        }
        finally
        {
            // The token is only checked between packets, and ReadExactly takes no token. The
            // stream is therefore disposed right after cancelling so that the pumps' pending
            // stream calls can fail and end their loops. Each wait is capped at one second, and
            // the adapter is disposed by its using only after both waits.
            cancellationSource.Cancel();
            tunnel.Dispose();
            CoreDeviceTunnel.WaitQuietly(tunnelToAdapter);
            CoreDeviceTunnel.WaitQuietly(adapterToTunnel);
        }
    }
    /// <summary>
    /// The request frame is the ASCII magic, then a two-byte big-endian JSON length, then the JSON.
    /// For example, a 27-byte request after an 8-byte magic gives a 37-byte frame with length bytes
    /// 00 1B. The reply is read in the same layout, but the code expects its magic to take exactly
    /// 8 bytes.
    /// </summary>
    private static CoreDeviceHandshakeResponse PerformHandshake(
        Stream stream)
    {
        var request = JsonSerializer.SerializeToUtf8Bytes(
            new JsonNamePair<string, int>(
                ClientInvariantResourceRuntime.Get(1425764369),
                CoreDeviceTunnel.HandshakeMtu));

        var magic = Encoding.ASCII.GetBytes(
            ClientInvariantResourceRuntime.Get(1336958667));

        var frame = new byte[
            magic.Length +
            2 +
            request.Length];

        Buffer.BlockCopy(
            magic,
            0,
            frame,
            0,
            magic.Length);

        // checked makes a request longer than 65535 bytes throw OverflowException instead of
        // writing a wrapped length.
        BinaryPrimitives.WriteUInt16BigEndian(
            frame.AsSpan(magic.Length, 2),
            checked((ushort)request.Length));

        Buffer.BlockCopy(
            request,
            0,
            frame,
            magic.Length + 2,
            request.Length);

        CoreDeviceTunnel.WriteFrame(stream, frame);

        // 8 bytes of magic followed by a 2-byte big-endian payload length; a stream that ends
        // sooner throws EndOfStreamException from ReadExactly.
        var response = CoreDeviceTunnel.ReadExactly(stream, 10);

        var responseMagic = Encoding.ASCII.GetString(
            response,
            0,
            8);

        // The comparison is ordinal. On a mismatch, the exception carries all 10 header bytes as
        // hex for diagnosis.
        if (!string.Equals(
                responseMagic,
                ClientInvariantResourceRuntime.Get(1336958667),
                StringComparison.Ordinal))
        {
            throw new InvalidOperationException(string.Format(
                                CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1572444736),
                Convert.ToHexString(response)));
        }

        var responseLength = BinaryPrimitives
            .ReadUInt16BigEndian(response.AsSpan(8, 2));

        byte[] payload;

        try
        {
            // A declared length of 0 yields an empty payload, which the deserializer then rejects
            // with a JsonException rather than returning null.
            payload = CoreDeviceTunnel.ReadExactly(stream, responseLength);
        }
        catch (EndOfStreamException exception)
        {
            // The end-of-stream error is rethrown with the expected length and the header hex, and
            // the original exception is kept as the inner one.
            throw new EndOfStreamException(string.Format(
                CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1678637366),
                responseLength,
                Convert.ToHexString(response)),
                exception);
        }

        // Property names are matched case-insensitively. A JSON null literal deserializes to null,
        // and that case is turned into an InvalidOperationException.
        return JsonSerializer.Deserialize<CoreDeviceHandshakeResponse>(
                 payload,
                 new JsonSerializerOptions
                 {
                     PropertyNameCaseInsensitive = true,
                 })
             ?? throw new InvalidOperationException(ClientInvariantResourceRuntime.Get(1501719445));
    }
    /// <summary>
    /// Reads packets from the adapter and writes each one to the stream unchanged, with no extra
    /// framing. The receiving side relies on the IPv6 header's own payload length to split packets.
    /// Only packets of at least 40 bytes whose first nibble is 6 are forwarded.
    /// </summary>
    private static void PumpAdapterToTunnel(
        WintunAdapter adapter,
        Stream tunnel,
        TunnelDiagnostics diagnostics,
        CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var packet = adapter.ReceivePacket(
                    cancellationToken);

                // A null packet means ReceivePacket saw cancellation; it is still counted as
                // rejected before the loop condition ends the loop. 40 bytes is the fixed IPv6
                // header size.
                if (packet is null ||
                    packet.Length < 40)
                {
                    diagnostics.inboundRejected++;
                    continue;
                }

                // The top four bits of the first byte hold the IP version; for example, 0x60
                // passes and 0x45 is counted as rejected.
                if ((packet[0] >> 4) != 6)
                {
                    diagnostics.inboundRejected++;
                    continue;
                }

                diagnostics.inboundPackets++;
                diagnostics.inboundBytes += packet.Length;

                // Only the first forwarded packet is captured, up to 32 bytes, which gives at most
                // 64 hex characters.
                diagnostics.firstInboundHex ??=
                    Convert.ToHexString(packet.AsSpan(
                        0,
                        Math.Min(packet.Length, 32)));

                CoreDeviceTunnel.WriteFrame(tunnel, packet);
            }
        }
        catch (Exception exception)
        {
            // Only the first error message is kept, and the exception is rethrown so the task
            // faults; WaitQuietly later swallows that fault.
            diagnostics.inboundError ??= exception.Message;

            throw;
        }
    }
    /// <summary>
    /// Rebuilds packets from the stream by reading a 40-byte IPv6 header and then as many bytes as
    /// its payload-length field says. For example, bytes 4–5 of 00 50 give 80 more bytes, so a
    /// 120-byte packet is sent to the adapter. Unlike the other direction, no version check is done
    /// here.
    /// </summary>
    private static void PumpTunnelToAdapter(
        WintunAdapter adapter,
        Stream tunnel,
        TunnelDiagnostics diagnostics,
        CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var header = CoreDeviceTunnel.ReadExactly(tunnel, 40);

                var ipv6PayloadLength = BinaryPrimitives
                    .ReadUInt16BigEndian(header.AsSpan(4, 2));

                // A zero payload length produces a packet that is only the 40-byte header.
                var payload = ipv6PayloadLength > 0
                    ? CoreDeviceTunnel.ReadExactly(tunnel, ipv6PayloadLength)
                    : [];

                var packet = new byte[
                    header.Length + payload.Length];

                Buffer.BlockCopy(
                    header,
                    0,
                    packet,
                    0,
                    header.Length);

                if (payload.Length > 0)
                {
                    Buffer.BlockCopy(
                        payload,
                        0,
                        packet,
                        header.Length,
                        payload.Length);
                }

                diagnostics.outboundPackets++;
                diagnostics.outboundBytes += packet.Length;

                diagnostics.firstOutboundHex ??=
                    Convert.ToHexString(packet.AsSpan(
                        0,
                        Math.Min(packet.Length, 32)));

                // Packets are sent only after the counters and the first-packet hex have been
                // updated, so a failing send is still counted as outbound.
                adapter.SendPacket(packet);
            }
        }
        catch (Exception exception)
        {
            diagnostics.outboundError ??= exception.Message;

            throw;
        }
    }

    /// <summary>
    /// Loops because Stream.Read may return fewer bytes than asked. A return of 0 or less is
    /// treated as the stream having ended and throws. A count of 0 returns an empty array without
    /// reading.
    /// </summary>
    private static byte[] ReadExactly(
        Stream stream,
        int count)
    {
        var buffer = new byte[count];
        var offset = 0;

        while (offset < count)
        {
            var read = stream.Read(
                buffer,
                offset,
                count - offset);

            if (read <= 0)
            {
                throw new EndOfStreamException(ClientInvariantResourceRuntime.Get(1669912267));
            }

            offset += read;
        }

        return buffer;
    }

    /// <summary>
    /// Flushes after every write so that each handshake frame or packet is pushed out on its own
    /// and is not held in a buffer.
    /// </summary>
    private static void WriteFrame(
        Stream stream,
        byte[] data)
    {
        stream.Write(
            data,
            0,
            data.Length);

        stream.Flush();
    }

    /// <summary>
    /// Waits at most one second and swallows any fault or cancellation exception. The task may
    /// therefore still be running when this returns.
    /// </summary>
    private static void WaitQuietly(
        Task task)
    {
        try
        {
            task.Wait(
                TimeSpan.FromSeconds(1));
        }
        catch
        {
        }
    }

    /// <summary>
    /// The context handed to Execute's callback: handshake values plus the diagnostics shared with
    /// the running pumps.
    /// </summary>
    public sealed record TunnelParameters(
        string ClientAddress,
        string ServerAddress,
        int ServerRsdPort,
        int Mtu,
        TunnelDiagnostics Diagnostics) : ProbeContext;

    /// <summary>
    /// Long-lived form of the tunnel that holds the session, service, adapter, token source and
    /// both pump tasks. It keeps them alive until Dispose, which releases them in order.
    /// </summary>
    public sealed class TunnelSession : ProbeContext, IDisposable
    {
        private readonly DeviceServiceClient.ServiceSession session;
        private readonly DeviceServiceClient.ServiceConnection service;
        private readonly WintunAdapter adapter;
        private readonly CancellationTokenSource cancellationSource;
        private readonly Task tunnelToAdapter;
        private readonly Task adapterToTunnel;
        private bool disposed;
        private readonly string clientAddress;
        private readonly string serverAddress;
        private readonly int serverRsdPort;
        private readonly int mtu;
        private readonly TunnelDiagnostics diagnostics;

        private TunnelSession(
            DeviceServiceClient.ServiceSession amDevice,
            DeviceServiceClient.ServiceConnection service,
            WintunAdapter adapter,
            CancellationTokenSource cancellationSource,
            Task tunnelToAdapter,
            Task adapterToTunnel,
            string clientAddress,
            string serverAddress,
            int serverRsdPort,
            int mtu,
            TunnelDiagnostics diagnostics)
        {
            this.session = amDevice;
            this.service = service;
            this.adapter = adapter;
            this.cancellationSource = cancellationSource;
            this.tunnelToAdapter = tunnelToAdapter;
            this.adapterToTunnel = adapterToTunnel;
            this.clientAddress = clientAddress;
            this.serverAddress = serverAddress;
            this.serverRsdPort = serverRsdPort;
            this.mtu = mtu;
            this.diagnostics = diagnostics;
        }

        public string ClientAddress => this.clientAddress;

        public string ServerAddress => this.serverAddress;

        public int ServerRsdPort => this.serverRsdPort;

        public int Mtu => this.mtu;

        public TunnelDiagnostics Diagnostics =>
            this.diagnostics;

        /// <summary>
        /// Performs the same steps as RunOverTunnel but returns instead of running a callback. Only
        /// the adapter is disposed here on failure; the service and session are cleaned up by
        /// OpenTunnel's catch blocks. The stream used by both pumps is the service's own stream, so
        /// the service must outlive them.
        /// </summary>
        internal static TunnelSession Open(
            DeviceServiceClient.ServiceSession amDevice,
            DeviceServiceClient.ServiceConnection service,
            IIosRemoteEnvironment environment)
        {
            var stream = service.Stream;

            var handshake = CoreDeviceTunnel.PerformHandshake(stream);

            var wintunDllPath =
                environment.FindWintunDll()
                ?? throw new InvalidOperationException(ClientInvariantResourceRuntime.Get(1307179660));

            var adapterName = string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1521616627), Guid.NewGuid())
                .Substring(0, 18);

            var adapter = new WintunAdapter(
                wintunDllPath,
                adapterName);

            try
            {
                adapter.Configure(
                    handshake.ClientParameters.Address,
                    handshake.ClientParameters.Netmask,
                    handshake.ClientParameters.Mtu);

                var cancellationSource =
                    new CancellationTokenSource();

                var diagnostics = new TunnelDiagnostics();

                var tunnelToAdapter = Task.Run(
                    () => CoreDeviceTunnel.PumpAdapterToTunnel(
                        adapter,
                        stream,
                        diagnostics,
                        cancellationSource.Token),
                    cancellationSource.Token);

                var adapterToTunnel = Task.Run(
                    () => CoreDeviceTunnel.PumpTunnelToAdapter(
                        adapter,
                        stream,
                        diagnostics,
                        cancellationSource.Token),
                    cancellationSource.Token);

                return new TunnelSession(
                    amDevice,
                    service,
                    adapter,
                    cancellationSource,
                    tunnelToAdapter,
                    adapterToTunnel,
                    handshake.ClientParameters.Address,
                    handshake.ServerAddress,
                    handshake.ServerRsdPort,
                    handshake.ClientParameters.Mtu,
                    diagnostics);
            }
            catch
            {
                adapter.Dispose();

                throw;
            }
        }

        /// <summary>
        /// A second call returns at once. Cancellation is requested and the service disposed before
        /// the pumps are waited on. The token source, adapter and session are released only after
        /// both waits, each capped at one second.
        /// </summary>
        public void Dispose()
        {
            if (this.disposed)
            {
                return;
            }

            this.disposed = true;

            this.cancellationSource.Cancel();
            this.service.Dispose();

            CoreDeviceTunnel.WaitQuietly(this.tunnelToAdapter);
            CoreDeviceTunnel.WaitQuietly(this.adapterToTunnel);

            this.cancellationSource.Dispose();
            this.adapter.Dispose();
            this.session.Dispose();
        }
    }

    /// <summary>
    /// Counters and first-packet samples written by the pump threads. Fields named inbound are
    /// written by the adapter-to-stream pump and fields named outbound by the stream-to-adapter
    /// pump. They are plain fields, so a reader on another thread may see values from slightly
    /// earlier.
    /// </summary>
    public sealed class TunnelDiagnostics
    {
        public long inboundPackets;
        public long inboundBytes;
        public long inboundRejected;
        public long outboundPackets;
        public long outboundBytes;
        public string? firstInboundHex;
        public string? firstOutboundHex;
        public string? inboundError;
        public string? outboundError;

        /// <summary>
        /// Each missing error or hex sample is replaced by the same placeholder resource string, so
        /// the format always receives nine non-null arguments.
        /// </summary>
        public string Summarize()
        {
            return string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1356633393),
                this.inboundPackets,
                this.inboundBytes,
                this.inboundRejected,
                this.outboundPackets,
                this.outboundBytes,
                this.inboundError ?? ClientInvariantResourceRuntime.Get(1566581133),
                this.outboundError ?? ClientInvariantResourceRuntime.Get(1566581133),
                this.firstInboundHex ?? ClientInvariantResourceRuntime.Get(1566581133),
                                this.firstOutboundHex ?? ClientInvariantResourceRuntime.Get(1566581133));
        }
    }
    /// <summary>
    /// Shape of the handshake reply JSON. Strings default to empty and ClientParameters to a new
    /// instance, so members missing from the reply leave usable defaults instead of nulls.
    /// </summary>
    [Obfuscation(
        Exclude = true,
        ApplyToMembers = true)]
    private sealed class CoreDeviceHandshakeResponse
    {
        [JsonPropertyName("type")]
        public string Type { get; set; } = string.Empty;

        [JsonPropertyName("flags")]
        public int Flags { get; set; }

        [JsonPropertyName("serverAddress")]
        public string ServerAddress { get; set; } = string.Empty;

        [JsonPropertyName("serverRsdPort")]
        public int ServerRsdPort { get; set; }

        [JsonPropertyName("clientParameters")]
        public CoreDeviceHandshakeClientParameters ClientParameters { get; set; } = new();
    }

    /// <summary>
    /// Client-side network settings from the handshake. Address must parse as IPv6 in
    /// ConfigureInterface; an empty Netmask falls back to a /64 prefix; Mtu is written to the
    /// interface's NlMtu.
    /// </summary>
    [Obfuscation(
        Exclude = true,
        ApplyToMembers = true)]
    private sealed class CoreDeviceHandshakeClientParameters
    {
        [JsonPropertyName("address")]
        public string Address { get; set; } = string.Empty;

        [JsonPropertyName("netmask")]
        public string Netmask { get; set; } = string.Empty;

        [JsonPropertyName("mtu")]
        public int Mtu { get; set; }
    }

    /// <summary>
    /// Owns one Wintun adapter and, after Configure, one packet session on it. The constructor
    /// creates the adapter, and Configure must run before ReceivePacket or SendPacket because the
    /// session handle starts as zero.
    /// </summary>
    private sealed class WintunAdapter : IDisposable
    {
        /// <summary>
        /// 0x00400000 is 4,194,304 bytes, passed as the session's ring capacity.
        /// </summary>
        private const uint RingCapacity = 0x00400000;
        /// <summary>
        /// Longest single wait for the read event, which also bounds how long ReceivePacket takes
        /// to notice cancellation.
        /// </summary>
        private const uint WaitTimeoutMilliseconds = 500;
        private const int ErrorNoMoreItems = 259;

        private readonly NativeWintunApi api;
        private readonly nint adapterHandle;
        private readonly ulong adapterLuid;

        private nint session;
        private nint readWaitEvent;

        /// <summary>
        /// The native API is loaded first because CreateAdapter and GetAdapterLuid come from it. A
        /// zero adapter handle throws with the last Win32 error, which CreateAdapterDelegate
        /// preserves through SetLastError.
        /// </summary>
        public WintunAdapter(
            string wintunDllPath,
            string adapterName)
        {
            this.api = new NativeWintunApi(
                wintunDllPath);

            this.adapterHandle = this.api.CreateAdapter(
                adapterName,
                ClientInvariantResourceRuntime.Get(1597126935));

            if (this.adapterHandle == nint.Zero)
            {
                throw new InvalidOperationException(string.Format(
                                        CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1670452219),
                    Marshal.GetLastWin32Error()));
            }

            this.adapterLuid = this.api.GetAdapterLuid(
                this.adapterHandle);
        }

        /// <summary>
        /// The address and MTU are applied through the LUID before the session starts, then the
        /// read-wait event is fetched for ReceivePacket.
        /// </summary>
        public void Configure(
            string address,
            string netmask,
            int mtu)
        {
            this.ConfigureInterface(
                address,
                netmask,
                mtu);

            this.session = this.api.StartSession(
                this.adapterHandle,
                RingCapacity);

            if (this.session == nint.Zero)
            {
                throw new InvalidOperationException(ClientInvariantResourceRuntime.Get(1459592248));
            }

            this.readWaitEvent = this.api.GetReadWaitEvent(
                this.session);
        }

        /// <summary>
        /// Polls the session. When a packet is present it is copied into managed memory, and the
        /// native buffer is released in finally even if the copy throws. When none is present,
        /// error 259 means the ring is empty, so the loop waits on the read event for up to 500 ms
        /// and tries again. Any other error throws. The method returns null only once cancellation
        /// is seen.
        /// </summary>
        public byte[]? ReceivePacket(
            CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                uint packetSize = 0;

                var packet = this.api.ReceivePacket(
                    this.session,
                    ref packetSize);

                if (packet != nint.Zero)
                {
                    try
                    {
                        var buffer = new byte[
                            (int)packetSize];

                        Marshal.Copy(
                            packet,
                            buffer,
                            0,
                            buffer.Length);

                        return buffer;
                    }
                    finally
                    {
                        this.api.ReleasePacket(
                            this.session,
                            packet);
                    }
                }

                // Read right after the native call, which was declared with SetLastError, so the
                // value belongs to this ReceivePacket attempt.
                var errorCode = Marshal.GetLastWin32Error();

                if (errorCode != ErrorNoMoreItems)
                {
                    throw new InvalidOperationException(string.Format(
                        CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1454163761),
                        errorCode));
                }

                // The return value is ignored, because both a signal and a timeout lead back to
                // the cancellation check and another receive attempt.
                WinIp.WaitForSingleObject(
                    this.readWaitEvent,
                    WaitTimeoutMilliseconds);
            }

            return null;
        }

        /// <summary>
        /// Allocates a native buffer of the packet's size in the send ring, copies the bytes into
        /// it and submits it. A zero allocation throws.
        /// </summary>
        public void SendPacket(
            byte[] packet)
        {
            var buffer = this.api.AllocateSendPacket(
                this.session,
                (uint)packet.Length);

            if (buffer == nint.Zero)
            {
                throw new InvalidOperationException(ClientInvariantResourceRuntime.Get(1387369063));
            }

            Marshal.Copy(
                packet,
                0,
                buffer,
                packet.Length);

            this.api.SendPacket(
                this.session,
                buffer);
        }

        /// <summary>
        /// The session is ended before the adapter is closed, and the library is freed last,
        /// because the delegates used by the first two steps live in it.
        /// </summary>
        public void Dispose()
        {
            if (this.session != nint.Zero)
            {
                this.api.EndSession(
                    this.session);

                this.session = nint.Zero;
            }

            if (this.adapterHandle != nint.Zero)
            {
                this.api.CloseAdapter(
                    this.adapterHandle);
            }

            this.api.Dispose();
        }
        /// <summary>
        /// Performs two IP Helper steps. First it adds the IPv6 address with its prefix length to
        /// the adapter's LUID. Then it reads the adapter's IPv6 interface row, sets NlMtu and
        /// writes the row back. A duplicate-address result from the first step is accepted, so the
        /// address already being present does not stop configuration.
        /// </summary>
        private void ConfigureInterface(
            string address,
            string netmask,
            int mtu)
        {
            var ipv6Address = IPAddress.Parse(
                address);

            if (ipv6Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6)
            {
                throw new InvalidOperationException(ClientInvariantResourceRuntime.Get(1567343219));
            }

            var address6 = new WinIp.MibUnicastIpAddressRow();

            WinIp.InitializeUnicastIpAddressEntry(ref address6);

            address6.InterfaceLuid = this.adapterLuid;
            // Both fields sit at offset 0 of the union, so they are set to the same family value.
            address6.Address3.AddressFamily = WinIp.AddressFamilyInet6;
            address6.Address3.Ipv6Address.Family = WinIp.AddressFamilyInet6;
            address6.Address3.Ipv6Address.Address2 = new WinIp.IpAddressBytes
            {
                Bytes = ipv6Address.GetAddressBytes(),
            };

            address6.OnLinkPrefixLength = WintunAdapter.GetPrefixLength(
                netmask);

            address6.DadState = WinIp.DefaultFlags;

            var addressResult = WinIp.CreateUnicastIpAddressEntry(
                ref address6);

            if (addressResult != WinIp.NoError &&
                addressResult != WinIp.ErrorDuplicateAddress)
            {
                throw new InvalidOperationException(string.Format(
                    CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1367923787),
                    addressResult));
            }

            // ZoneIndices is allocated with exactly 16 elements because the row marshals it as a
            // fixed 16-element array.
            var @interface = new WinIp.MibIpInterfaceRow
            {
                ZoneIndices = new uint[16],
            };

            WinIp.InitializeIpInterfaceEntry(
                ref @interface);

            @interface.InterfaceLuid = this.adapterLuid;
            @interface.Family = WinIp.AddressFamilyInet6;

            // The row is read back before NlMtu is set so that every other field keeps its current
            // value when SetIpInterfaceEntry writes the whole row.
            var interfaceResult = WinIp.GetIpInterfaceEntry(
                ref @interface);

            if (interfaceResult != WinIp.NoError)
            {
                throw new InvalidOperationException(string.Format(
                    CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1502599265),
                    interfaceResult));
            }

            @interface.NlMtu = (uint)mtu;

            var setResult = WinIp.SetIpInterfaceEntry(
                ref @interface);

            if (setResult != WinIp.NoError)
            {
                throw new InvalidOperationException(string.Format(
                    CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1563411273),
                    setResult));
            }
        }

        private static byte GetPrefixLength(string netmask)
        {
            if (string.IsNullOrWhiteSpace(netmask))
            {
                return 64;
            }

            var value = IPAddress.Parse(netmask).GetAddressBytes();

            var prefix = 0;

            foreach (var part in value)
            {
                if (part == 0xff)
                {
                    prefix += 8;
                    continue;
                }

                for (var bitIndex = 7; bitIndex >= 0; bitIndex--)
                {
                    if ((part & (1 << bitIndex)) == 0)
                    {
                        return (byte)prefix;
                    }

                    prefix++;
                }
            }

            return (byte)prefix;
        }
    }

    /// <summary>
    /// Loads the Wintun DLL from the given path and binds each export to a delegate by name.
    /// Loading the library or resolving any export throws if it fails, and the library handle is
    /// held until Dispose. The delegates stay valid only while the library is loaded.
    /// </summary>
    private sealed class NativeWintunApi : IDisposable
    {
        private readonly nint libraryHandle;
        private readonly CreateAdapterDelegate createAdapter;
        private readonly ReleaseHandleDelegate closeAdapter;
        private readonly GetLuidDelegate getAdapterLuid;
        private readonly StartSessionDelegate startSession;
        private readonly EndSessionDelegate endSession;
        private readonly GetHandleDelegate getReadWaitEvent;
        private readonly ReceivePacketDelegate receivePacket;
        private readonly ReleasePacketDelegate releasePacket;
        private readonly AllocateSendPacketDelegate allocateSendPacket;
        private readonly SendPacketDelegate sendPacket;

        public NativeWintunApi(
            string dllPath)
        {
            this.libraryHandle = NativeLibrary.Load(
                dllPath);

            this.createAdapter = this.LoadExport<CreateAdapterDelegate>(ClientInvariantResourceRuntime.Get(1643808778));

            this.closeAdapter = this.LoadExport<ReleaseHandleDelegate>(
                ClientInvariantResourceRuntime.Get(1317304043));

            this.getAdapterLuid = this.LoadExport<GetLuidDelegate>(
                ClientInvariantResourceRuntime.Get(1590390324));

            this.startSession = this.LoadExport<StartSessionDelegate>(
                ClientInvariantResourceRuntime.Get(1571648952));

            this.endSession = this.LoadExport<EndSessionDelegate>(
                ClientInvariantResourceRuntime.Get(1599938331));

            this.getReadWaitEvent = this.LoadExport<GetHandleDelegate>(
                ClientInvariantResourceRuntime.Get(1606289037));

            this.receivePacket = this.LoadExport<ReceivePacketDelegate>(
                ClientInvariantResourceRuntime.Get(1651620714));

            this.releasePacket = this.LoadExport<ReleasePacketDelegate>(
                ClientInvariantResourceRuntime.Get(1616670592));

            this.allocateSendPacket = this.LoadExport<AllocateSendPacketDelegate>(
                ClientInvariantResourceRuntime.Get(1585542696));

            this.sendPacket = this.LoadExport<SendPacketDelegate>(
                ClientInvariantResourceRuntime.Get(1429931812));
        }

        /// <summary>
        /// A zero requested GUID is passed as the third argument.
        /// </summary>
        public nint CreateAdapter(
            string adapterName,
            string tunnelType)
        {
            return this.createAdapter(
                adapterName,
                tunnelType,
                nint.Zero);
        }

        public void CloseAdapter(
            nint adapter)
        {
            this.closeAdapter(
                adapter);
        }

        /// <summary>
        /// The LUID is what ConfigureInterface uses to find the adapter in the IP Helper tables.
        /// </summary>
        public ulong GetAdapterLuid(
            nint adapter)
        {
            this.getAdapterLuid(
                adapter,
                out var luid);

            return luid;
        }

        public nint StartSession(
            nint adapter,
            uint ringCapacity)
        {
            return this.startSession(
                adapter,
                ringCapacity);
        }

        public void EndSession(
            nint session)
        {
            this.endSession(
                session);
        }

        public nint GetReadWaitEvent(
            nint session)
        {
            return this.getReadWaitEvent(
                session);
        }

        public nint ReceivePacket(
            nint session,
            ref uint packetSize)
        {
            return this.receivePacket(
                session,
                ref packetSize);
        }

        public void ReleasePacket(
            nint session,
            nint packet)
        {
            this.releasePacket(
                session,
                packet);
        }

        public nint AllocateSendPacket(
            nint session,
            uint packetSize)
        {
            return this.allocateSendPacket(
                session,
                packetSize);
        }

        public void SendPacket(
            nint session,
            nint packet)
        {
            this.sendPacket(
                session,
                packet);
        }

        public void Dispose()
        {
            if (this.libraryHandle != nint.Zero)
            {
                NativeLibrary.Free(
                    this.libraryHandle);
            }
        }

        /// <summary>
        /// NativeLibrary.GetExport throws when the name is missing, so a wrong export name fails in
        /// the constructor rather than at first use.
        /// </summary>
        private T LoadExport<T>(
            string name)
            where T : Delegate
        {
            return Marshal.GetDelegateForFunctionPointer<T>(
                NativeLibrary.GetExport(
                    this.libraryHandle,
                    name));
        }
    }

    /// <summary>
    /// Marshals strings as UTF-16 and keeps the last Win32 error so that the adapter constructor
    /// can report it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode, SetLastError = true)]
    private delegate nint CreateAdapterDelegate(
        string name,
        string? tunnelType,
        nint requestedGuid);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate void ReleaseHandleDelegate(
        nint adapter);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate void GetLuidDelegate(
        nint adapter,
        out ulong luid);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate void EndSessionDelegate(
        nint session);

    [UnmanagedFunctionPointer(CallingConvention.Winapi, SetLastError = true)]
    private delegate nint StartSessionDelegate(
        nint adapter,
        uint capacity);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate nint GetHandleDelegate(
        nint session);
    /// <summary>
    /// SetLastError is needed because ReceivePacket tells an empty ring apart from real failures
    /// through GetLastWin32Error.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi, SetLastError = true)]
    private delegate nint ReceivePacketDelegate(
        nint session,
        ref uint packetSize);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate void ReleasePacketDelegate(
        nint session,
        nint packet);
    [UnmanagedFunctionPointer(CallingConvention.Winapi, SetLastError = true)]
    private delegate nint AllocateSendPacketDelegate(
        nint session,
        uint packetSize);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate void SendPacketDelegate(
        nint session,
        nint packet);

    /// <summary>
    /// Native declarations for waiting on the read event and for IP Helper address and interface
    /// rows. The struct layouts are copied in and out by the marshaller on each ref call, so their
    /// field order and sizes decide what the native side reads and writes.
    /// </summary>
    private static class WinIp
    {
        public const ushort AddressFamilyInet6 = 23;
        public const uint NoError = 0;
        public const uint ErrorDuplicateAddress = 2147947410;
        public const uint DefaultFlags = 4;

        [DllImport(
            "kernel32.dll",
            EntryPoint = "WaitForSingleObject",
            SetLastError = true)]
        public static extern uint WaitForSingleObject(
            nint handle,
            uint milliseconds);
        [DllImport(
            "iphlpapi.dll",
            EntryPoint = "InitializeIpInterfaceEntry")]
        public static extern void InitializeIpInterfaceEntry(
            ref MibIpInterfaceRow row);

        [DllImport(
            "iphlpapi.dll",
            EntryPoint = "GetIpInterfaceEntry")]
        public static extern uint GetIpInterfaceEntry(
            ref MibIpInterfaceRow row);

        [DllImport(
            "iphlpapi.dll",
            EntryPoint = "SetIpInterfaceEntry")]
        public static extern uint SetIpInterfaceEntry(
            ref MibIpInterfaceRow row);

        [DllImport(
            "iphlpapi.dll",
            EntryPoint = "InitializeUnicastIpAddressEntry")]
        public static extern void InitializeUnicastIpAddressEntry(
            ref MibUnicastIpAddressRow row);

        [DllImport(
            "iphlpapi.dll",
            EntryPoint = "CreateUnicastIpAddressEntry")]
        public static extern uint CreateUnicastIpAddressEntry(
            ref MibUnicastIpAddressRow row);
        /// <summary>
        /// Filled by InitializeIpInterfaceEntry and GetIpInterfaceEntry and written back whole by
        /// SetIpInterfaceEntry. Only Family, InterfaceLuid and NlMtu are set by this code.
        /// </summary>
        public struct MibIpInterfaceRow
        {
            public ushort Family;
            public ulong InterfaceLuid;
            public uint InterfaceIndex;
            public uint MaxReachableTime;
            public ulong ReachableTime;
            public uint RetransmitTime;
            public uint BaseReachableTime;
            public byte ForwardingEnabled;
            public byte AdvertisingEnabled;
            public byte NeighborDiscoveryEnabled;
            public byte PollingEnabled;
            public byte IgnoreRouterLifetime;
            public byte ReverseEnabled;
            public byte FlagsEnabled;
            public byte SitePrefixLength;
            public byte Metric;
            public uint MinRouterAdvertInterval;
            public uint MaxRouterAdvertInterval;
            public uint LinkBandwidth;
            public uint MtuSize;
            public uint DadTransmits;
            public uint ProtocolFlags;
            public uint ChildFlags;
            [MarshalAs(
                UnmanagedType.ByValArray,
                SizeConst = 16)]
            public uint[] ZoneIndices;
            public uint ReserveFlags;
            public uint Reserved;
            public uint NlMtu;
            public byte RouterDiscoveryBehavior;
            public byte RouterDiscoveryEnabled;
            public byte ManagedAddressConfig;
            public byte OtherConfigEnabled;
            public uint ExtraFlags;
            public uint NlMtuOffset;
            public uint ConnectionState;
            public byte PreferredInterface;
        }

        public struct SockAddrIn6
        {
            public ushort Family;
            public ushort Port;
            public uint FlowInfo;
            public IpAddressBytes Address2;
            public uint ScopeId;
        }
        /// <summary>
        /// Address3 holds the family and the 16 address bytes; InterfaceLuid, OnLinkPrefixLength
        /// and DadState are the other fields this code sets after initialization.
        /// </summary>
        public struct MibUnicastIpAddressRow
        {
            public SockAddrInetUnion Address3;
            public ulong InterfaceLuid;
            public uint InterfaceIndex;
            public uint PrefixOrigin;
            public uint SuffixOrigin;
            public uint ValidLifetime;
            public uint PreferredLifetime;
            public byte OnLinkPrefixLength;
            public byte SkipAsSource;
            public uint DadState;
            public uint ScopeLevel;
            public long CreationTimestamp;
        }
        /// <summary>
        /// Explicit layout places AddressFamily and Ipv6Address.Family on the same two bytes at
        /// offset 0.
        /// </summary>
        [StructLayout(
            LayoutKind.Explicit)]
        public struct SockAddrInetUnion
        {
            [FieldOffset(0)]
            public ushort AddressFamily;

            [FieldOffset(0)]
            public SockAddrIn6 Ipv6Address;
        }

        /// <summary>
        /// The 16 bytes come from IPAddress.GetAddressBytes on an IPv6 address and are marshalled
        /// as a fixed 16-byte array.
        /// </summary>
        public struct IpAddressBytes
        {
            [MarshalAs(
                UnmanagedType.ByValArray,
                SizeConst = 16)]
            public byte[] Bytes;
        }
    }
}
