/*
 * Indexes provider descriptors by name (ordinal, with unique names, because ToDictionary throws on
 * duplicates) and lists the providers that support a given capability in a fixed order of
 * preference.
 */
namespace App.Capture;

internal sealed class ProviderDescriptorRegistry
{
    private readonly IReadOnlyDictionary<string, ProviderDescriptor> _descriptors;

    public ProviderDescriptorRegistry(IReadOnlyList<ProviderDescriptor> descriptors)
    {
        ArgumentNullException.ThrowIfNull(descriptors);

        _descriptors = descriptors.ToDictionary(
            static descriptor => descriptor.ProviderName,
            StringComparer.Ordinal);
    }

    public ProviderDescriptor? FindByName(string providerName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(providerName);
        return _descriptors.TryGetValue(providerName, out var descriptor) ? descriptor : null;
    }

    public IReadOnlyList<ProviderDescriptor> FindByCapability(TunnelProtocol capability)
    {
        // Hot-path providers come first (true sorts before false under descending order). Next
        // come non-dedicated graphics providers (false sorts before true), and ties are broken by
        // name, so the result order is deterministic.
        return _descriptors.Values
            .Where(descriptor => descriptor.Capabilities.Contains(capability))
            .OrderByDescending(static descriptor => descriptor.PreferOnHotPath)
            .ThenBy(static descriptor => descriptor.IsDedicatedGraphicsProvider)
            .ThenBy(static descriptor => descriptor.ProviderName, StringComparer.Ordinal)
            .ToArray();
    }
}
