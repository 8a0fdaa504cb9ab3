/*
 * Immutable record holding one name; two instances are equal when their names match.
 */
namespace JsonContexts
{
    internal sealed record NamedItem(string Name);
}
