/*
 * Reports what the local machine offers to the device transport and checks its prerequisites.
 * DefaultRemoteEnvironment lists network interfaces with their unicast addresses, the active TCP
 * listeners, and where wintun.dll is found. CapabilityCatalog uses that lookup, plus the presence
 * of two Mobile Device Support DLLs, to build two capability checks, each with an optional error
 * code and a path. JsonNamePair is a generic record whose members serialize as "type" and "mtu".
 */
using System.Net.NetworkInformation;
using System.Text.Json.Serialization;
using App.Capture;
using ZalvaRel.IosDeviceService.Localization;
using ZalvaRel.IosDeviceService.Sampling;

namespace Adapters;

/// <summary>The local machine as the CoreDevice tunnel sees it: network adapters, TCP listeners and wintun.dll.</summary>
internal sealed class DefaultRemoteEnvironment : IIosRemoteEnvironment
{
    /// <summary>
    /// Every interface is listed, including ones with no addresses (an empty array); addresses are
    /// kept in their ToString form.
    /// </summary>
    public IReadOnlyList<RemoteNetworkAdapterSnapshot> GetNetworkAdapters()
    {
        return NetworkInterface.GetAllNetworkInterfaces()
            .Select(adapter => new RemoteNetworkAdapterSnapshot(
                adapter.Name,
                adapter.GetIPProperties().UnicastAddresses.Select(address => address.Address.ToString()).ToArray()))
            .ToArray();
    }

    public IReadOnlyList<RemoteTcpListenerSnapshot> GetTcpListeners()
    {
        return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners()
            .Select(endpoint => new RemoteTcpListenerSnapshot(endpoint.Address.ToString(), endpoint.Port))
            .ToArray();
    }

    /// <summary>
    /// The application directory is searched before the system directory; the first existing path
    /// wins, and null means neither holds the file.
    /// </summary>
    public string? FindWintunDll()
    {
        return new[] { AppContext.BaseDirectory, Environment.SystemDirectory }
            .Select(directory => Path.Combine(directory, "wintun.dll"))
            .FirstOrDefault(File.Exists);
    }
}

/// <summary>Checks that the local prerequisites of the device transport are installed.</summary>
internal sealed class CapabilityCatalog : ICapabilityCatalog
{
    private readonly IIosRemoteEnvironment _environment;

    public CapabilityCatalog(IIosRemoteEnvironment? environment = null)
    {
        _environment = environment ?? new DefaultRemoteEnvironment();
    }

    public IReadOnlyList<IosCapabilityCheck> GetCapabilityChecks()
    {
        // Device support counts as present only when both DLLs exist at their fixed install paths.
        var mobileDevice = File.Exists(StringTable.Text188()) && File.Exists(StringTable.Text187());
        var wintun = _environment.FindWintunDll();
        // A check carries an error code only when it fails. The wintun check reports the found
        // path, or the bare file name when the file is missing.
        return
        [
            new IosCapabilityCheck("apple_mobile_device_support", mobileDevice, mobileDevice ? null : "apple_mobile_device_support_missing", StringTable.Text188()),
            new IosCapabilityCheck("wintun", wintun is not null, wintun is null ? "wintun_missing" : null, wintun ?? "wintun.dll")
        ];
    }
}

/// <summary>The CDTunnel handshake request body: {"type": ..., "mtu": ...}.</summary>
internal sealed record JsonNamePair<T1, T2>([property: JsonPropertyName("type")] T1 Type, [property: JsonPropertyName("mtu")] T2 Mtu);
