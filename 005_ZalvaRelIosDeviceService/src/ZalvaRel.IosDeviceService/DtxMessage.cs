using System.Buffers.Binary;
using System.Globalization;
using ZalvaRel.Contracts.Resources;

namespace Adapters;

/// <summary>
/// Encodes, decodes, and buffers framed messages.
/// </summary>
internal static class MessageCodec
{
	/// <summary>
	/// Identifies a valid message frame header.
	/// </summary>
	private const uint ExpectedMagic = 0x29B00B92u;

	/// <summary>
	/// Identifies an encoded object payload.
	/// </summary>
	private const uint ArchivedObjectType = 0x42133742u;

	/// <summary>
	/// The payload format version written after the object payload marker.
	/// </summary>
	private const uint PayloadFormatVersion = 5u;

	/// <summary>
	/// The base flag set on every encoded message.
	/// </summary>
	private const uint MessageFlag = 0x00000001u;

	/// <summary>
	/// The flag set when the message carries a non-empty payload.
	/// </summary>
	private const uint HasPayloadFlag = 0x00000100u;

	/// <summary>
	/// The flag set when the sender expects a reply.
	/// </summary>
	private const uint ExpectsReplyFlag = 0x00010000u;

	/// <summary>
	/// An empty payload.
	/// </summary>
	private const uint NullType = 0x00001000u;

	/// <summary>
	/// A boolean payload.
	/// </summary>
	private const uint BoolType = 0x00002000u;

	/// <summary>
	/// A signed 64-bit integer payload.
	/// </summary>
	private const uint Int64Type = 0x00003000u;

	/// <summary>
	/// An unsigned 64-bit integer payload.
	/// </summary>
	private const uint UInt64Type = 0x00004000u;

	/// <summary>
	/// A double-precision floating-point payload.
	/// </summary>
	private const uint DoubleType = 0x00005000u;

	/// <summary>
	/// A byte array payload.
	/// </summary>
	private const uint BytesType = 0x00008000u;

	/// <summary>
	/// A NUL-terminated UTF-8 string payload.
	/// </summary>
	private const uint StringType = 0x00009000u;

	/// <summary>
	/// A UUID payload.
	/// </summary>
	private const uint UuidType = 0x0000A000u;

	/// <summary>
	/// An array payload.
	/// </summary>
	private const uint ArrayType = 0x0000E000u;

	/// <summary>
	/// A dictionary payload.
	/// </summary>
	private const uint DictionaryType = 0x0000F000u;

	/// <summary>
	/// Encodes one message frame carrying a dictionary payload.
	/// </summary>
	/// <param name="payload">The dictionary to encode as the payload.</param>
	/// <param name="messageId">The message identifier written into the frame header.</param>
	/// <param name="expectsReply"><see langword="true"/> to mark the message as expecting a reply.</param>
	/// <returns>The encoded message frame.</returns>
	public static byte[] EncodeMessage(IReadOnlyDictionary<string, object?> payload, ulong messageId, bool expectsReply)
	{
		var flags = MessageFlag;
		// An empty dictionary still gets encoded as a 20-byte payload; only the missing HasPayload
		// flag sets it apart.
		if (payload.Count > 0)
			flags |= HasPayloadFlag;
		if (expectsReply)
			flags |= ExpectsReplyFlag;
		var payloadBytes = EncodePayload(payload);
		return Encode(flags, messageId, payloadBytes);
	}

	/// <summary>
	/// Encodes one message frame without a payload.
	/// </summary>
	/// <param name="flags">The flags describing the message kind.</param>
	/// <param name="messageId">The message identifier written into the frame header.</param>
	/// <returns>The encoded message frame.</returns>
	public static byte[] BuildEmptyFrame(uint flags, ulong messageId)
	{
		// The flags are written exactly as passed. MessageFlag is not added here.
		return Encode(flags, messageId, null);
	}

	/// <summary>
	/// Tries to decode one complete message frame from the current receive buffer.
	/// </summary>
	/// <param name="existing">An existing receive buffer.</param>
	/// <param name="chunk">A newly received TCP chunk.</param>
	/// <param name="message">The complete message if one is ready, or the default value if more bytes are required.</param>
	/// <param name="remaining">The buffered bytes that follow the decoded frame, or all buffered bytes if more bytes are required.</param>
	/// <returns><see langword="true"/> if a complete frame was decoded; otherwise <see langword="false"/>.</returns>
	public static bool TryDecodeFrame(byte[] existing, byte[] chunk, out MessageEnvelope message, out byte[] remaining)
	{
		// Each call copies the whole buffer plus the chunk into a new array. The input arrays are
		// never modified.
		remaining = new byte[existing.Length + chunk.Length];
		if (existing.Length != 0)
			Buffer.BlockCopy(existing, 0, remaining, 0, existing.Length);
		Buffer.BlockCopy(chunk, 0, remaining, existing.Length, chunk.Length);
		try
		{
			// Only EndOfStreamException means "wait for more bytes". A bad magic, object tag or
			// version, an unknown value tag, or a length that does not fit in an int escapes to
			// the caller as a different exception.
			message = Take(remaining);
			// Take does not report how many bytes it consumed, so the frame end is recomputed from
			// the header length field at bytes 8..15. It must match Take's arithmetic: a 16-byte
			// prefix plus (length + 8) gives length + 24 bytes. For example, a length field of 20
			// gives a 44-byte frame.
			var frameLength = checked((int)BinaryPrimitives.ReadUInt64LittleEndian(remaining.AsSpan(8, 8)) + 24);
			// Only one frame is decoded per call. Bytes of any following frame stay in remaining
			// and need another call, which may pass an empty chunk.
			remaining = remaining.AsSpan(frameLength).ToArray();
			return true;
		}
		catch (EndOfStreamException)
		{
			// On failure, remaining still holds every byte received so far, so the caller passes
			// it back as existing with the next chunk.
			message = default;
			return false;
		}
	}

	/// <summary>
	/// Takes one complete message frame from the beginning of <paramref name="buffer"/>.
	/// </summary>
	/// <param name="buffer">A buffer that starts at a frame boundary.</param>
	/// <returns>The decoded frame.</returns>
	/// <exception cref="EndOfStreamException">The buffer contains only a partial frame.</exception>
	/// <exception cref="InvalidOperationException">The buffer header or payload shape is not supported by this parser.</exception>
	private static MessageEnvelope Take(byte[] buffer)
	{
		var offset = 0;
		var magic = ReadUInt32(buffer, ref offset);
		if (magic != ExpectedMagic)
			throw new InvalidOperationException(
				string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1479700706), magic));

		// This is the flags word that Encode writes second. It is stored as the envelope's Flags.
		var headerLength = ReadUInt32(buffer, ref offset);
		// The header's 64-bit length counts only the payload. Adding 8 covers the message id, so
		// the check below requires the whole frame to be present before anything else is read.
		var fragmentLength = checked((int)ReadUInt64(buffer, ref offset) + 8);
		EnsureAvailable(buffer, offset, fragmentLength);
		var messageIdentifier = ReadUInt64(buffer, ref offset);

		object? payload = null;
		// Payload presence is decided by the length field alone. The HasPayload flag is never
		// consulted when decoding.
		if (fragmentLength > 8)
		{
			var payloadType = ReadUInt32(buffer, ref offset);
			if (payloadType != ArchivedObjectType)
				throw new InvalidOperationException(
					string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1655105053), payloadType));

			var encodedLength = ReadUInt32(buffer, ref offset);
			// The second payload word must be 5, the same literal that EncodePayload writes.
			if (encodedLength != 5)
				throw new InvalidOperationException(
					string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1425921947), encodedLength));
			payload = ReadValue(buffer, ref offset);
		}

		return new MessageEnvelope(headerLength, messageIdentifier, payload);
	}

	/// <summary>
	/// Encodes one message frame with an optional payload.
	/// </summary>
	/// <param name="flags">The flags describing the message kind.</param>
	/// <param name="messageId">The message identifier written into the frame header.</param>
	/// <param name="payloadBytes">The already encoded payload, or <see langword="null"/> for an empty payload.</param>
	/// <returns>The encoded message frame.</returns>
	private static byte[] Encode(uint flags, ulong messageId, byte[]? payloadBytes)
	{
		// The frame is a 24-byte header followed by the payload. The length field written below
		// excludes the message id, so it equals the payload size.
		var fragmentLength = 8 + (payloadBytes is null ? 0 : payloadBytes.Length);
		var fragment = new byte[16 + fragmentLength];
		var offset = 0;
		WriteUInt32(fragment, ref offset, ExpectedMagic);
		WriteUInt32(fragment, ref offset, flags);
		WriteUInt64(fragment, ref offset, checked((ulong)(fragmentLength - 8)));
		WriteUInt64(fragment, ref offset, messageId);
		if (payloadBytes is not null)
			Buffer.BlockCopy(payloadBytes, 0, fragment, offset, payloadBytes.Length);
		return fragment;
	}

	/// <summary>
	/// Encodes one dictionary as an object payload.
	/// </summary>
	/// <param name="payload">The CLR value to encode.</param>
	/// <returns>The encoded object payload.</returns>
	private static byte[] EncodePayload(IReadOnlyDictionary<string, object?> payload)
	{
		var nested = EncodeValue(payload);
		var result = new byte[8 + nested.Length];
		var offset = 0;
		WriteUInt32(result, ref offset, ArchivedObjectType);
		// This must stay 5, because Take rejects any other value.
		WriteUInt32(result, ref offset, 5);
		Buffer.BlockCopy(nested, 0, result, offset, nested.Length);
		return result;
	}

	/// <summary>
	/// Encodes a CLR value using the value tagging scheme.
	/// </summary>
	/// <param name="value">The CLR value to encode.</param>
	/// <returns>The encoded value without an outer object type tag.</returns>
	private static byte[] EncodeValue(object? value)
	{
		// Decoding is lossy in a few ways. An int comes back as long, and a UUID comes back as a
		// string, which re-encodes as a string. Types not listed here, such as uint, float or
		// Guid, throw NotSupportedException.
		return value switch
		{
			null => EncodeNull(),
			IReadOnlyDictionary<string, object?> dictionary => EncodeDictionary(dictionary),
			string text => EncodeString(text),
			bool boolean => EncodeBool(boolean),
			int int32 => EncodeInt64(int32),
			long int64 => EncodeInt64(int64),
			ulong uint64 => EncodeUInt64(uint64),
			double double64 => EncodeDouble(double64),
			byte[] bytes => EncodeBytes(bytes),
			IReadOnlyList<object?> array => EncodeArray(array),
			_ => throw new NotSupportedException(
				string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1633788652), value.GetType().FullName)),
		};
	}

	/// <summary>
	/// Reads one encoded value.
	/// </summary>
	/// <param name="buffer">The buffer containing the encoded value.</param>
	/// <param name="offset">The read offset, advanced after the value.</param>
	/// <returns>The decoded CLR value.</returns>
	private static object? ReadValue(byte[] buffer, ref int offset)
	{
		var type = ReadUInt32(buffer, ref offset);
		return type switch
		{
			NullType => null,
			BoolType => ReadUInt32(buffer, ref offset) != 0,
			Int64Type => (long)ReadUInt64(buffer, ref offset),
			UInt64Type => ReadUInt64(buffer, ref offset),
			DoubleType => ReadDouble(buffer, ref offset),
			StringType => ReadString(buffer, ref offset),
			BytesType => ReadBytes(buffer, ref offset),
			UuidType => ReadUuid(buffer, ref offset),
			ArrayType => ReadArray(buffer, ref offset),
			DictionaryType => ReadDictionary(buffer, ref offset),
			_ => throw new NotSupportedException(
				string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1618908143), type)),
		};
	}

	/// <summary>
	/// Reads one dictionary encoded at the current offset.
	/// </summary>
	/// <param name="buffer">The buffer containing the encoded dictionary.</param>
	/// <param name="offset">The read offset, advanced after the dictionary.</param>
	/// <returns>The decoded dictionary.</returns>
	private static IReadOnlyDictionary<string, object?> ReadDictionary(byte[] buffer, ref int offset)
	{
		var entryLength = checked((int)ReadUInt32(buffer, ref offset));
		EnsureAvailable(buffer, offset, entryLength);
		var endOffset = offset + entryLength;
		var entryCount = checked((int)ReadUInt32(buffer, ref offset));
		// Each entry holds at least an aligned key and a value type tag.
		if (entryCount > (buffer.Length - offset) / 8)
			throw new EndOfStreamException(ClientInvariantResourceRuntime.Get(1521632717));
		// The capacity comes from a count already checked against the remaining bytes, so a forged
		// count fails before any large allocation.
		var result = new Dictionary<string, object?>(entryCount, StringComparer.Ordinal);
		for (var index = 0; index < entryCount; index++)
		{
			var key = ReadNullTerminatedUtf8String(buffer, ref offset);
			var value = ReadValue(buffer, ref offset);
			// A duplicate key keeps the last value read. Keys compare ordinally.
			result[key] = value;
		}

		// The declared length, not the bytes the entries actually used, decides where reading
		// continues after the dictionary.
		offset = endOffset;
		return result;
	}

	/// <summary>
	/// Reads one array encoded at the current offset.
	/// </summary>
	/// <param name="buffer">The buffer containing the encoded array.</param>
	/// <param name="offset">The read offset, advanced after the array.</param>
	/// <returns>The decoded array.</returns>
	private static IReadOnlyList<object?> ReadArray(byte[] buffer, ref int offset)
	{
		var entryLength = checked((int)ReadUInt32(buffer, ref offset));
		EnsureAvailable(buffer, offset, entryLength);
		var endOffset = offset + entryLength;
		var entryCount = checked((int)ReadUInt32(buffer, ref offset));
		// Each entry holds at least a value type tag.
		if (entryCount > (buffer.Length - offset) / 4)
			throw new EndOfStreamException(ClientInvariantResourceRuntime.Get(1521632717));
		var result = new object?[entryCount];
		for (var index = 0; index < entryCount; index++)
			result[index] = ReadValue(buffer, ref offset);
		// As with dictionaries, the declared length decides where reading continues after the
		// array.
		offset = endOffset;
		return result;
	}

	/// <summary>
	/// Reads one encoded byte array.
	/// </summary>
	/// <param name="buffer">The buffer containing the encoded value.</param>
	/// <param name="offset">The read offset, advanced after the value.</param>
	/// <returns>The decoded byte array.</returns>
	private static byte[] ReadBytes(byte[] buffer, ref int offset)
	{
		var length = checked((int)ReadUInt32(buffer, ref offset));
		EnsureAvailable(buffer, offset, length);
		var value = new byte[length];
		Buffer.BlockCopy(buffer, offset, value, 0, length);
		// This skips the padding after the data. The skip may move the offset past the buffer end,
		// in which case the next read throws EndOfStreamException.
		offset += Align(length);
		return value;
	}

	/// <summary>
	/// Reads one string encoded as a four-byte length followed by raw bytes.
	/// </summary>
	/// <param name="buffer">The buffer containing the encoded string.</param>
	/// <param name="offset">The read offset, advanced after the string.</param>
	/// <returns>The decoded UTF-8 string.</returns>
	private static string ReadString(byte[] buffer, ref int offset)
	{
		var length = checked((int)ReadUInt32(buffer, ref offset));
		EnsureAvailable(buffer, offset, length);
		var value = new byte[length];
		Buffer.BlockCopy(buffer, offset, value, 0, length);
		offset += Align(length);

		// The encoder includes one trailing NUL in the length. Text stops at the first NUL, so a
		// string with an embedded NUL comes back truncated.
		var terminator = Array.IndexOf(value, (byte)0);
		var textLength = terminator >= 0 ? terminator : value.Length;
		return System.Text.Encoding.UTF8.GetString(value, 0, textLength);
	}

	/// <summary>
	/// Reads one fixed-length UUID byte array and formats it as a string.
	/// </summary>
	/// <param name="buffer">The buffer containing the encoded payload.</param>
	/// <param name="offset">The read offset, advanced after the UUID payload.</param>
	/// <returns>The UUID as a canonical string.</returns>
	private static string ReadUuid(byte[] buffer, ref int offset)
	{
		EnsureAvailable(buffer, offset, 16);
		var value = new byte[16];
		Buffer.BlockCopy(buffer, offset, value, 0, 16);
		offset += 16;
		// The Guid(byte[]) constructor reads the first three groups as little-endian. In the
		// resulting string those groups appear byte-reversed relative to the wire order.
		return new Guid(value).ToString();
	}

	/// <summary>
	/// Encodes a null object.
	/// </summary>
	/// <returns>The encoded null object.</returns>
	private static byte[] EncodeNull()
	{
		var result = new byte[4];
		var offset = 0;
		WriteUInt32(result, ref offset, NullType);
		return result;
	}

	/// <summary>
	/// Encodes a Boolean object.
	/// </summary>
	/// <param name="value">The Boolean value to encode.</param>
	/// <returns>The encoded Boolean object.</returns>
	private static byte[] EncodeBool(bool value)
	{
		var result = new byte[8];
		var offset = 0;
		WriteUInt32(result, ref offset, BoolType);
		WriteUInt32(result, ref offset, value ? 1u : 0u);
		return result;
	}

	/// <summary>
	/// Encodes a signed integer object.
	/// </summary>
	/// <param name="value">The signed integer value to encode.</param>
	/// <returns>The encoded signed integer object.</returns>
	private static byte[] EncodeInt64(long value)
	{
		var result = new byte[12];
		var offset = 0;
		WriteUInt32(result, ref offset, Int64Type);
		WriteUInt64(result, ref offset, unchecked((ulong)value));
		return result;
	}

	/// <summary>
	/// Encodes an unsigned integer object.
	/// </summary>
	/// <param name="value">The unsigned integer value to encode.</param>
	/// <returns>The encoded unsigned integer object.</returns>
	private static byte[] EncodeUInt64(ulong value)
	{
		var result = new byte[12];
		var offset = 0;
		WriteUInt32(result, ref offset, UInt64Type);
		WriteUInt64(result, ref offset, value);
		return result;
	}

	/// <summary>
	/// Encodes a double-precision floating-point object.
	/// </summary>
	/// <param name="value">The floating-point value to encode.</param>
	/// <returns>The encoded floating-point object.</returns>
	private static byte[] EncodeDouble(double value)
	{
		var result = new byte[12];
		var offset = 0;
		WriteUInt32(result, ref offset, DoubleType);
		// The double follows the 4-byte tag directly with no padding, so the encoded value is 12
		// bytes.
		BinaryPrimitives.WriteDoubleLittleEndian(result.AsSpan(offset, 8), value);
		return result;
	}

	/// <summary>
	/// Encodes a byte array object.
	/// </summary>
	/// <param name="value">The bytes to encode.</param>
	/// <returns>The encoded byte array object.</returns>
	private static byte[] EncodeBytes(byte[] value)
	{
		var aligned = Align(value.Length);
		var result = new byte[8 + aligned];
		var offset = 0;
		WriteUInt32(result, ref offset, BytesType);
		// The length field holds the unpadded size. The zero padding comes from the fresh array.
		// For example, 5 bytes are written as length 5 with 8 data bytes, 16 bytes in all.
		WriteUInt32(result, ref offset, checked((uint)value.Length));
		Buffer.BlockCopy(value, 0, result, offset, value.Length);
		return result;
	}

	/// <summary>
	/// Encodes a UTF-8 string object.
	/// </summary>
	/// <param name="value">The string to encode.</param>
	/// <returns>The encoded string object.</returns>
	private static byte[] EncodeString(string value)
	{
		// The length field counts the terminator. For example, "abc" becomes 4 bytes, needs no
		// padding, and produces 12 bytes in all.
		var utf8 = System.Text.Encoding.UTF8.GetBytes(value + '\0');
		var aligned = Align(utf8.Length);
		var result = new byte[8 + aligned];
		var offset = 0;
		WriteUInt32(result, ref offset, StringType);
		WriteUInt32(result, ref offset, checked((uint)utf8.Length));
		Buffer.BlockCopy(utf8, 0, result, offset, utf8.Length);
		return result;
	}

	/// <summary>
	/// Encodes an array object.
	/// </summary>
	/// <param name="value">An ordered collection of CLR values.</param>
	/// <returns>The encoded array object.</returns>
	private static byte[] EncodeArray(IReadOnlyList<object?> value)
	{
		var encodedValues = value.Select(EncodeValue).ToArray();
		// The length covers the 4-byte count plus the values, but not the tag or the length word
		// itself. For example, [true] gives 4 + 8 = 12, and the result is 20 bytes.
		var encodedLength = 4 + encodedValues.Sum(bytes => bytes.Length);
		var result = new byte[8 + encodedLength];
		var offset = 0;
		WriteUInt32(result, ref offset, ArrayType);
		WriteUInt32(result, ref offset, checked((uint)encodedLength));
		WriteUInt32(result, ref offset, checked((uint)value.Count));
		foreach (var encodedValue in encodedValues)
		{
			Buffer.BlockCopy(encodedValue, 0, result, offset, encodedValue.Length);
			offset += encodedValue.Length;
		}

		return result;
	}

	/// <summary>
	/// Encodes a dictionary object.
	/// </summary>
	/// <param name="value">Dictionary entries to encode.</param>
	/// <returns>The encoded dictionary object.</returns>
	private static byte[] EncodeDictionary(IReadOnlyDictionary<string, object?> value)
	{
		var encodedEntries = value
			.Select(entry => new
			{
				Key = EncodeAlignedZeroTerminatedUtf8(entry.Key),
				Value = EncodeValue(entry.Value),
			})
			.ToArray();
		// This uses the same rule as arrays: the count plus the aligned keys and the values. An
		// empty dictionary gives 4, and the result is 12 bytes.
		var encodedLength = 4 + encodedEntries.Sum(entry => entry.Key.Length + entry.Value.Length);
		var result = new byte[8 + encodedLength];
		var offset = 0;
		WriteUInt32(result, ref offset, DictionaryType);
		WriteUInt32(result, ref offset, checked((uint)encodedLength));
		WriteUInt32(result, ref offset, checked((uint)value.Count));
		foreach (var entry in encodedEntries)
		{
			Buffer.BlockCopy(entry.Key, 0, result, offset, entry.Key.Length);
			offset += entry.Key.Length;
			Buffer.BlockCopy(entry.Value, 0, result, offset, entry.Value.Length);
			offset += entry.Value.Length;
		}

		return result;
	}

	/// <summary>
	/// Encodes a raw NUL-terminated UTF-8 string aligned to four bytes.
	/// </summary>
	/// <param name="value">The string to encode.</param>
	/// <returns>The encoded string.</returns>
	private static byte[] EncodeAlignedZeroTerminatedUtf8(string value)
	{
		var utf8 = System.Text.Encoding.UTF8.GetBytes(value + '\0');
		var aligned = Align(utf8.Length);
		// A key whose UTF-8 form plus NUL is already a multiple of four is returned without
		// copying. For example, "abc" is 4 bytes, while "ab" is padded from 3 to 4.
		if (aligned == utf8.Length)
			return utf8;

		var result = new byte[aligned];
		Buffer.BlockCopy(utf8, 0, result, 0, utf8.Length);
		return result;
	}

	/// <summary>
	/// Reads a raw NUL-terminated UTF-8 dictionary key.
	/// </summary>
	/// <param name="buffer">The buffer containing the encoded key.</param>
	/// <param name="offset">The read offset, advanced past alignment padding.</param>
	/// <returns>The decoded key.</returns>
	private static string ReadNullTerminatedUtf8String(byte[] buffer, ref int offset)
	{
		var start = offset;
		while (true)
		{
			// A key with no terminator in the buffer ends in EndOfStreamException, which is
			// treated as an incomplete frame.
			EnsureAvailable(buffer, offset, 1);
			if (buffer[offset++] == 0)
				break;
		}

		var textLength = offset - start - 1;
		// This skips the padding after the terminator without checking its contents. The empty key
		// is one NUL plus three padding bytes, which is the 4-byte minimum the entry-count guard
		// assumes.
		var alignedLength = Align(offset - start);
		var value = System.Text.Encoding.UTF8.GetString(buffer, start, textLength);
		offset = start + alignedLength;
		return value;
	}

	/// <summary>
	/// Rounds a length up to the four-byte alignment boundary.
	/// </summary>
	/// <param name="length">The unaligned length.</param>
	/// <returns>The aligned length.</returns>
	private static int Align(int length)
	{
		// Examples: 0 gives 0, 5 gives 8, and 8 gives 8.
		return (length + 3) & ~3;
	}

	/// <summary>
	/// Reads a little-endian floating-point value at the current offset.
	/// </summary>
	/// <param name="buffer">The buffer containing the encoded value.</param>
	/// <param name="offset">The read offset, advanced after the value.</param>
	/// <returns>The decoded floating-point value.</returns>
	private static double ReadDouble(byte[] buffer, ref int offset)
	{
		EnsureAvailable(buffer, offset, 8);
		var value = BinaryPrimitives.ReadDoubleLittleEndian(buffer.AsSpan(offset, 8));
		offset += 8;
		return value;
	}

	/// <summary>
	/// Reads a little-endian unsigned 32-bit value at the current offset.
	/// </summary>
	/// <param name="buffer">The buffer containing the encoded value.</param>
	/// <param name="offset">The read offset, advanced after the value.</param>
	/// <returns>The decoded unsigned 32-bit value.</returns>
	private static uint ReadUInt32(byte[] buffer, ref int offset)
	{
		EnsureAvailable(buffer, offset, 4);
		var value = BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(offset, 4));
		offset += 4;
		return value;
	}

	/// <summary>
	/// Reads a little-endian unsigned 64-bit value at the current offset.
	/// </summary>
	/// <param name="buffer">The buffer containing the encoded value.</param>
	/// <param name="offset">The read offset, advanced after the value.</param>
	/// <returns>The decoded unsigned 64-bit value.</returns>
	private static ulong ReadUInt64(byte[] buffer, ref int offset)
	{
		EnsureAvailable(buffer, offset, 8);
		var value = BinaryPrimitives.ReadUInt64LittleEndian(buffer.AsSpan(offset, 8));
		offset += 8;
		return value;
	}

	/// <summary>
	/// Writes a little-endian unsigned 32-bit value at the current offset.
	/// </summary>
	/// <param name="buffer">The destination buffer.</param>
	/// <param name="offset">The write offset, advanced after the value.</param>
	/// <param name="value">The value to write.</param>
	private static void WriteUInt32(byte[] buffer, ref int offset, uint value)
	{
		BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(offset, 4), value);
		offset += 4;
	}

	/// <summary>
	/// Writes a little-endian unsigned 64-bit value at the current offset.
	/// </summary>
	/// <param name="buffer">The destination buffer.</param>
	/// <param name="offset">The write offset, advanced after the value.</param>
	/// <param name="value">The value to write.</param>
	private static void WriteUInt64(byte[] buffer, ref int offset, ulong value)
	{
		BinaryPrimitives.WriteUInt64LittleEndian(buffer.AsSpan(offset, 8), value);
		offset += 8;
	}

	/// <summary>
	/// Throws when fewer than the requested number of bytes remain.
	/// </summary>
	/// <param name="buffer">The buffer to check.</param>
	/// <param name="offset">The first unread byte.</param>
	/// <param name="length">The required byte count.</param>
	private static void EnsureAvailable(byte[] buffer, int offset, int length)
	{
		// Subtracting avoids overflow in offset + length. An offset already past the end yields a
		// negative difference, which also throws.
		if (buffer.Length - offset < length)
			throw new EndOfStreamException(ClientInvariantResourceRuntime.Get(1521632717));
	}

	/// <summary>
	/// Represents one decoded message frame.
	/// </summary>
	/// <param name="Flags">The message flags.</param>
	/// <param name="MessageId">The request correlation identifier.</param>
	/// <param name="Payload">The decoded CLR payload, or <see langword="null"/> when no payload is present.</param>
	internal readonly record struct MessageEnvelope(uint Flags, ulong MessageId, object? Payload);
}
