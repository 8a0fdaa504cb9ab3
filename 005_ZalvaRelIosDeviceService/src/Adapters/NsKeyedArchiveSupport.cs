/*
 * Writes values into the binary table format that ObjectDecoder reads, in two layers.
 * SerializeDocument first flattens a value into an objects list whose first entry is a resource
 * string. Each container becomes a dictionary of ObjectRef UIDs plus a UID for a deduplicated
 * class entry, and the list is then wrapped in a top-level dictionary. Serialize turns any
 * supported value tree into EncodedNode records in builtObjects, then writes the header, each
 * node's bytes, the offset table and a 32-byte trailer. Children are appended before their parent,
 * so the root is always the last node.
 */
using System.Buffers.Binary;
using System.Collections;
using System.Globalization;
using System.Numerics;
using System.Text;

namespace Adapters;

internal static class ObjectEncoder
{
    /// <summary>
    /// Unsupported types make BuildObject throw NotSupportedException. Nodes are never shared, so a
    /// value reached twice is written twice.
    /// </summary>
    public static byte[] Serialize(object root)
    {
        var builtObjects = new List<EncodedNode>();
        var rootRef = EncodeUid(root, builtObjects);
        // The reference width must fit every node index, and indices run up to count - 1. For
        // example, 300 nodes need 2-byte references, while 255 nodes need only 1 byte.
        var referenceSize = Math.Max(1, MinimumByteCountForInteger((ulong)builtObjects.Count));
        var bytes = new List<byte>();
        bytes.AddRange(Encoding.UTF8.GetBytes(ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1420504129)));

        var offsets = new List<ulong>(builtObjects.Count);
        // Offsets are recorded as each node is written, in builtObjects order, so a node's index
        // equals its slot in the offset table.
        foreach (var builtObject in builtObjects)
        {
            offsets.Add((ulong)bytes.Count);
            bytes.AddRange(EncodeBuiltObject(builtObject, referenceSize));
        }

        var offsetTableOffset = (ulong)bytes.Count;
        // Every recorded offset is below offsetTableOffset. The +1 matters only at a width
        // boundary: a table starting at byte 255 gets 2-byte offsets.
        var offsetSize = MinimumByteCountForInteger(offsetTableOffset + 1);
        foreach (var offset in offsets)
        {
            AppendUnsignedInteger(bytes, offset, offsetSize);
        }

        // Bytes 0 to 5 stay zero. The rest of the layout is exactly what ObjectDecoder.Deserialize
        // reads.
        var trailer = new byte[32];
        trailer[6] = (byte)offsetSize;
        trailer[7] = (byte)referenceSize;
        PatchTrailer(trailer, 8, (ulong)builtObjects.Count);
        PatchTrailer(trailer, 16, rootRef);
        PatchTrailer(trailer, 24, offsetTableOffset);
        bytes.AddRange(trailer);
        return bytes.ToArray();
    }

    /// <summary>
    /// Index 0 of objects holds a resource string, so null maps to UID 0 and every non-null value
    /// gets a UID of 1 or more. The top-level keys and class names come from resources.
    /// </summary>
    public static byte[] SerializeDocument(object rootObject)
    {
        var objects = new List<object>();
        objects.Add(ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1511318694));
        var uidByObjectId = new Dictionary<string, ObjectRef>(StringComparer.Ordinal);
        var rootUid = EncodeValue(rootObject, objects, uidByObjectId);
        var archive = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            [ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1369768639)] = 100_000UL,
            [ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1324771595)] = ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1484266110),
            [ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1447870062)] = objects,
            [ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1416655212)] = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                [ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1688015789)] = rootUid,
            },
        };
        return Serialize(archive);
    }

    /// <summary>
    /// Adds a class entry for a name only once and reuses its UID afterwards, keyed by the name in
    /// uidByObjectId. This is the only deduplication in this layer.
    /// </summary>
    private static ObjectRef EncodeObject(string value, List<object> objects, IDictionary<string, ObjectRef> uidByObjectId)
    {
        if (uidByObjectId.TryGetValue(value, out var existing))
        {
            return existing;
        }

        // The UID is the index the new entry is about to occupy.
        var uid = new ObjectRef((ulong)objects.Count);
        uidByObjectId[value] = uid;
        objects.Add(
            new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                [ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1352049212)] = new List<object?> { value },
                [ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1612960276)] = value,
            });
        return uid;
    }

    /// <summary>
    /// Scalars, strings, byte arrays and existing ObjectRefs are appended unchanged and get their
    /// list index, with one entry per occurrence. Lists and dictionaries are expanded recursively.
    /// </summary>
    private static ObjectRef EncodeValue(
        object? value,
        List<object> objects,
        IDictionary<string, ObjectRef> uidByObjectId)
    {
        if (value is null)
        {
            return new ObjectRef(0);
        }

        switch (value)
        {
            case bool:
            case byte:
            case short:
            case int:
            case long:
            case sbyte:
            case ushort:
            case uint:
            case ulong:
            case float:
            case double:
            case decimal:
            case string:
            case ObjectRef:
            case byte[]:
                var scalarUid = new ObjectRef((ulong)objects.Count);
                objects.Add(value);
                return scalarUid;
            case object[] arrayValues:
                return EncodeArray(arrayValues, objects, uidByObjectId);
            // IReadOnlyList is covariant, so a List<string> matches here. A List<int> does not
            // match and falls through to the NotSupportedException below.
            case IReadOnlyList<object?> readOnlyListValues:
                return EncodeArray(readOnlyListValues, objects, uidByObjectId);
            case IReadOnlyDictionary<string, object?> readOnlyDictionaryValues:
                return EncodeDictionary(readOnlyDictionaryValues, objects, uidByObjectId);
            // Only reached by dictionaries that do not also implement IReadOnlyDictionary<string,
            // object?>. They are copied into an ordinal Dictionary first.
            case IDictionary<string, object?> dictionaryValues:
                return EncodeDictionary(
                    new Dictionary<string, object?>(dictionaryValues, StringComparer.Ordinal),
                    objects,
                    uidByObjectId);
        }

        throw new NotSupportedException(string.Format(
            CultureInfo.CurrentCulture,
            ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1353946143),
            value.GetType().FullName));
    }

    private static ObjectRef EncodeArray(
        IReadOnlyList<object?> values,
        List<object> objects,
        IDictionary<string, ObjectRef> uidByObjectId)
    {
        // Reserves the container's slot with a placeholder before the children are encoded, so the
        // container's UID is lower than its children's. The slot is filled once every child has a
        // UID.
        var arrayUid = new ObjectRef((ulong)objects.Count);
        objects.Add(null!);

        var encodedValues = new List<object?>(values.Count);
        foreach (var value in values)
        {
            encodedValues.Add(EncodeValue(value, objects, uidByObjectId));
        }

        // The class entry is looked up after the children are encoded, so on first use it lands
        // after them in objects.
        objects[(int)arrayUid.Value] = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            [ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1310449785)] = EncodeObject(ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1669330324), objects, uidByObjectId),
            [ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1645035811)] = encodedValues,
        };
        return arrayUid;
    }

    /// <summary>
    /// Keys go through EncodeValue just like values, so each key string becomes its own objects
    /// entry. The key and value lists stay aligned by position.
    /// </summary>
    private static ObjectRef EncodeDictionary(
        IReadOnlyDictionary<string, object?> values,
        List<object> objects,
        IDictionary<string, ObjectRef> uidByObjectId)
    {
        var dictionaryUid = new ObjectRef((ulong)objects.Count);
        objects.Add(null!);

        var encodedKeys = new List<object?>(values.Count);
        var encodedValues = new List<object?>(values.Count);
        foreach (var pair in values)
        {
            encodedKeys.Add(EncodeValue(pair.Key, objects, uidByObjectId));
            encodedValues.Add(EncodeValue(pair.Value, objects, uidByObjectId));
        }

        objects[(int)dictionaryUid.Value] = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            [ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1310449785)] = EncodeObject(ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1456137501), objects, uidByObjectId),
            [ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1563700481)] = encodedKeys,
            [ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1645035811)] = encodedValues,
        };
        return dictionaryUid;
    }

    /// <summary>
    /// Appends the subtree's nodes in post-order and returns the index of the node for value
    /// itself.
    /// </summary>
    private static ulong EncodeUid(object? value, List<EncodedNode> builtObjects)
    {
        return EncodeBuiltObject(BuildObject(value, builtObjects), builtObjects);
    }

    /// <summary>
    /// Signed integers are cast to ulong, so -1 becomes 0xFFFFFFFFFFFFFFFF, is written as 8 bytes,
    /// and ObjectDecoder reads it back as -1. Floats and decimals are widened to double.
    /// </summary>
    private static EncodedNode BuildObject(object? value, List<EncodedNode> builtObjects)
    {
        switch (value)
        {
            case null:
                return new EncodedNode { Kind = NodeKind.Null };
            case bool boolValue:
                return new EncodedNode { Kind = NodeKind.Boolean, BoolValue = boolValue };
            case byte byteValue:
                return new EncodedNode { Kind = NodeKind.Integer, IntegerValue = byteValue };
            case sbyte signedByteValue:
                return new EncodedNode { Kind = NodeKind.Integer, IntegerValue = (ulong)signedByteValue };
            case short shortValue:
                return new EncodedNode { Kind = NodeKind.Integer, IntegerValue = (ulong)shortValue };
            case ushort ushortValue:
                return new EncodedNode { Kind = NodeKind.Integer, IntegerValue = ushortValue };
            case int intValue:
                return new EncodedNode { Kind = NodeKind.Integer, IntegerValue = (ulong)intValue };
            case uint uintValue:
                return new EncodedNode { Kind = NodeKind.Integer, IntegerValue = uintValue };
            case long longValue:
                return new EncodedNode { Kind = NodeKind.Integer, IntegerValue = (ulong)longValue };
            case ulong ulongValue:
                return new EncodedNode { Kind = NodeKind.Integer, IntegerValue = ulongValue };
            case float floatValue:
                return new EncodedNode { Kind = NodeKind.Real, RealValue = floatValue };
            case double doubleValue:
                return new EncodedNode { Kind = NodeKind.Real, RealValue = doubleValue };
            case decimal decimalValue:
                return new EncodedNode { Kind = NodeKind.Real, RealValue = (double)decimalValue };
            case byte[] dataValue:
                return new EncodedNode { Kind = NodeKind.Data, DataValue = dataValue };
            case ObjectRef uidValue:
                return new EncodedNode { Kind = NodeKind.Reference, IntegerValue = uidValue.Value };
            case string stringValue:
                return new EncodedNode { Kind = NodeKind.Text, StringValue = stringValue };
            // Copied to a List so that the IReadOnlyList branch handles it.
            case object[] arrayValues:
                return BuildObject(arrayValues.ToList(), builtObjects);
            case IReadOnlyList<object?> readOnlyList:
            {
                var builtArray = new EncodedNode { Kind = NodeKind.Array };
                foreach (var item in readOnlyList)
                {
                    builtArray.ArrayRefs.Add(EncodeUid(item, builtObjects));
                }

                return builtArray;
            }
            case IReadOnlyDictionary<string, object?> readOnlyDictionary:
            {
                var builtDictionary = new EncodedNode { Kind = NodeKind.Dictionary };
                foreach (var pair in readOnlyDictionary)
                {
                    // Each key gets its own new Text node, so equal key strings are never shared
                    // between entries or dictionaries.
                    var keyRef = EncodeBuiltObject(
                        new EncodedNode { Kind = NodeKind.Text, StringValue = pair.Key },
                        builtObjects);
                    var valueRef = EncodeUid(pair.Value, builtObjects);
                    builtDictionary.DictionaryRefs.Add(new KeyValuePair<ulong, ulong>(keyRef, valueRef));
                }

                return builtDictionary;
            }
            case IDictionary<string, object?> writableDictionary:
                return BuildObject(
                    new Dictionary<string, object?>(writableDictionary, StringComparer.Ordinal),
                    builtObjects);
            default:
                throw new NotSupportedException(string.Format(
                    CultureInfo.CurrentCulture,
                    ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1579662073),
                    value.GetType().FullName));
        }
    }

    /// <summary>
    /// The returned index is the node's position, which later becomes its slot in the offset table.
    /// </summary>
    private static ulong EncodeBuiltObject(EncodedNode builtObject, List<EncodedNode> builtObjects)
    {
        builtObjects.Add(builtObject);
        return (ulong)(builtObjects.Count - 1);
    }

    /// <summary>
    /// Writes one node's bytes. Container references are written at the fixed referenceSize, which
    /// is chosen only after all nodes exist.
    /// </summary>
    private static byte[] EncodeBuiltObject(EncodedNode builtObject, int referenceSize)
    {
        var bytes = new List<byte>();

        switch (builtObject.Kind)
        {
            case NodeKind.Null:
                bytes.Add((byte)HeaderTag.Null);
                break;
            case NodeKind.Boolean:
                bytes.Add(builtObject.BoolValue ? (byte)HeaderTag.True : (byte)HeaderTag.False);
                break;
            case NodeKind.Integer:
            {
                // Example: 300 needs 2 bytes, which gives marker 0x11 followed by 0x01 0x2C.
                var integerByteCount = MinimumByteCountForInteger(builtObject.IntegerValue);
                bytes.Add((byte)((int)HeaderTag.Integer | Log2(integerByteCount)));
                AppendUnsignedInteger(bytes, builtObject.IntegerValue, integerByteCount);
                break;
            }
            case NodeKind.Real:
                // Reals are always written as 8-byte doubles with marker 0x23, even when the
                // source value was a float.
                bytes.Add((byte)((int)HeaderTag.Real | Log2(8)));
                AppendDoubleBits(bytes, builtObject.RealValue);
                break;
            case NodeKind.Data:
                AppendCount(bytes, (byte)HeaderTag.Data, builtObject.DataValue.Length);
                bytes.AddRange(builtObject.DataValue);
                break;
            case NodeKind.Text:
                // ASCII text uses one byte per character. Any character at or above 0x80 switches
                // the whole string to big-endian UTF-16. In both cases the count is the string's
                // Length, which matches the decoder.
                var isAsciiText = builtObject.StringValue.All(character => character < 0x80);
                AppendCount(bytes, isAsciiText ? (byte)HeaderTag.Text : (byte)HeaderTag.UnicodeText, builtObject.StringValue.Length);
                bytes.AddRange(isAsciiText
                    ? Encoding.ASCII.GetBytes(builtObject.StringValue)
                    : Encoding.BigEndianUnicode.GetBytes(builtObject.StringValue));
                break;
            case NodeKind.Reference:
            {
                var uidByteCount = MinimumByteCountForInteger(builtObject.IntegerValue);
                // The low nibble holds the byte count minus one, so widths 1, 2, 4 and 8 give
                // nibbles 0, 1, 3 and 7.
                bytes.Add((byte)((int)HeaderTag.Reference | (uidByteCount - 1)));
                AppendUnsignedInteger(bytes, builtObject.IntegerValue, uidByteCount);
                break;
            }
            case NodeKind.Array:
                AppendCount(bytes, (byte)HeaderTag.Array, builtObject.ArrayRefs.Count);
                foreach (var arrayRef in builtObject.ArrayRefs)
                {
                    AppendUnsignedInteger(bytes, arrayRef, referenceSize);
                }

                break;
            case NodeKind.Dictionary:
                // All key references are written before all value references, which is the order
                // ObjectDecoder.ReadDictionary expects.
                AppendCount(bytes, (byte)HeaderTag.Dictionary, builtObject.DictionaryRefs.Count);
                foreach (var pair in builtObject.DictionaryRefs)
                {
                    AppendUnsignedInteger(bytes, pair.Key, referenceSize);
                }

                foreach (var pair in builtObject.DictionaryRefs)
                {
                    AppendUnsignedInteger(bytes, pair.Value, referenceSize);
                }

                break;
        }

        return bytes.ToArray();
    }

    /// <summary>
    /// Counts up to 14 fit in the marker's low nibble. Counts of 15 and above set the nibble to
    /// 0x0F and are followed by an integer marker. Example: an array of 20 elements starts with
    /// 0xAF 0x10 0x14.
    /// </summary>
    private static void AppendCount(List<byte> bytes, byte markerPrefix, int count)
    {
        if (count < 15)
        {
            bytes.Add((byte)(markerPrefix | (byte)count));
            return;
        }

        bytes.Add((byte)(markerPrefix | 0x0F));
        var countByteCount = MinimumByteCountForInteger((ulong)count);
        bytes.Add((byte)((int)HeaderTag.Integer | Log2(countByteCount)));
        AppendUnsignedInteger(bytes, (ulong)count, countByteCount);
    }

    /// <summary>
    /// Returns only 1, 2, 4 or 8, so the result can always be passed to Log2.
    /// </summary>
    private static int MinimumByteCountForInteger(ulong value)
    {
        if (value <= byte.MaxValue)
        {
            return 1;
        }

        if (value <= ushort.MaxValue)
        {
            return 2;
        }

        if (value <= uint.MaxValue)
        {
            return 4;
        }

        return 8;
    }

    /// <summary>
    /// Maps a byte width to the exponent stored in integer markers and count markers.
    /// </summary>
    private static byte Log2(int byteCount)
    {
        return byteCount switch
        {
            1 => 0,
            2 => 1,
            4 => 2,
            8 => 3,
            _ => throw new InvalidOperationException(string.Format(
                CultureInfo.CurrentCulture,
                ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1531943511),
                byteCount)),
        };
    }

    /// <summary>
    /// Writes the low byteCount bytes of value, most significant first.
    /// </summary>
    private static void AppendUnsignedInteger(List<byte> bytes, ulong value, int byteCount)
    {
        for (var index = 0; index < byteCount; index++)
        {
            var shift = (byteCount - 1 - index) * 8;
            bytes.Add((byte)((value >> shift) & 0xFF));
        }
    }

    private static void AppendDoubleBits(List<byte> bytes, double value)
    {
        Span<byte> buffer = stackalloc byte[8];
        BinaryPrimitives.WriteUInt64BigEndian(buffer, BitConverter.DoubleToUInt64Bits(value));
        bytes.AddRange(buffer.ToArray());
    }

    /// <summary>
    /// Writes value big-endian into one 8-byte field of the trailer.
    /// </summary>
    private static void PatchTrailer(Span<byte> bytes, int offset, ulong value)
    {
        Span<byte> buffer = stackalloc byte[8];
        BinaryPrimitives.WriteUInt64BigEndian(buffer, value);
        buffer.CopyTo(bytes.Slice(offset, 8));
    }

    /// <summary>
    /// Marker bytes that match the high nibbles ObjectDecoder dispatches on. Null, False and True
    /// are complete one-byte markers.
    /// </summary>
    private enum HeaderTag : byte
    {
        Null = 0x00,
        False = 0x08,
        True = 0x09,
        Integer = 0x10,
        Real = 0x20,
        Data = 0x40,
        Text = 0x50,
        UnicodeText = 0x60,
        Reference = 0x80,
        Array = 0xA0,
        Dictionary = 0xD0,
    }

    private enum NodeKind
    {
        Null,
        Boolean,
        Integer,
        Real,
        Data,
        Text,
        Reference,
        Array,
        Dictionary,
    }

    /// <summary>
    /// Only the field that matches Kind is used. ArrayRefs and DictionaryRefs hold indices into
    /// builtObjects.
    /// </summary>
    private sealed class EncodedNode
    {
        public NodeKind Kind { get; init; }

        public bool BoolValue { get; init; }

        public ulong IntegerValue { get; init; }

        public double RealValue { get; init; }

        public byte[] DataValue { get; init; } = Array.Empty<byte>();

        public string StringValue { get; init; } = string.Empty;

        public List<ulong> ArrayRefs { get; } = new();

        public List<KeyValuePair<ulong, ulong>> DictionaryRefs { get; } = new();
    }
}
