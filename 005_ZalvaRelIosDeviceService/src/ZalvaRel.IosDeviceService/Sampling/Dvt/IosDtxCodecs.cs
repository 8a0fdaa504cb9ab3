/*
 * Encodes and decodes the binary framing of DTX messages: a 32-byte fragment header, a 16-byte
 * payload header and an auxiliary section of typed arguments. FrameHeaderCodec and SegmentCodec
 * each pair a parser (A with an out parameter) with a writer (A taking the value), all
 * little-endian, so a header written and then read back keeps its fields. SegmentCodec also builds
 * and reads the auxiliary dictionary and unarchives object payloads through ObjectDecoder.
 * SelectorParser combines these to pull a selector string or a list of payload values out of a
 * received Packet, turning decoding errors into false.
 */
using System.Buffers.Binary;
using ZalvaRel.Contracts.Resources;

namespace Adapters;

/// <summary>The 32-byte DTX fragment header (little-endian on the wire).</summary>
internal readonly record struct DtxHeader(uint Magic, uint HeaderLength, ushort FragmentId, ushort FragmentCount, uint PayloadLength, uint Identifier, uint ConversationIndex, int ChannelCode, uint ExpectsReply);

/// <summary>The 16-byte DTX payload header: message type, auxiliary length and total payload length.</summary>
internal readonly record struct DtxPayloadHeader(byte MessageType, byte Reserved1, byte Reserved2, byte Reserved3, uint AuxiliaryLength, uint TotalPayloadLength, uint TotalPayloadLengthHigh);

/// <summary>One auxiliary argument of a DTX method invocation (type 2 = object bytes, 3 = int32).</summary>
internal readonly record struct DtxArgument(uint Type, int IntValue, byte[]? Bytes)
{
    /// <summary>
    /// An int32 argument uses wire type 3; the byte overload uses type 2 and carries an already
    /// encoded object.
    /// </summary>
    public static DtxArgument A(int value) => new(3, value, null);

    public static DtxArgument A(byte[] value) => new(2, 0, value);
}

/// <summary>An outbound DTX message before serialization.</summary>
internal sealed record DtxRequest(string Selector, DtxHeader Header, DtxPayloadHeader PayloadHeader, IReadOnlyList<DtxArgument> AuxiliaryArguments, byte[] SelectorPayloadBytes);

internal static class FrameHeaderCodec
{
    private const uint Magic = 0x1F3D5B79u;

    /// <summary>
    /// Input must be at least 32 bytes and start with Magic; otherwise header stays default and the
    /// result is false. Fields are read at offsets 4, 8, 10, 12, 16, 20, 24 and 28, and the channel
    /// code is the only signed one.
    /// </summary>
    public static bool A(byte[] bytes, out DtxHeader header)
    {
        header = default;
        if (bytes.Length < 32 || BinaryPrimitives.ReadUInt32LittleEndian(bytes) != Magic)
        {
            return false;
        }

        var span = bytes.AsSpan();
        header = new DtxHeader(
            Magic,
            BinaryPrimitives.ReadUInt32LittleEndian(span[4..]),
            BinaryPrimitives.ReadUInt16LittleEndian(span[8..]),
            BinaryPrimitives.ReadUInt16LittleEndian(span[10..]),
            BinaryPrimitives.ReadUInt32LittleEndian(span[12..]),
            BinaryPrimitives.ReadUInt32LittleEndian(span[16..]),
            BinaryPrimitives.ReadUInt32LittleEndian(span[20..]),
            BinaryPrimitives.ReadInt32LittleEndian(span[24..]),
            BinaryPrimitives.ReadUInt32LittleEndian(span[28..]));
        return true;
    }

    /// <summary>
    /// Writes fields at the same offsets the parser reads; the magic is taken from the header
    /// value, not forced to the constant.
    /// </summary>
    public static byte[] A(DtxHeader header)
    {
        var bytes = new byte[32];
        var span = bytes.AsSpan();
        BinaryPrimitives.WriteUInt32LittleEndian(span, header.Magic);
        BinaryPrimitives.WriteUInt32LittleEndian(span[4..], header.HeaderLength);
        BinaryPrimitives.WriteUInt16LittleEndian(span[8..], header.FragmentId);
        BinaryPrimitives.WriteUInt16LittleEndian(span[10..], header.FragmentCount);
        BinaryPrimitives.WriteUInt32LittleEndian(span[12..], header.PayloadLength);
        BinaryPrimitives.WriteUInt32LittleEndian(span[16..], header.Identifier);
        BinaryPrimitives.WriteUInt32LittleEndian(span[20..], header.ConversationIndex);
        BinaryPrimitives.WriteInt32LittleEndian(span[24..], header.ChannelCode);
        BinaryPrimitives.WriteUInt32LittleEndian(span[28..], header.ExpectsReply);
        return bytes;
    }
}

internal static class SegmentCodec
{
    /// <summary>
    /// Written as the first 8 bytes of every non-empty auxiliary section, before the 8-byte body
    /// length.
    /// </summary>
    private const ulong AuxiliaryBufferCapacity = 0x1F0;
    /// <summary>
    /// Key word written ahead of each argument's type.
    /// </summary>
    private const uint NullKey = 0x0A;

    /// <summary>
    /// Bytes 0 to 3 are single bytes (message type, then three reserved), followed by three uint32
    /// values at offsets 4, 8 and 12. Input shorter than 16 bytes gives false.
    /// </summary>
    public static bool A(ReadOnlySpan<byte> bytes, out DtxPayloadHeader header)
    {
        header = default;
        if (bytes.Length < 16)
        {
            return false;
        }

        header = new DtxPayloadHeader(
            bytes[0], bytes[1], bytes[2], bytes[3],
            BinaryPrimitives.ReadUInt32LittleEndian(bytes[4..]),
            BinaryPrimitives.ReadUInt32LittleEndian(bytes[8..]),
            BinaryPrimitives.ReadUInt32LittleEndian(bytes[12..]));
        return true;
    }

    public static byte[] A(DtxPayloadHeader header)
    {
        var bytes = new byte[16];
        bytes[0] = header.MessageType;
        bytes[1] = header.Reserved1;
        bytes[2] = header.Reserved2;
        bytes[3] = header.Reserved3;
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(4), header.AuxiliaryLength);
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(8), header.TotalPayloadLength);
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(12), header.TotalPayloadLengthHigh);
        return bytes;
    }

    /// <summary>Encodes auxiliary arguments as a primitive dictionary with null keys, behind its 16-byte header.</summary>
    public static byte[] A(IReadOnlyList<DtxArgument> arguments)
    {
        // With no arguments the result is an empty array, without even the 16-byte header.
        if (arguments.Count == 0)
        {
            return [];
        }

        using var body = new MemoryStream();
        Span<byte> word = stackalloc byte[4];
        // Each entry is a key word and a type word. Type 2 then adds a length word and the bytes;
        // every other type is written as one int32, and type 2 needs non-null Bytes.
        foreach (var argument in arguments)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(word, NullKey);
            body.Write(word);
            BinaryPrimitives.WriteUInt32LittleEndian(word, argument.Type);
            body.Write(word);
            if (argument.Type == 2)
            {
                BinaryPrimitives.WriteInt32LittleEndian(word, argument.Bytes!.Length);
                body.Write(word);
                body.Write(argument.Bytes);
            }
            else
            {
                BinaryPrimitives.WriteInt32LittleEndian(word, argument.IntValue);
                body.Write(word);
            }
        }

        // Example: one int argument 7 gives a 12-byte body (key, type 3, value 7), so the result
        // is 28 bytes with 12 stored in bytes 8 to 15.
        var result = new byte[16 + body.Length];
        BinaryPrimitives.WriteUInt64LittleEndian(result, AuxiliaryBufferCapacity);
        BinaryPrimitives.WriteUInt64LittleEndian(result.AsSpan(8), (ulong)body.Length);
        body.ToArray().CopyTo(result, 16);
        return result;
    }

    /// <summary>Decodes the values of an auxiliary primitive dictionary (object values are unarchived).</summary>
    public static IReadOnlyList<object?> Decode(byte[] auxiliary)
    {
        var values = new List<object?>();
        // The 16-byte header is skipped unchecked. Each entry needs 8 bytes for its key and type,
        // and the key word is ignored.
        var offset = 16;
        while (offset + 8 <= auxiliary.Length)
        {
            var type = BinaryPrimitives.ReadUInt32LittleEndian(auxiliary.AsSpan(offset + 4));
            offset += 8;
            switch (type)
            {
                // A length that reaches past the end makes AsSpan throw
                // ArgumentOutOfRangeException, which SelectorParser catches as an
                // ArgumentException.
                case 2:
                    var length = BinaryPrimitives.ReadInt32LittleEndian(auxiliary.AsSpan(offset));
                    values.Add(Unarchive(auxiliary.AsSpan(offset + 4, length).ToArray()));
                    offset += 4 + length;
                    break;
                // Types 3 and 5 read 4 bytes, while 4 and 6 read 8; a value cut short by the end
                // of the buffer makes the read throw.
                case 3:
                case 5:
                    values.Add(BinaryPrimitives.ReadInt32LittleEndian(auxiliary.AsSpan(offset)));
                    offset += 4;
                    break;
                case 4:
                case 6:
                    values.Add(BinaryPrimitives.ReadInt64LittleEndian(auxiliary.AsSpan(offset)));
                    offset += 8;
                    break;
                // An unknown type stops decoding and returns the values read so far.
                default:
                    return values;
            }
        }

        return values;
    }

    internal static object? Unarchive(byte[] bytes)
    {
        var decoded = ObjectDecoder.Deserialize(bytes);
        // Only decoded dictionaries containing this one key go through
        // ReferenceResolver.ResolveResponse; any other result is returned as decoded.
        return decoded is IReadOnlyDictionary<string, object?> dictionary && dictionary.ContainsKey(ClientInvariantResourceRuntime.Get(1447870062))
            ? ReferenceResolver.ResolveResponse(decoded)
            : decoded;
    }
}

/// <summary>Reads the selector and the decoded payloads of a received DTX message.</summary>
internal static class SelectorParser
{
    public static bool TryParse(Packet packet, out string selector)
    {
        selector = string.Empty;
        // Only message type 2 carries a selector. The first payload, which is the body because
        // auxiliary values are excluded here, must be a string.
        if (packet.PayloadHeader.MessageType != 2 || !TryParse(packet, out IReadOnlyList<object> payloads) || payloads[0] is not string name)
        {
            return false;
        }

        selector = name;
        return true;
    }

    /// <summary>
    /// The body comes first when present and non-null; auxiliary values follow only with
    /// includeAux, with nulls dropped. Decoding failures of the three listed kinds clear the list
    /// and give false, and other exception types propagate. True means at least one value was
    /// found.
    /// </summary>
    public static bool TryParse(Packet packet, out IReadOnlyList<object> payloads, bool includeAux = false)
    {
        var values = new List<object>();
        try
        {
            if (packet.PayloadBodyBytes.Length > 0 && SegmentCodec.Unarchive(packet.PayloadBodyBytes) is { } body)
            {
                values.Add(body);
            }

            if (includeAux && packet.AuxiliaryBytes.Length > 0)
            {
                values.AddRange(SegmentCodec.Decode(packet.AuxiliaryBytes).OfType<object>());
            }
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException or IndexOutOfRangeException)
        {
            values.Clear();
        }

        payloads = values;
        return values.Count > 0;
    }
}
