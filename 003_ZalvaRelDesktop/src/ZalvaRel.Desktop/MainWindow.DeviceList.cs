/*
 * Holds MainWindow's timing constants and a per-user data file path, plus small helpers that
 * return the current device-refresh cancellation source, fetch connected devices through the
 * refresh use case and force a layout pass on the package combo box.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ZalvaRel.Application.Sessions;
using ZalvaRel.Contracts.Devices;
using ZalvaRel.Contracts.Resources;

namespace ZalvaRel.Desktop;

public partial class MainWindow : Window
{
    private static readonly TimeSpan InputDebounceDelay = TimeSpan.FromMilliseconds(350);
    private static readonly TimeSpan SessionTimeout = TimeSpan.FromSeconds(45);
    private static readonly TimeSpan DeviceChangeDebounce = TimeSpan.FromMilliseconds(800);
    /// <summary>
    /// Built once, when the type initializes, under the current user's local application data
    /// folder from three segments looked up by resource id.
    /// </summary>
    private static readonly string LocalDataFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        ClientInvariantResourceRuntime.Get(1576470606),
        ClientInvariantResourceRuntime.Get(1578228739),
        ClientInvariantResourceRuntime.Get(1661931380));

    /// <summary>
    /// May return null when no refresh cancellation source is set.
    /// </summary>
    private CancellationTokenSource? GetDeviceRefreshCancellation() => deviceRefreshCancellation;

    private IReadOnlyList<ConnectedDevice> GetConnectedDevices()
    {
        // This method and the next two each call the use case directly with no caching here, so
        // every call runs a fresh device query.
        return refreshDevicesUseCase.Execute();
    }

    private IReadOnlyList<ConnectedDevice> FetchConnectedDevices()
    {
        return refreshDevicesUseCase.Execute();
    }

    private IReadOnlyList<ConnectedDevice> ReadConnectedDevices()
    {
        return refreshDevicesUseCase.Execute();
    }

    private void RefreshDeviceComboLayout()
    {
        // Forces a synchronous measure and arrange pass, so size and position values are current
        // right after this returns.
        packageComboBox.UpdateLayout();
    }
}
