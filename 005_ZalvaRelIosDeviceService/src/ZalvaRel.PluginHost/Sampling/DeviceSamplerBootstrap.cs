/*
 * Resolves one provider name per requested tunnel protocol from a descriptor registry and builds
 * an ordered provider execution plan. Resolve removes duplicate protocols, sends Tcp to ResolveGpu
 * and Udp to ResolveCpu, and keys each ProviderResolution by protocol. It then flattens the
 * resolutions through EnumerateConfiguredProviders into the plan. Any other protocol value throws
 * ArgumentOutOfRangeException.
 */
namespace App.Capture;

internal sealed class ProviderSelector
{
    public SelectionResult Resolve(
        ProviderRequest input,
        ProviderDescriptorRegistry registry)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(registry);

        var resolvedCapabilities = new Dictionary<TunnelProtocol, ProviderResolution>();

        // Because of Distinct, a protocol requested twice is resolved only once, and no key is
        // assigned twice.
        foreach (var capability in input.RequestedCapabilities.Distinct())
        {
            resolvedCapabilities[capability] = capability switch
            {
                TunnelProtocol.Tcp => ResolveGpu(input, registry),
                TunnelProtocol.Udp => ResolveCpu(input, registry),
                _ => throw new ArgumentOutOfRangeException(nameof(capability), capability, null)
            };
        }

        // Each resolution adds its resolved name and, in some cases, its fallback, in the order
        // the dictionary yields its values. Names shared across protocols are then kept once by
        // ordinal comparison, at their first position.
        return new SelectionResult(
            resolvedCapabilities.Values.SelectMany(resolution => EnumerateConfiguredProviders(resolution)).Distinct(StringComparer.Ordinal).ToArray(),
            resolvedCapabilities);
    }

    private static ProviderResolution ResolveGpu(
        ProviderRequest input,
        ProviderDescriptorRegistry registry)
    {
        // This takes the first Tcp descriptor whatever its IsDedicatedGraphicsProvider flag is. No
        // fallback is recorded, so this resolution adds at most one name to the plan.
        var dedicatedChoice = registry.FindByCapability(TunnelProtocol.Tcp)
            .FirstOrDefault();
        return new ProviderResolution(
            TunnelProtocol.Tcp,
            dedicatedChoice?.ProviderName ?? null,
            FallbackProviderName: null,
            UsedFallback: false,
            AttemptedDedicatedProvider: false);
    }

    private static ProviderResolution ResolveCpu(
        ProviderRequest input,
        ProviderDescriptorRegistry registry)
    {
        // There are two separate lookups: the first Udp descriptor with
        // IsDedicatedGraphicsProvider set, and the first without it.
        var preferredChoice = registry.FindByCapability(TunnelProtocol.Udp)
            .FirstOrDefault(descriptor => descriptor.IsDedicatedGraphicsProvider);
        var fallbackChoice = registry.FindByCapability(TunnelProtocol.Udp)
            .FirstOrDefault(descriptor => !descriptor.IsDedicatedGraphicsProvider);

        // Starting uses only the non-dedicated choice. Running and Stopping prefer the dedicated
        // one. For example, with dedicated A and plain B, they resolve A with fallback B, and the
        // plan gets A then B. With only B, they resolve B with UsedFallback true.
        return input.ResolutionPolicy switch
        {
            SamplingPhase.Starting => new ProviderResolution(
                TunnelProtocol.Udp,
                fallbackChoice?.ProviderName ?? null,
                FallbackProviderName: null,
                UsedFallback: false,
                AttemptedDedicatedProvider: false),
            SamplingPhase.Running => new ProviderResolution(
                TunnelProtocol.Udp,
                preferredChoice?.ProviderName ?? fallbackChoice?.ProviderName ?? null,
                FallbackProviderName: fallbackChoice?.ProviderName,
                UsedFallback:
                    preferredChoice is null && fallbackChoice is not null,
                AttemptedDedicatedProvider: true),
            SamplingPhase.Stopping => new ProviderResolution(
                TunnelProtocol.Udp,
                preferredChoice?.ProviderName ?? fallbackChoice?.ProviderName ?? null,
                FallbackProviderName: fallbackChoice?.ProviderName,
                UsedFallback:
                    preferredChoice is null && fallbackChoice is not null,
                AttemptedDedicatedProvider: true),
            _ => throw new ArgumentOutOfRangeException(nameof(input), input.ResolutionPolicy, null)
        };
    }

    private static IEnumerable<string> EnumerateConfiguredProviders(ProviderResolution resolution)
    {
        // Null or whitespace names are skipped, so a protocol with no matching descriptor adds
        // nothing.
        if (!string.IsNullOrWhiteSpace(resolution.ResolvedProviderName))
        {
            yield return resolution.ResolvedProviderName;
        }

        // The fallback is added only after a dedicated attempt and only when it differs from the
        // resolved name. This keeps the only-B case from listing B twice.
        if (resolution.AttemptedDedicatedProvider &&
            !string.IsNullOrWhiteSpace(resolution.FallbackProviderName) &&
            !string.Equals(resolution.ResolvedProviderName, resolution.FallbackProviderName, StringComparison.Ordinal))
        {
            yield return resolution.FallbackProviderName!;
        }
    }

    internal sealed record SelectionResult(
        IReadOnlyList<string> ProviderExecutionPlan,
        IReadOnlyDictionary<TunnelProtocol, ProviderResolution> ResolvedCapabilities);
}

internal sealed record ProviderResolution(
    TunnelProtocol Capability,
    string? ResolvedProviderName,
    string? FallbackProviderName,
    bool UsedFallback,
    bool AttemptedDedicatedProvider);
