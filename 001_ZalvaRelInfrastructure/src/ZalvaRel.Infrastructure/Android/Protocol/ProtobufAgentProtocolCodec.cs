/*
 * Converts protocol envelopes to and from protobuf binary with no framing; the frame reader and
 * writer add and strip the length prefix.
 */
using Google.Protobuf;
using ZalvaRel.Infrastructure.Android.Protocol.Proto;

namespace ZalvaRel.Infrastructure.Android.Protocol;

public sealed class ProtobufAgentProtocolCodec
{
    public byte[] Encode(Envelope envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        return envelope.ToByteArray();
    }

    public Envelope Decode(ReadOnlySpan<byte> payload)
    {
        return Envelope.Parser.ParseFrom(payload);
    }
}
