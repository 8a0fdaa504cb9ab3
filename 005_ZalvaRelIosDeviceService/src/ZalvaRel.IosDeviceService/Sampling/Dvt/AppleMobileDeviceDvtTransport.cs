/*
 * Checks whether a named service can be started on an iOS device and reports the outcome as an
 * IosDvtServiceProbeResult instead of throwing. The public constructor probes a real device
 * through DeviceServiceClient. The internal constructor takes a function that returns
 * AppleMobileDeviceDvtProbeStatus, which MapProbeStatusToTransportResult turns into the same
 * result shape.
 */
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Adapters;
using ZalvaRel.Contracts.Resources;
using ZalvaRel.IosDeviceService.DeviceQuery;

namespace ZalvaRel.IosDeviceService.Sampling.Dvt;

public sealed class AppleMobileDeviceDvtTransport : IIosDvtTransport
{
    /// <summary>
    /// Left null by the public constructor, which makes ProbeService take the live device path.
    /// </summary>
    private readonly Func<string, string, TimeSpan, AppleMobileDeviceDvtProbeStatus>? _probeFunc;

    public AppleMobileDeviceDvtTransport()
    {
    }

    internal AppleMobileDeviceDvtTransport(Func<string, string, TimeSpan, AppleMobileDeviceDvtProbeStatus> probeFunc)
    {
        _probeFunc = probeFunc ?? throw new ArgumentNullException(nameof(probeFunc));
    }

    public IosDvtServiceProbeResult ProbeService(string udid, string serviceName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(udid);
        ArgumentException.ThrowIfNullOrWhiteSpace(serviceName);

        // The injected function gets the same two-second timeout that the live path uses.
        if (_probeFunc is not null)
        {
            return MapProbeStatusToTransportResult(
                _probeFunc(udid, serviceName, TimeSpan.FromSeconds(2)));
        }

        try
        {
            using var client = new DeviceServiceClient();
            using var connection = client.OpenSession(udid, TimeSpan.FromSeconds(2));
            using var service = connection.StartService(serviceName);
            // Read inside the try so that an exception from accessing the stream becomes a failed
            // result instead of escaping.
            _ = service.Stream;
            return new IosDvtServiceProbeResult(true, null, null);
        }
        catch (InvalidOperationException ex) when (ex.Message.StartsWith("SERVICE_START_FAILED:", StringComparison.Ordinal))
        {
            // Strips the prefix to get the reason: for "SERVICE_START_FAILED:Timeout" the reason
            // is "Timeout", which becomes the detail of a generic failure. Only the exact reason
            // InvalidService gets its own code. MobileDeviceInterop throws messages with this
            // prefix when its callback yields null.
            var serviceFailure = ex.Message["SERVICE_START_FAILED:".Length..];
            return string.Equals(serviceFailure, "InvalidService", StringComparison.Ordinal)
                ? new IosDvtServiceProbeResult(false, "InvalidService", "The device does not expose DeviceInfo DVT.")
                : new IosDvtServiceProbeResult(false, ClientInvariantResourceRuntime.Get(1560702601), serviceFailure);
        }
        catch (InvalidOperationException ex) when (string.Equals(ex.Message, "DeviceNotConnected", StringComparison.Ordinal))
        {
            return new IosDvtServiceProbeResult(false, "DeviceNotConnected", "No connected iOS device with the requested UDID was found.");
        }
        catch (Exception ex)
        {
            // Any other exception, including an InvalidOperationException that matches neither
            // filter, reports the generic code with the exception message as detail.
            return new IosDvtServiceProbeResult(false, ClientInvariantResourceRuntime.Get(1560702601), ex.Message);
        }
    }

    /// <summary>
    /// PairingFailed gets its own result only on this injected path; any status without an arm maps
    /// to the generic code.
    /// </summary>
    private static IosDvtServiceProbeResult MapProbeStatusToTransportResult(
        AppleMobileDeviceDvtProbeStatus status) => status switch
    {
        AppleMobileDeviceDvtProbeStatus.Success => new IosDvtServiceProbeResult(true, null, null),
        AppleMobileDeviceDvtProbeStatus.DeviceNotConnected => new IosDvtServiceProbeResult(
            false,
            "DeviceNotConnected",
            "No connected iOS device with the requested UDID was found."),
        AppleMobileDeviceDvtProbeStatus.InvalidService => new IosDvtServiceProbeResult(
            false,
            "InvalidService",
            "The device does not expose DeviceInfo DVT."),
        AppleMobileDeviceDvtProbeStatus.PairingFailed => new IosDvtServiceProbeResult(
            false,
            "PairingFailed",
            "The device is connected, but DVT pairing/session start failed."),
        _ => new IosDvtServiceProbeResult(
            false,
            ClientInvariantResourceRuntime.Get(1560702601),
            "Probe failed with an unspecified DVT connection error.")
    };
}
