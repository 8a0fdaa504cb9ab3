/*
 * Writes one frame as a 4-byte big-endian length followed by the payload, the layout the frame
 * reader expects. Empty payloads are rejected, just as the reader refuses zero-length frames.
 */
using ZalvaRel.Contracts.Resources;

namespace ZalvaRel.Infrastructure.Android.Protocol;

public static class ProtobufFrameWriter
{
    public static void WriteFrame(Stream stream, ReadOnlySpan<byte> payload)
    {
        ArgumentNullException.ThrowIfNull(stream);
        if (payload.IsEmpty)
        {
            throw new InvalidOperationException(ClientInvariantResourceRuntime.Get(1663786290));
        }

        Span<byte> lengthBuffer = stackalloc byte[4];
        lengthBuffer[0] = (byte)(payload.Length >> 24);
        lengthBuffer[1] = (byte)(payload.Length >> 16);
        lengthBuffer[2] = (byte)(payload.Length >> 8);
        lengthBuffer[3] = (byte)payload.Length;

        stream.Write(lengthBuffer);
        stream.Write(payload);
        // Flushing after each frame pushes it to the peer at once instead of leaving it buffered.
        stream.Flush();
    }
}
