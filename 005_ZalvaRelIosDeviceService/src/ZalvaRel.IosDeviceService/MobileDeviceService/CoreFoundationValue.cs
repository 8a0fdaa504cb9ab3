/*
 * Rebuilds a plain object graph from a decoded response. The response is a root dictionary holding
 * an object table (a list) and a top dictionary whose root entry starts the walk. ResolveValue
 * dispatches on runtime type: ObjectRef values are looked up by index in the table, dictionaries
 * and lists are resolved element by element, and anything else is returned unchanged. A referenced
 * dictionary whose class entry points to a recognised class name is flattened, either into a list
 * of items or into a map built from parallel key and item lists. The object table is only read,
 * never modified.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalvaRel.Contracts.Resources;

namespace Adapters;

internal static class ReferenceResolver
{
    public static object? ResolveResponse(object? response)
    {
        // Anything other than a string-keyed dictionary is rejected with an exception instead of
        // returning null.
        if (response is not Dictionary<string, object?> root)
        {
            throw new InvalidOperationException(ClientInvariantResourceRuntime.Get(1469086363));
        }

        root.TryGetValue(ClientInvariantResourceRuntime.Get(1447870062), out var objectsValue);
        var objects = objectsValue as List<object?>;
        root.TryGetValue(ClientInvariantResourceRuntime.Get(1416655212), out var topValue);
        var top = topValue as Dictionary<string, object?>;
        // The object table must be a list and the top entry a dictionary containing the root key.
        // If any one is missing this throws, whereas bad references deeper in the graph just
        // resolve to null.
        if (objects == null || top == null || !top.TryGetValue(ClientInvariantResourceRuntime.Get(1688015789), out var rootValue))
        {
            throw new InvalidOperationException(ClientInvariantResourceRuntime.Get(1539008141));
        }

        return ResolveValue(rootValue, objects);
    }

    private static object? ResolveValue(object? value, IReadOnlyList<object?> objects)
    {
        return value switch
        {
            null => null,
            string _ or bool _ or long _ or ulong _ or int _ => value,
            ObjectRef reference => ResolveReference(reference, objects),
            Dictionary<string, object?> dictionary => ResolveDictionary(dictionary, objects),
            List<object?> list => ResolveList(list, objects),
            _ => value
        };
    }

    private static object? ResolveReference(ObjectRef reference, IReadOnlyList<object?> objects)
    {
        // Casting to long turns values above long.MaxValue negative, so both huge and too-large
        // indexes are caught here. For example, with 5 table entries, index 5 gives null and index
        // 2 reads objects[2]. After this check, the checked int cast cannot overflow.
        if ((long)reference.Value < 0 || reference.Value >= (ulong)objects.Count)
        {
            return null;
        }

        var target = objects[checked((int)reference.Value)];
        // Only dictionaries with a resolvable class name get special handling. A name matching the
        // first exact name or suffix becomes a list, a name matching the second pair becomes a
        // keyed map, and every other target goes through ResolveValue.
        if (target is Dictionary<string, object?> dictionary && TryGetClassName(dictionary, objects, out var className))
        {
            if (className != null && (string.Equals(className, ClientInvariantResourceRuntime.Get(1669330324), StringComparison.Ordinal) || className.EndsWith(ClientInvariantResourceRuntime.Get(1353267795), StringComparison.Ordinal)))
            {
                return ResolveArray(dictionary, objects);
            }

            if (className != null && (string.Equals(className, ClientInvariantResourceRuntime.Get(1456137501), StringComparison.Ordinal) || className.EndsWith(ClientInvariantResourceRuntime.Get(1333767726), StringComparison.Ordinal)))
            {
                return ResolveKeyedDictionary(dictionary, objects);
            }
        }

        return ResolveValue(target, objects);
    }

    private static List<object?> ResolveList(List<object?> values, IReadOnlyList<object?> objects)
    {
        return values.Select(value => ResolveValue(value, objects)).ToList();
    }

    private static Dictionary<string, object?> ResolveDictionary(Dictionary<string, object?> values, IReadOnlyList<object?> objects)
    {
        // Values are resolved before the special key is looked up, so the lookup sees the already
        // resolved entry.
        var resolved = values.ToDictionary(pair => pair.Key, pair => ResolveValue(pair.Value, objects), StringComparer.Ordinal);
        if (resolved.TryGetValue(ClientInvariantResourceRuntime.Get(1542098216), out var inner))
        {
            // If that entry resolves to a dictionary, it replaces the whole result and the other
            // keys are dropped. Any other value leaves the resolved map, special key included, as
            // the result.
            return ResolveValue(inner, objects) as Dictionary<string, object?> ?? resolved;
        }

        return resolved;
    }

    private static List<object?> ResolveArray(Dictionary<string, object?> dictionary, IReadOnlyList<object?> objects)
    {
        dictionary.TryGetValue(ClientInvariantResourceRuntime.Get(1645035811), out var itemsValue);
        if (itemsValue is List<object?> items)
        {
            return ResolveList(items, objects);
        }

        // A missing or non-list items entry yields an empty list rather than null.
        return [];
    }

    private static Dictionary<string, object?> ResolveKeyedDictionary(Dictionary<string, object?> dictionary, IReadOnlyList<object?> objects)
    {
        dictionary.TryGetValue(ClientInvariantResourceRuntime.Get(1563700481), out var keysValue);
        var keys = keysValue as List<object?>;
        dictionary.TryGetValue(ClientInvariantResourceRuntime.Get(1645035811), out var itemsValue);
        var items = itemsValue as List<object?>;
        // Keys and items are parallel lists. Missing lists or differing counts give an empty map
        // rather than a partial one.
        if (keys == null || items == null || keys.Count != items.Count)
        {
            return new Dictionary<string, object?>(StringComparer.Ordinal);
        }

        var dictionary2 = new Dictionary<string, object?>(keys.Count, StringComparer.Ordinal);
        for (var i = 0; i < keys.Count; i++)
        {
            // Keys are resolved and then turned into strings, so a long key 7 becomes "7". Null or
            // blank keys are skipped, and when two keys format to the same text, the later item
            // overwrites the earlier one.
            var text = FormatKey(ResolveValue(keys[i], objects));
            if (!string.IsNullOrWhiteSpace(text))
            {
                dictionary2[text] = ResolveValue(items[i], objects);
            }
        }

        return dictionary2;
    }

    private static string? FormatKey(object? value)
    {
        // Numbers are formatted with the invariant culture, so a key never depends on the
        // machine's locale. Bool is not IFormattable, so it goes through Convert.ToString and
        // gives "True" or "False".
        return value switch
        {
            null => null,
            string text => text,
            IFormattable formattable => formattable.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
            _ => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)
        };
    }

    private static bool TryGetClassName(Dictionary<string, object?> dictionary, IReadOnlyList<object?> objects, out string? className)
    {
        className = null;
        // The class entry must be an ObjectRef; an inline value is not accepted.
        if (!dictionary.TryGetValue(ClientInvariantResourceRuntime.Get(1310449785), out var classValue) || classValue is not ObjectRef classReference)
        {
            return false;
        }

        if ((long)classReference.Value < 0 || classReference.Value >= (ulong)objects.Count)
        {
            return false;
        }

        if (objects[checked((int)classReference.Value)] is not Dictionary<string, object?> dictionary2 || !dictionary2.TryGetValue(ClientInvariantResourceRuntime.Get(1612960276), out var value))
        {
            return false;
        }

        // className can be left holding a blank string while false is returned. The caller checks
        // the return value first, so that string is never used.
        className = value as string;
        return !string.IsNullOrWhiteSpace(className);
    }
}
