/*
 * Brings a WPF window to the foreground from any thread. On the UI thread it acts at once;
 * otherwise it queues the work at ApplicationIdle priority without waiting for it.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace SessionExport;

internal static class WindowActivator
{
    public static void BringToFront(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);

        if (window.Dispatcher.CheckAccess())
        {
            ActivateWindow(window);
            return;
        }

        window.Dispatcher.InvokeAsync(() => ActivateWindow(window), DispatcherPriority.ApplicationIdle);
    }

    private static void ActivateWindow(Window window)
    {
        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }

        // Setting Topmost and then restoring it lifts the window above others without leaving it
        // pinned there.
        bool wasTopmost = window.Topmost;
        window.Topmost = true;
        window.Topmost = wasTopmost;

        window.Activate();
        window.Focus();
    }
}
