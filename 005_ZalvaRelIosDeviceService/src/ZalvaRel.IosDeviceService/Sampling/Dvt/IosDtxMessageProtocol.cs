using System.Globalization;
using ZalvaRel.Contracts.Resources;

namespace Adapters;

/// <summary>
/// Decodes iOS DTX message envelopes and fragment sequences.
/// </summary>
internal static class PacketReader // iOS DTX message protocol helpers
{
    /// <summary>
    /// Reads one complete DTX message from the supplied stream.
    /// </summary>
    /// <param name="stream">The source stream containing one or more fragment envelopes.</param>
    /// <returns>The assembled DTX message.</returns>
    public static Packet ReadPacket(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream, "stream");
        Fragment first = ReadFragment(stream);
        // A fragment count of 0 or 1 means the single fragment already holds the whole payload.
        if (first.Header.FragmentCount <= 1)
        {
            return ParsePacket(first.Header, first.BodyBytes);
        }

        // A multi-fragment sequence must start with fragment 0. ReadFragment reads no body for it,
        // and its PayloadLength gives the full reassembled size.
        if (first.Header.FragmentId != 0)
        {
            throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1676313292), first.Header.FragmentId, first.Header.FragmentCount));
        }

        // The checked cast throws OverflowException for sizes above int.MaxValue instead of
        // wrapping to a negative array length.
        var payload = new byte[checked((int)first.Header.PayloadLength)];
        var offset = 0;
        for (var i = 1; i < first.Header.FragmentCount; i++)
        {
            var fragment = ReadFragment(stream);
            // Every later fragment must share the identifier and count and arrive in order.
            // Interleaved or out-of-order fragments abort the read.
            if (fragment.Header.Identifier != first.Header.Identifier
                || fragment.Header.FragmentCount != first.Header.FragmentCount
                || fragment.Header.FragmentId != i)
            {
                throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1394805404), i, first.Header.FragmentCount, first.Header.Identifier, fragment.Header.FragmentId, fragment.Header.FragmentCount, fragment.Header.Identifier));
            }

            // If the fragments carry more bytes than announced, BlockCopy throws before the buffer
            // can overrun.
            Buffer.BlockCopy(fragment.BodyBytes, 0, payload, offset, fragment.BodyBytes.Length);
            offset += fragment.BodyBytes.Length;
        }

        // A sequence that delivers fewer bytes than announced is rejected.
        if (offset != payload.Length)
        {
            throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1492174830), payload.Length, offset));
        }

        return ParsePacket(first.Header, payload);
    }

    /// <summary>
    /// Parses an assembled DTX message header and splits its auxiliary/body sections.
    /// </summary>
    /// <param name="header">The message fragment header.</param>
    /// <param name="payload">The assembled raw message bytes after the envelope fragment header.</param>
    /// <returns>The parsed DTX message.</returns>
    private static Packet ParsePacket(DtxHeader header, byte[] payload)
    {
        // 16 bytes is the payload header size, the same size Serialize writes.
        if (payload.Length < 16)
        {
            throw new InvalidOperationException(ClientInvariantResourceRuntime.Get(1694101975));
        }

        if (!SegmentCodec.A(payload.AsSpan(0, 16), out var payloadHeader))
        {
            throw new InvalidOperationException(ClientInvariantResourceRuntime.Get(1468415426));
        }

        var auxiliaryLength = checked((int)payloadHeader.AuxiliaryLength);
        var totalLength = checked((int)payloadHeader.TotalPayloadLength);
        // Both lengths come from the peer. For example, total 64 with auxiliary 40 needs at least
        // 80 bytes and yields a 24-byte body. Bytes past 16 + total are ignored.
        if (payload.Length < 16 + totalLength || totalLength < auxiliaryLength)
        {
            throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1508229721), totalLength, auxiliaryLength, payload.Length - 16));
        }

        var auxiliaryBytes = auxiliaryLength <= 0
            ? Array.Empty<byte>()
            : payload.AsSpan(16, auxiliaryLength).ToArray();
        var bodyLength = totalLength - auxiliaryLength;
        var bodyBytes = bodyLength <= 0
            ? Array.Empty<byte>()
            : payload.AsSpan(16 + auxiliaryLength, bodyLength).ToArray();
        return new Packet(header, payloadHeader, auxiliaryBytes, bodyBytes);
    }

    /// <summary>
    /// Reads one fragment envelope and its fragment payload bytes.
    /// </summary>
    private static Fragment ReadFragment(Stream stream)
    {
        if (!FrameHeaderCodec.A(ReadExactly(stream, 32, ClientInvariantResourceRuntime.Get(1473752381)), out var header))
        {
            throw new InvalidOperationException(ClientInvariantResourceRuntime.Get(1687424228));
        }

        var extraHeaderLength = checked((int)Math.Max(0u, header.HeaderLength - 32u));
        if (extraHeaderLength > 0)
        {
            ReadExactly(stream, extraHeaderLength, ClientInvariantResourceRuntime.Get(1365968071));
        }

        // The first fragment of a multi-fragment message carries no body. Its PayloadLength
        // describes the whole message, so it must not be read here.
        var bodyLength = header is { FragmentCount: > 1, FragmentId: 0 } ? 0 : checked((int)header.PayloadLength);
        var bodyBytes = bodyLength <= 0
            ? Array.Empty<byte>()
            : ReadExactly(stream, bodyLength, ClientInvariantResourceRuntime.Get(1553292306));
        return new Fragment(header, bodyBytes);
    }

    /// <summary>
    /// Reads exactly the requested byte count from the stream.
    /// </summary>
    private static byte[] ReadExactly(Stream stream, int count, string description)
    {
        var buffer = new byte[count];
        var read = 0;
        // Stream.Read may return fewer bytes than asked. A return of 0 means end of stream and
        // raises an error instead of returning a partial buffer.
        while (read < buffer.Length)
        {
            var chunk = stream.Read(buffer, read, buffer.Length - read);
            if (chunk <= 0)
            {
                throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1563033100), description));
            }

            read += chunk;
        }

        return buffer;
    }

    /// <summary>
    /// Represents one fragment envelope read from an iOS DTX payload.
    /// </summary>
    /// <param name="Header">The parsed message fragment header.</param>
    /// <param name="BodyBytes">The raw fragment payload bytes.</param>
    private readonly record struct Fragment(DtxHeader Header, byte[] BodyBytes);
}
