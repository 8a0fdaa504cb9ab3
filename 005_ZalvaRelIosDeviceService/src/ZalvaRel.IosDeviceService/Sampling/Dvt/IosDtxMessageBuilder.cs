using ZalvaRel.Contracts.Resources;

namespace Adapters;

/// <summary>
/// Builds outbound DTX message envelopes used by the iOS DVT transport.
/// </summary>
internal static class PacketBuilder // iOS DTX message protocol helpers
{
    private const uint MessageMagic = 524114809u;

    private const uint MessageHeaderLength = 32u;

    private const byte PayloadHeaderFlags = 2;

    /// <summary>
    /// Creates a DTX envelope that carries the conversation index and the encoded selector as arguments.
    /// </summary>
    /// <param name="channelCode">The channel code that routes the payload to a remote service.</param>
    /// <param name="conversationIndex">The value passed as the first argument.</param>
    /// <param name="selector">The selector text passed as the second argument.</param>
    /// <returns>The complete DTX envelope.</returns>
    public static DtxRequest CreateTextRequest(uint channelCode, int conversationIndex, string selector)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(selector, "selector");
        // The header's conversation index stays 0 and the reply flag is set; the caller's
        // conversationIndex travels only as the first auxiliary argument, ahead of the encoded
        // selector.
        return BuildRequest(ClientInvariantResourceRuntime.Get(1488256440), channelCode, 0, true, new DtxArgument[2]
        {
            DtxArgument.A(conversationIndex),
            DtxArgument.A(ObjectEncoder.SerializeDocument(selector))
        });
    }

    /// <summary>
    /// Creates a DTX dispatch payload addressed to a remote service channel.
    /// </summary>
    /// <param name="channelCode">The channel code that routes the payload to a remote service.</param>
    /// <param name="conversationIndex">The transport conversation index for request/response pairing.</param>
    /// <param name="selectorPayloadBytes">The serialized selector payload.</param>
    /// <returns>The complete DTX envelope.</returns>
    public static DtxRequest CreateBytesRequest(uint channelCode, int conversationIndex, byte[] selectorPayloadBytes)
    {
        ArgumentNullException.ThrowIfNull(selectorPayloadBytes, "selectorPayloadBytes");
        // The caller's bytes go in as the single auxiliary argument, and no reply is requested;
        // the message body is the encoded resource selector, not these bytes.
        return BuildRequest(ClientInvariantResourceRuntime.Get(1662276284), channelCode, conversationIndex, false, new DtxArgument[1]
        {
            DtxArgument.A(selectorPayloadBytes)
        });
    }

    /// <summary>
    /// Creates a DTX capability-negotiation envelope.
    /// </summary>
    /// <param name="channelCode">The reserved capability channel.</param>
    /// <param name="capabilities">The capability property set encoded by the peer.</param>
    /// <returns>The complete DTX capability envelope.</returns>
    public static DtxRequest CreateCapabilitiesRequest(uint channelCode, System.Collections.Generic.IReadOnlyDictionary<string, object?> capabilities)
    {
        ArgumentNullException.ThrowIfNull(capabilities, "capabilities");
        return BuildRequest(ClientInvariantResourceRuntime.Get(1398861651), channelCode, 0, false, new DtxArgument[1]
        {
            DtxArgument.A(ObjectEncoder.SerializeDocument(capabilities))
        });
    }

    /// <summary>
    /// Creates a DTX envelope without arguments that expects no reply.
    /// </summary>
    /// <param name="channelCode">The channel code that routes the message.</param>
    /// <param name="conversationIndex">The transport conversation index.</param>
    /// <returns>The complete DTX envelope.</returns>
    public static DtxRequest CreateRequest(uint channelCode, int conversationIndex)
    {
        // No auxiliary arguments and no reply expected, so the serialized message is just the
        // headers plus the encoded selector.
        return BuildRequest(ClientInvariantResourceRuntime.Get(1329768357), channelCode, conversationIndex, false, []);
    }

    /// <summary>
    /// Creates a DTX method-invocation envelope with optional auxiliary arguments.
    /// </summary>
    /// <param name="channelCode">The channel code that routes the payload to a remote service.</param>
    /// <param name="conversationIndex">The transport conversation index for request/response pairing.</param>
    /// <param name="selector">The remote selector name.</param>
    /// <param name="auxiliaryArguments">The typed auxiliary arguments serialized ahead of the selector payload.</param>
    /// <returns>The complete DTX envelope.</returns>
    public static DtxRequest CreateNamedRequest(uint channelCode, int conversationIndex, string selector, System.Collections.Generic.IReadOnlyList<DtxArgument>? auxiliaryArguments = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(selector, "selector");
        // A null list becomes an empty one, so BuildRequest and Serialize never see null auxiliary
        // arguments.
        return BuildRequest(selector, channelCode, conversationIndex, true, auxiliaryArguments ?? []);
    }

    /// <summary>
    /// Converts a built DTX message definition into its raw byte representation.
    /// </summary>
    /// <param name="request">The DTX message to encode.</param>
    /// <returns>The serialized DTX message bytes.</returns>
    public static byte[] Serialize(DtxRequest request)
    {
        // Auxiliary arguments are encoded first because both length fields below depend on their
        // encoded size.
        var auxiliaryBytes = SegmentCodec.A(request.AuxiliaryArguments);
        // PayloadLength counts the 16-byte payload header plus both sections. For example, 40
        // auxiliary bytes and 24 selector bytes give 80. Any length already in the request header
        // is replaced here.
        DtxHeader header = request.Header with
        {
            PayloadLength = (uint)(16 + auxiliaryBytes.Length + request.SelectorPayloadBytes.Length)
        };
        byte[] headerBytes = FrameHeaderCodec.A(header);
        // TotalPayloadLength leaves out the 16-byte payload header. With the same 40 and 24 bytes
        // it is 64, and AuxiliaryLength is 40.
        DtxPayloadHeader payloadHeader = request.PayloadHeader with
        {
            AuxiliaryLength = (uint)auxiliaryBytes.Length,
            TotalPayloadLength = (uint)(auxiliaryBytes.Length + request.SelectorPayloadBytes.Length)
        };
        byte[] payloadHeaderBytes = SegmentCodec.A(payloadHeader);
        // The layout is message header, payload header, auxiliary section, then selector body.
        // PacketReader.ParsePacket expects the 16-byte payload header first and splits the rest at
        // AuxiliaryLength, so the order cannot change.
        byte[] result = new byte[headerBytes.Length + payloadHeaderBytes.Length + auxiliaryBytes.Length + request.SelectorPayloadBytes.Length];
        Buffer.BlockCopy(headerBytes, 0, result, 0, headerBytes.Length);
        Buffer.BlockCopy(payloadHeaderBytes, 0, result, headerBytes.Length, payloadHeaderBytes.Length);
        if (auxiliaryBytes.Length != 0)
        {
            Buffer.BlockCopy(auxiliaryBytes, 0, result, headerBytes.Length + payloadHeaderBytes.Length, auxiliaryBytes.Length);
        }

        if (request.SelectorPayloadBytes.Length != 0)
        {
            Buffer.BlockCopy(request.SelectorPayloadBytes, 0, result, headerBytes.Length + payloadHeaderBytes.Length + auxiliaryBytes.Length, request.SelectorPayloadBytes.Length);
        }

        return result;
    }

    /// <summary>
    /// Builds a DTX envelope payload from a selector and auxiliary arguments.
    /// </summary>
    /// <param name="selector">The remote selector name.</param>
    /// <param name="channelCode">The channel code that routes the payload.</param>
    /// <param name="conversationIndex">The transport conversation index.</param>
    /// <param name="expectsReply">Whether the receiver is expected to send a reply.</param>
    /// <param name="auxiliaryArguments">The typed auxiliary arguments.</param>
    /// <returns>The complete DTX envelope definition.</returns>
    private static DtxRequest BuildRequest(string selector, uint channelCode, int conversationIndex, bool expectsReply, System.Collections.Generic.IReadOnlyList<DtxArgument> auxiliaryArguments)
    {
        // The selector uses the same document encoder as the arguments and becomes the message
        // body.
        byte[] selectorBytes = ObjectEncoder.SerializeDocument(selector);
        // This builds one unfragmented message with the 32-byte header length that PacketReader
        // reads before any extra header bytes. Payload length fields start at zero and are filled
        // in by Serialize.
        return new DtxRequest(selector, new DtxHeader(MessageMagic, 32u, 0, 1, 0u, channelCode, 0u, conversationIndex, (uint)(expectsReply ? 1 : 0)), new DtxPayloadHeader(2, 0, 0, 0, 0u, 0u, 0u), auxiliaryArguments, selectorBytes);
    }
}
