/*
 * Reads one length-prefixed frame from a stream: a 4-byte big-endian length, then exactly that
 * many payload bytes. ReadExact loops over partial reads, so a frame split across several socket
 * reads is still returned whole. A stream that ends early raises EndOfStreamException.
 */
using System.Globalization;
using ZalvaRel.Contracts.Resources;

namespace ZalvaRel.Infrastructure.Android.Protocol;

public static class ProtobufFrameReader
{
    public static byte[] ReadFrame(Stream stream, int maxFrameBytes)
    {
        ArgumentNullException.ThrowIfNull(stream);
        if (maxFrameBytes <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxFrameBytes), ClientInvariantResourceRuntime.Get(1434454610));
        }

        Span<byte> lengthBuffer = stackalloc byte[4];
        ReadExact(stream, lengthBuffer, ClientInvariantResourceRuntime.Get(1506984961));
        // Big-endian order, matching the frame writer: bytes 00 00 01 02 give 256 + 2 = 258
        // payload bytes.
        var length = (lengthBuffer[0] << 24) | (lengthBuffer[1] << 16) | (lengthBuffer[2] << 8) | lengthBuffer[3];
        if (length == 0)
        {
            throw new InvalidOperationException(ClientInvariantResourceRuntime.Get(1513708861));
        }

        // The cap is checked before allocation, so a large declared length fails before any
        // payload buffer is created.
        if (length > maxFrameBytes)
        {
            throw new InvalidOperationException(
                string.Format(
                    CultureInfo.CurrentCulture,
                    ClientInvariantResourceRuntime.Get(1359047741),
                    length,
                    maxFrameBytes));
        }

        var payload = new byte[length];
        ReadExact(stream, payload, ClientInvariantResourceRuntime.Get(1498911232));
        return payload;
    }

    private static void ReadExact(Stream stream, Span<byte> buffer, string expected)
    {
        var offset = 0;
        while (offset < buffer.Length)
        {
            var read = stream.Read(buffer[offset..]);
            // Read returns 0 only at end of stream, so a peer that closes mid-frame ends the loop
            // here instead of spinning.
            if (read == 0)
            {
                throw new EndOfStreamException(
                    string.Format(
                        CultureInfo.CurrentCulture,
                        ClientInvariantResourceRuntime.Get(1503420549),
                        expected));
            }

            offset += read;
        }
    }
}
