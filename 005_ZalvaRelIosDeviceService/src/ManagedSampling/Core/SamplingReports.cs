namespace ZalvaRel.IosDeviceService.Sampling;

/// <summary>The answer to PrewarmTunnel (001 reads success, tunnelAddress, openElapsedMs, error).</summary>
public sealed record IosTunnelPrewarmReport(bool Success, string? TunnelAddress, double OpenElapsedMs, string? Error);

public sealed record RemoteNetworkAdapterSnapshot(string Name, IReadOnlyList<string> Addresses);

public sealed record RemoteTcpListenerSnapshot(string Address, int Port);
