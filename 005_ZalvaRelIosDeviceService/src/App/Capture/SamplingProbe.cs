/*
 * Captures a device screenshot through one of two byte-channel providers, picked on each call by
 * the device's major OS version, which comes from the constructor or else from the device query.
 * Each capture stores its provider in a shared context field, so ResetProvider, called while the
 * capture runs, can run that provider's worker loop. The field is cleared when the capture ends.
 * Dispose releases both providers once.
 */
using Adapters;
using ZalvaRel.IosDeviceService.DeviceQuery;

namespace App.Capture;

internal sealed class ScreenshotService : IDisposable
{
    /// <summary>
    /// Major versions at or above this value send captures to the network provider.
    /// </summary>
    private const int NetworkCoverageMajorVersion = 17;

    private readonly IAppleDeviceQuery _deviceQuery;
    private readonly IBinaryChannel _fpsProvider;
    private readonly IBinaryChannel _networkProvider;
    private readonly string? _productVersion;
    /// <summary>
    /// Context of the capture now running, which ResetProvider reads. It is null when no capture is
    /// running.
    /// </summary>
    private CaptureContext? _lastLifecycle;
    private bool _disposed;

    public ScreenshotService(
        IAppleDeviceQuery deviceQuery,
        string? productVersion = null,
        IBinaryChannel? fpsProvider = null,
        IBinaryChannel? networkProvider = null)
    {
        _deviceQuery = deviceQuery ?? throw new ArgumentNullException(nameof(deviceQuery));
        _productVersion = productVersion;
        _fpsProvider = fpsProvider ?? new ScreenshotClient2();
        _networkProvider = networkProvider ?? new ScreenshotClient2();
    }

    public byte[] CaptureImage(string udid, CancellationToken cancellationToken)
    {
        return CaptureDetailed(udid, cancellationToken).ImageBytes;
    }

    public CaptureResult CaptureDetailed(string udid, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(udid);

        // A version given to the constructor is used instead of asking the device on each call.
        // For example, "17.2" selects the network provider and "16.7" the FPS provider.
        var provider = UsesNetworkCoverage(_productVersion ?? _deviceQuery.ReadDevice(udid).ProductVersion)
            ? _networkProvider
            : _fpsProvider;
        var lifecycle = new CaptureContext(provider);
        Volatile.Write(ref _lastLifecycle, lifecycle);
        try
        {
            // A ScreenshotClient2 builds its own CaptureResult. Other channels only return bytes,
            // so SessionRebuilt is reported as false.
            return provider is ScreenshotClient2 diagnostics
                ? diagnostics.CaptureScreenshot(udid, cancellationToken)
                : new CaptureResult(provider.ReadBytes(udid, cancellationToken), false);
        }
        finally
        {
            // Clears the field only if it still holds this call's context, so an overlapping newer
            // capture keeps its own entry.
            Interlocked.CompareExchange(ref _lastLifecycle, null, lifecycle);
        }
    }

    public void ResetProvider()
    {
        // Does nothing when no capture is running or its provider has no worker loop.
        if (Volatile.Read(in _lastLifecycle)?.Provider is IWorkerLoop lifecycle)
        {
            lifecycle.Run();
        }
    }

    public void Dispose()
    {
        // Repeated calls return early, so each provider is disposed only once.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _fpsProvider.Dispose();
        _networkProvider.Dispose();
    }

    private static bool UsesNetworkCoverage(string? productVersion)
    {
        if (string.IsNullOrWhiteSpace(productVersion))
        {
            return false;
        }

        // Empty pieces are dropped, so " .17.1" still yields "17". A null, blank or non-numeric
        // major version gives false.
        var majorVersion = productVersion
            .Split('.', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault();
        return int.TryParse(majorVersion, out var parsedMajorVersion)
            && parsedMajorVersion >= NetworkCoverageMajorVersion;
    }

    public readonly record struct CaptureResult(byte[] ImageBytes, bool SessionRebuilt);

    private sealed record CaptureContext(IBinaryChannel Provider);
}
