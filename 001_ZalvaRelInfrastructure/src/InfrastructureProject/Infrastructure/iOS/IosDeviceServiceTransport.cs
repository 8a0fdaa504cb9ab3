/*
 * Answers device discovery queries (device list, a single device, installed packages). Each query
 * runs one request through the injected invoke function and parses its JSON standard output with
 * NativeIosDeviceResponseParser. The queries degrade instead of failing: a nonzero exit code,
 * blank output, a missing file or directory, a Win32 error or a JSON error yields an empty list or
 * a placeholder device. Other exceptions propagate.
 */
using System.ComponentModel;
using System.Text.Json;
using ZalvaRel.Contracts.Resources;
using ZalvaRel.Infrastructure.iOS.Native;
using ZalvaRel.Infrastructure.iOS.Transport;

namespace ZalvaRel.Infrastructure.iOS;

/// <summary>
/// Managed transport adapter for device-service discovery requests.
/// Native execution is delegated to a client service and its JSON output
/// is parsed in managed infrastructure.
/// </summary>
public sealed class IosDeviceServiceTransport : IIosDeviceTransport
{
    /// <summary>
    /// Runs one request and returns its exit code and standard output. Every query goes through
    /// this function.
    /// </summary>
    private readonly Func<DeviceServiceRequest, IosDeviceServiceResult> invoke;

    /// <summary>Initializes a new iOS device service transport.</summary>
    public IosDeviceServiceTransport(Func<DeviceServiceRequest, IosDeviceServiceResult> invoke)
    {
        this.invoke = invoke ?? throw new ArgumentNullException(ClientTextResourceRuntime.GetSourceText(43541331));
    }

    /// <summary>Initializes a new transport backed by the bundled native client service.</summary>
    public IosDeviceServiceTransport(IosDeviceServiceClient client)
        : this(request => client.Run(request))
    {
    }

    /// <inheritdoc />
    public IReadOnlyList<IosTransportDevice> ListDevices()
    {
        try
        {
            var response = invoke(new DeviceServiceRequest(Operation: ClientInvariantResourceRuntime.Get(1425724015)));
            // A nonzero exit or blank output means no devices, not an error.
            if (response.ExitCode != 0 || string.IsNullOrWhiteSpace(response.Stdout))
            {
                return [];
            }

            return NativeIosDeviceResponseParser.ParseDeviceList(response.Stdout);
        }
        catch (Exception exception) when (IsDiscoveryFallbackException(exception))
        {
            return [];
        }
    }

    /// <inheritdoc />
    public IosTransportDevice? ReadDevice(string deviceId)
    {
        // A blank id throws before the try block, so it is never turned into a placeholder.
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceId);
        try
        {
            var response = invoke(new DeviceServiceRequest(Operation: ClientInvariantResourceRuntime.Get(1450889336), DeviceId: deviceId));
            if (response.ExitCode != 0 || string.IsNullOrWhiteSpace(response.Stdout))
            {
                // A placeholder device that repeats deviceId in three positions, uses one
                // resource-keyed value for two fields and leaves the rest null. The catch below
                // returns the same shape.
                return new IosTransportDevice(deviceId, deviceId, ClientInvariantResourceRuntime.Get(1566581133), ClientInvariantResourceRuntime.Get(1566581133), null, deviceId, null, null);
            }

            return NativeIosDeviceResponseParser.ParseDevice(response.Stdout, deviceId);
        }
        catch (Exception exception) when (IsDiscoveryFallbackException(exception))
        {
            return new IosTransportDevice(deviceId, deviceId, ClientInvariantResourceRuntime.Get(1566581133), ClientInvariantResourceRuntime.Get(1566581133), null, deviceId, null, null);
        }
    }

    /// <inheritdoc />
    public IReadOnlyList<IosInstalledApp> ListPackages(string deviceId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceId);
        try
        {
            var response = invoke(new DeviceServiceRequest(Operation: ClientInvariantResourceRuntime.Get(1472383649), DeviceId: deviceId));
            if (response.ExitCode != 0 || string.IsNullOrWhiteSpace(response.Stdout))
            {
                return [];
            }

            return NativeIosDeviceResponseParser.ParsePackages(response.Stdout);
        }
        catch (Exception exception) when (IsDiscoveryFallbackException(exception))
        {
            return [];
        }
    }

    /// <summary>
    /// Limits the fallback to missing files or directories, Win32 errors and malformed JSON. Any
    /// other exception type propagates to the caller.
    /// </summary>
    private static bool IsDiscoveryFallbackException(Exception exception)
    {
        return exception is FileNotFoundException or DirectoryNotFoundException or Win32Exception or JsonException;
    }
}
