/*
 * Converts .NET values to an XML document and back. Serialize builds a declaration, a doctype and
 * one root element with one attribute, whose only child comes from WriteValue. WriteValue recurses
 * through WriteDictionary and WriteArray for nested maps and lists. Deserialize loads the bytes,
 * takes the first child of the root, and ReadValue maps element names back to strings, longs,
 * booleans, byte arrays, object arrays and ordinal-keyed dictionaries.
 */
using System.Globalization;
using System.Xml.Linq;
using ZalvaRel.Contracts.Resources;
using ZalvaRel.IosDeviceService.Localization;

namespace Adapters;

internal static class PlistXmlSerializer
{
    /// <summary>
    /// Formatting is disabled, so no indentation or line breaks are added between elements. A value
    /// WriteValue rejects throws NotSupportedException before anything is written.
    /// </summary>
    public static byte[] Serialize(object value)
    {
        var document = new XDocument(
            new XDeclaration(ClientInvariantResourceRuntime.Get(1458159311), ClientInvariantResourceRuntime.Get(1347349726), null),
            new XDocumentType(
                ClientInvariantResourceRuntime.Get(1493023781),
                ClientInvariantResourceRuntime.Get(1310139883),
                ClientInvariantResourceRuntime.Get(1544033721),
                null),
            new XElement(
                ClientInvariantResourceRuntime.Get(1493023781),
                new XAttribute(ClientInvariantResourceRuntime.Get(1347620030), ClientInvariantResourceRuntime.Get(1458159311)),
                WriteValue(value)));

        using var stream = new MemoryStream();
        document.Save(stream, SaveOptions.DisableFormatting);
        return stream.ToArray();
    }

    public static byte[] Serialize(IReadOnlyDictionary<string, object> values)
    {
        // The cast to object sends the call to the general overload instead of back into this one;
        // the dictionary then matches the IReadOnlyDictionary arm of WriteValue.
        return Serialize((object)values);
    }

    /// <summary>
    /// The span is copied into a read-only MemoryStream because XDocument.Load takes a stream. Only
    /// the first child of the root is decoded, and any later siblings are ignored.
    /// </summary>
    public static object Deserialize(ReadOnlySpan<byte> data)
    {
        using var stream = new MemoryStream(data.ToArray(), false);
        var root = XDocument.Load(stream, LoadOptions.None).Root;
        var firstElement = root?.Elements().FirstOrDefault();
        // Covers both a document without a root and a root with no child elements.
        if (firstElement is null)
        {
            throw new InvalidOperationException(ClientInvariantResourceRuntime.Get(1331698075));
        }

        return ReadValue(firstElement);
    }

    /// <summary>
    /// Succeeds only when the top-level value decoded to a dictionary; a top-level string or array
    /// throws.
    /// </summary>
    public static IReadOnlyDictionary<string, object> DeserializeDictionary(ReadOnlySpan<byte> data)
    {
        return Deserialize(data) as IReadOnlyDictionary<string, object>
            ?? throw new InvalidOperationException(ClientInvariantResourceRuntime.Get(1674099454));
    }

    /// <summary>
    /// Arms are tried in order. All four integer types share one element name and use invariant
    /// culture, so 1234 is always written as "1234". Null is written as an empty string element and
    /// reads back as an empty string, not null. Lists match through IReadOnlyList&lt;object&gt;,
    /// which a string[] satisfies by covariance but a List&lt;int&gt; does not, so a
    /// List&lt;int&gt; reaches the NotSupportedException arm.
    /// </summary>
    private static XElement WriteValue(object? value)
    {
        // A type that implements only IDictionary is copied into an ordinal Dictionary so that
        // WriteDictionary can take it.
        return value switch
        {
            null => new XElement(ClientInvariantResourceRuntime.Get(1671100547), string.Empty),
            string text => new XElement(ClientInvariantResourceRuntime.Get(1671100547), text),
            bool flag => new XElement(flag ? ClientInvariantResourceRuntime.Get(1682893947) : ClientInvariantResourceRuntime.Get(1409125067)),
            int number => new XElement(ClientInvariantResourceRuntime.Get(1640756799), number.ToString(CultureInfo.InvariantCulture)),
            long number => new XElement(ClientInvariantResourceRuntime.Get(1640756799), number.ToString(CultureInfo.InvariantCulture)),
            uint number => new XElement(ClientInvariantResourceRuntime.Get(1640756799), number.ToString(CultureInfo.InvariantCulture)),
            ulong number => new XElement(ClientInvariantResourceRuntime.Get(1640756799), number.ToString(CultureInfo.InvariantCulture)),
            byte[] bytes => new XElement(ClientInvariantResourceRuntime.Get(1314210597), Convert.ToBase64String(bytes)),
            IReadOnlyDictionary<string, object> dictionary => WriteDictionary(dictionary),
            IDictionary<string, object> dictionary => WriteDictionary(new Dictionary<string, object>(dictionary, StringComparer.Ordinal)),
            IReadOnlyList<object> list => WriteArray(list),
            _ => throw new NotSupportedException(string.Format(
                CultureInfo.CurrentCulture,
                ClientInvariantResourceRuntime.Get(1394967751),
                value.GetType().FullName))
        };
    }

    /// <summary>
    /// Each entry becomes a key element holding the key text, followed at once by the value
    /// element, so children alternate key, value. ReadDictionary depends on this pairing. Entries
    /// follow the dictionary's enumeration order.
    /// </summary>
    private static XElement WriteDictionary(IReadOnlyDictionary<string, object> values)
    {
        var element = new XElement(ClientInvariantResourceRuntime.Get(1492651229));
        foreach (var pair in values)
        {
            element.Add(new XElement(ClientInvariantResourceRuntime.Get(1652341023), pair.Key));
            element.Add(WriteValue(pair.Value));
        }

        return element;
    }

    private static XElement WriteArray(IReadOnlyList<object> values)
    {
        var element = new XElement(ClientInvariantResourceRuntime.Get(1595487875));
        foreach (var value in values)
        {
            element.Add(WriteValue(value));
        }

        return element;
    }

    /// <summary>
    /// Dispatch uses only the local name, so namespaces are ignored. Integers always come back as
    /// long, and text outside the long range, such as a ulong above long.MaxValue, makes long.Parse
    /// throw. The two boolean branches ignore the element's content. Arrays come back as object[].
    /// </summary>
    private static object ReadValue(XElement element)
    {
        var name = element.Name.LocalName;
        if (name == StringTable.Text179())
        {
            return ReadDictionary(element);
        }

        if (name == StringTable.Text182())
        {
            // Children are read recursively, so nested arrays and dictionaries decode to nested
            // values.
            return element.Elements().Select(ReadValue).ToArray();
        }

        if (name == StringTable.Text184())
        {
            return element.Value;
        }

        if (name == StringTable.Text185())
        {
            return long.Parse(element.Value, CultureInfo.InvariantCulture);
        }

        if (name == StringTable.Text180())
        {
            return true;
        }

        if (name == StringTable.Text183())
        {
            return false;
        }

        if (name == StringTable.Text181())
        {
            // Whitespace is stripped first so that an indented or line-wrapped payload still
            // decodes.
            return Convert.FromBase64String(RemoveWhitespace(element.Value));
        }

        throw new InvalidOperationException(string.Format(
            CultureInfo.CurrentCulture,
            ClientInvariantResourceRuntime.Get(1618911867),
            element.Name.LocalName));
    }

    /// <summary>
    /// Walks the children two at a time as key, value pairs. With an odd count, the index + 1 bound
    /// skips the last child: five children give two entries. A duplicate key overwrites the earlier
    /// value because the indexer is used instead of Add.
    /// </summary>
    private static IReadOnlyDictionary<string, object> ReadDictionary(XElement element)
    {
        var values = new Dictionary<string, object>(StringComparer.Ordinal);
        var children = element.Elements().ToArray();
        for (var index = 0; index + 1 < children.Length; index += 2)
        {
            var keyElement = children[index];
            var valueElement = children[index + 1];
            // Only the first element of a pair is checked here; ReadValue throws for a value
            // element whose name it does not recognise.
            if (!string.Equals(keyElement.Name.LocalName, ClientInvariantResourceRuntime.Get(1652341023), StringComparison.Ordinal))
            {
                throw new InvalidOperationException(ClientInvariantResourceRuntime.Get(1607632164));
            }

            values[keyElement.Value] = ReadValue(valueElement);
        }

        return values;
    }

    private static string RemoveWhitespace(string value)
    {
        return string.Concat(value.Where(character => !char.IsWhiteSpace(character)));
    }
}
