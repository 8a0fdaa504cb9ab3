/*
 * Holds a UID value that is written and read with the 0x8 marker kind.
 */
namespace Adapters;

internal readonly record struct ObjectRef(ulong Value);
