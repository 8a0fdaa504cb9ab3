/*
 * Parses a binary object table into plain .NET values. Deserialize checks an 8-byte header against
 * a resource string, reads the 32-byte trailer, loads the offset table into an array, and then
 * calls Materialize on the top object. Materialize reads each object's one-byte marker and hands
 * it to a reader chosen by the marker's high nibble. The array and dictionary readers call back
 * into Materialize for each child reference. A cache keyed by object index, shared across the
 * whole call, returns the same instance for repeated references and uses the InProgress sentinel
 * to reject reference loops.
 */
using System.Buffers.Binary;
using System.Collections;
using System.Globalization;
using System.Numerics;
using System.Text;

namespace Adapters;

internal static class ObjectDecoder
{
    /// <summary>
    /// Stored in the cache while an object is being built. Finding it again for the same index
    /// means a reference loop, which Materialize rejects instead of recursing without end.
    /// </summary>
    private static readonly object InProgress = new();

    /// <summary>
    /// Throws InvalidOperationException when a structural check fails. It returns null only when
    /// the top object is the null marker.
    /// </summary>
    public static object? Deserialize(ReadOnlySpan<byte> data)
    {
        // 40 bytes is the smallest input that can hold the 8-byte header plus the 32-byte trailer.
        if (data.Length < 40 || !data[..8].SequenceEqual(Encoding.UTF8.GetBytes(ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1420504129))))
        {
            throw new InvalidOperationException(ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1309106467));
        }

        // The trailer layout matches ObjectEncoder.Serialize: bytes 6 and 7 are the offset and
        // reference widths, followed by three big-endian 64-bit fields for object count, top
        // object index and offset-table position.
        var trailerOffset = data.Length - 32;
        var trailer = data[trailerOffset..];
        var offsetTableOffsetSize = trailer[6];
        var objectReferenceSize = trailer[7];
        var objectCount = ReadBigEndianUInt64(trailer.Slice(8, 8));
        var topObjectIndex = ReadBigEndianUInt64(trailer.Slice(16, 8));
        var offsetTableOffset = ReadBigEndianUInt64(trailer.Slice(24, 8));
        // Keeps the offset table between the header and the trailer. Zero widths are tested first,
        // so the division that follows never divides by zero. Example: with the trailer at 100 and
        // the table at 80 using 2-byte offsets, there is room for at most (100 - 80) / 2 = 10
        // objects, so a count of 11 fails here instead of reading into the trailer.
        if (offsetTableOffsetSize == 0
            || objectReferenceSize == 0
            || offsetTableOffset < 8
            || offsetTableOffset > (ulong)trailerOffset
            || objectCount > ((ulong)trailerOffset - offsetTableOffset) / offsetTableOffsetSize
            || topObjectIndex >= objectCount)
        {
            throw new InvalidOperationException(ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1309106467));
        }

        // The checked casts turn counts or positions beyond int range into OverflowException
        // instead of letting them wrap.
        var offsets = new ulong[checked((int)objectCount)];
        for (var index = 0; index < offsets.Length; index++)
        {
            var offset = checked((int)offsetTableOffset + (index * offsetTableOffsetSize));
            offsets[index] = ReadUnsignedInteger(data.Slice(offset, offsetTableOffsetSize));
        }

        // A new cache is made for each call, so shared instances exist only within a single
        // document.
        var cache = new Dictionary<ulong, object?>();
        return Materialize(topObjectIndex, data, offsets, objectReferenceSize, cache);
    }

    /// <summary>
    /// Returns the value for one object index and builds it at most once per cache.
    /// </summary>
    private static object? Materialize(
        ulong index,
        ReadOnlySpan<byte> data,
        ulong[] offsets,
        int referenceSize,
        IDictionary<ulong, object?> cache)
    {
        if (cache.TryGetValue(index, out var cached))
        {
            if (ReferenceEquals(cached, InProgress))
            {
                throw new InvalidOperationException(ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1309106467));
            }

            return cached;
        }

        // References come from the data, so an index past the offset table is rejected before it
        // is used.
        if (index >= (ulong)offsets.Length)
        {
            throw new InvalidOperationException(ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1309106467));
        }

        var offset = checked((int)offsets[(int)index]);
        var marker = data[offset];
        // The index is marked in progress before any reading happens, so a child that refers back
        // to it hits the sentinel check above.
        cache[index] = InProgress;
        // The high nibble selects the kind. The low nibble is a size exponent, a length, or a UID
        // byte count minus one. Example: 0x5A is an ASCII string of 10 characters, and 0x12 is a
        // 4-byte integer.
        var markerType = marker >> 4;
        var markerValue = marker & 0x0F;

        object? result = markerType switch
        {
            0x0 => ReadSimpleObject(marker),
            0x1 => ReadInteger(data, offset, markerValue),
            0x2 => ReadReal(data, offset, markerValue),
            0x4 => ReadData(data, offset, markerValue),
            0x5 => ReadASCIIString(data, offset, markerValue),
            0x6 => ReadUTF16String(data, offset, markerValue),
            0x8 => new ObjectRef(ReadUid(data, offset, markerValue)),
            0xA => ReadArray(data, offset, markerValue, offsets, referenceSize, cache),
            0xD => ReadDictionary(data, offset, markerValue, offsets, referenceSize, cache),
            _ => throw new InvalidOperationException(string.Format(
                CultureInfo.CurrentCulture,
                ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1339693999),
                marker)),
        };

        // Replaces the sentinel. A null result is cached as well, and a later TryGetValue returns
        // it as a hit.
        cache[index] = result;
        return result;
    }

    /// <summary>
    /// Only the three complete one-byte constants are accepted; any other marker whose high nibble
    /// is zero throws.
    /// </summary>
    private static object? ReadSimpleObject(byte marker)
    {
        return marker switch
        {
            0x00 => null,
            0x08 => false,
            0x09 => true,
            _ => throw new InvalidOperationException(string.Format(
                CultureInfo.CurrentCulture,
                ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1653820096),
                marker)),
        };
    }

    /// <summary>
    /// Reads 2^n big-endian bytes and reinterprets them as long. An 8-byte value with its top bit
    /// set therefore comes back negative, which matches the encoder's cast of negative integers to
    /// ulong.
    /// </summary>
    private static object? ReadInteger(ReadOnlySpan<byte> data, int offset, int markerValue)
    {
        var byteCount = 1 << markerValue;
        return (long)ReadUnsignedInteger(data.Slice(offset + 1, byteCount));
    }

    /// <summary>
    /// 4-byte values become float and 8-byte values become double; any other width throws.
    /// </summary>
    private static object? ReadReal(ReadOnlySpan<byte> data, int offset, int markerValue)
    {
        var byteCount = 1 << markerValue;
        return byteCount switch
        {
            4 => BitConverter.Int32BitsToSingle((int)ReadUnsignedInteger(data.Slice(offset + 1, byteCount))),
            8 => BitConverter.UInt64BitsToDouble(ReadUnsignedInteger(data.Slice(offset + 1, byteCount))),
            _ => throw new InvalidOperationException(string.Format(
                CultureInfo.CurrentCulture,
                ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1500020704),
                byteCount)),
        };
    }

    /// <summary>
    /// The count is a byte count, one byte per character.
    /// </summary>
    private static string ReadASCIIString(ReadOnlySpan<byte> data, int offset, int markerValue)
    {
        var (count, dataOffset) = ReadVariableLength(data, offset, markerValue);
        return Encoding.ASCII.GetString(data.Slice(dataOffset, checked((int)count)));
    }

    private static byte[] ReadData(ReadOnlySpan<byte> data, int offset, int markerValue)
    {
        var (count, dataOffset) = ReadVariableLength(data, offset, markerValue);
        return data.Slice(dataOffset, checked((int)count)).ToArray();
    }

    /// <summary>
    /// The count is in UTF-16 code units, so the slice is twice that many big-endian bytes.
    /// </summary>
    private static string ReadUTF16String(ReadOnlySpan<byte> data, int offset, int markerValue)
    {
        var (count, dataOffset) = ReadVariableLength(data, offset, markerValue);
        return Encoding.BigEndianUnicode.GetString(data.Slice(dataOffset, checked((int)count * 2)));
    }

    /// <summary>
    /// The width is the nibble plus one, unlike integers. For example, marker 0x81 holds a 2-byte
    /// UID.
    /// </summary>
    private static ulong ReadUid(ReadOnlySpan<byte> data, int offset, int markerValue)
    {
        var byteCount = markerValue + 1;
        return ReadUnsignedInteger(data.Slice(offset + 1, byteCount));
    }

    /// <summary>
    /// Returns the children in reference order. A reference that appears more than once yields the
    /// same cached instance.
    /// </summary>
    private static List<object?> ReadArray(
        ReadOnlySpan<byte> data,
        int offset,
        int markerValue,
        ulong[] offsets,
        int referenceSize,
        IDictionary<ulong, object?> cache)
    {
        var (count, referencesOffset) = ReadVariableLength(data, offset, markerValue);
        // Rejects a count whose references cannot fit in the remaining bytes, before the list is
        // allocated.
        if (count > (ulong)(data.Length - referencesOffset) / (ulong)referenceSize)
        {
            throw new InvalidOperationException(ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1309106467));
        }

        var results = new List<object?>(checked((int)count));
        for (var index = 0; index < (int)count; index++)
        {
            var reference = ReadUnsignedInteger(data.Slice(referencesOffset + (index * referenceSize), referenceSize));
            results.Add(Materialize(reference, data, offsets, referenceSize, cache));
        }

        return results;
    }

    /// <summary>
    /// The first count references are keys and the next count are values. Every key must
    /// materialize to a string, and a repeated key keeps the last value.
    /// </summary>
    private static Dictionary<string, object?> ReadDictionary(
        ReadOnlySpan<byte> data,
        int offset,
        int markerValue,
        ulong[] offsets,
        int referenceSize,
        IDictionary<ulong, object?> cache)
    {
        var (count, keyReferencesOffset) = ReadVariableLength(data, offset, markerValue);
        // Each entry needs two references, which is why the width is doubled in this bound.
        if (count > (ulong)(data.Length - keyReferencesOffset) / (2UL * (ulong)referenceSize))
        {
            throw new InvalidOperationException(ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1309106467));
        }

        var result = new Dictionary<string, object?>(checked((int)count), StringComparer.Ordinal);

        var valueReferencesOffset = keyReferencesOffset + (int)count * referenceSize;
        for (var index = 0; index < (int)count; index++)
        {
            var keyReference = ReadUnsignedInteger(data.Slice(keyReferencesOffset + (index * referenceSize), referenceSize));
            var valueReference = ReadUnsignedInteger(data.Slice(valueReferencesOffset + (index * referenceSize), referenceSize));
            // A key that is not a string, including null, throws.
            var key = Materialize(keyReference, data, offsets, referenceSize, cache) as string
                ?? throw new InvalidOperationException(ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1388518813));
            result[key] = Materialize(valueReference, data, offsets, referenceSize, cache);
        }

        return result;
    }

    /// <summary>
    /// A low nibble below 15 is the count itself, and the data starts right after the marker.
    /// Otherwise the next byte must be an integer marker whose nibble gives 2^n count bytes.
    /// Example: 0xAF 0x10 0x14 is an array of 20 references that starts three bytes past the
    /// marker.
    /// </summary>
    private static (ulong Count, int DataOffset) ReadVariableLength(ReadOnlySpan<byte> data, int offset, int markerValue)
    {
        if (markerValue < 0x0F)
        {
            return ((ulong)markerValue, offset + 1);
        }

        var extra = data[offset + 1];
        var type = extra >> 4;
        var size = extra & 0x0F;
        if (type != 0x1)
        {
            throw new InvalidOperationException(ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1507226532));
        }

        var byteCount = 1 << size;
        var count = ReadUnsignedInteger(data.Slice(offset + 2, byteCount));
        return (count, offset + 2 + byteCount);
    }

    private static ulong ReadBigEndianUInt64(ReadOnlySpan<byte> data)
    {
        return BinaryPrimitives.ReadUInt64BigEndian(data);
    }

    /// <summary>
    /// Folds the bytes big-endian into a ulong, and an empty span gives 0. Example: 0x01 0x2C gives
    /// 300.
    /// </summary>
    private static ulong ReadUnsignedInteger(ReadOnlySpan<byte> data)
    {
        ulong value = 0;
        for (var index = 0; index < data.Length; index++)
        {
            value = (value << 8) | data[index];
        }

        return value;
    }
}
