using ZalvaRel.Contracts.Resources;

namespace JsonContexts;

/// <summary>
/// Provides access to invariant client text resources.
/// </summary>
internal static class ResourceLookup
{
    // Gets an invariant client text resource by its immutable identifier.
    public static string GetString(int resourceId)
    {
        // This is a pure pass-through, so a missing id behaves exactly as
        // ClientInvariantResourceRuntime.Get does.
        return ClientInvariantResourceRuntime.Get(resourceId);
    }

    // Initializes invariant resources from the supplied payload.
    public static void InitializeRuntime(string payload)
    {
        ClientInvariantResourceRuntime.Initialize(payload);
    }
}
