/*
 * Opens a service on one iOS device, chosen by UDID, and runs caller code against its socket.
 * Execute loads the native libraries once, subscribes to device notifications and runs the
 * CoreFoundation run loop for the timeout. The notification callback matches the UDID, then
 * connects, validates pairing, starts a session and the service, runs the action, and tears these
 * down in reverse. Its result or exception is stored in locals that Execute checks only after
 * unsubscribing. The executor can be injected, so OpenDevice and OpenDeviceSession can run without
 * native code.
 */
using System.Net.Sockets;
using System.Runtime.InteropServices;
using ZalvaRel.Contracts.Resources;
using ZalvaRel.IosDeviceService.DeviceQuery;
using ZalvaRel.IosDeviceService.Localization;

namespace Adapters;

internal sealed class MobileDeviceInterop
{
    private const string AppleMobileDeviceSupportPath = @"C:\Program Files\Common Files\Apple\Mobile Device Support";
    private const string MobileDevicePath = @"C:\Program Files\Common Files\Apple\Mobile Device Support\MobileDevice.dll";
    private const string CoreFoundationPath = @"C:\Program Files\Common Files\Apple\Mobile Device Support\CoreFoundation.dll";
    /// <summary>
    /// Encoding value passed to every CFString conversion in this class.
    /// </summary>
    private const uint acfStringEncodingUtf8 = 0x08000100;
    private const uint kCFRunLoopDefaultMode = 1;
    /// <summary>
    /// Guards the one-time library load in EnsureInitialized; _initialized is shared by all
    /// instances.
    /// </summary>
    private static readonly object InitializationLock = new();
    private static bool _initialized;
    /// <summary>
    /// Defaults to the static Execute. The internal constructor replaces it with any function of
    /// the same shape.
    /// </summary>
    private readonly Func<string, string, TimeSpan, Func<DeviceConnection, object>, object> _executeFunc;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void NotificationCallback(ref NotificationInfo info, nint arg);

    /// <summary>
    /// Sequential layout lets the callback read the native notification structure by reference;
    /// only deviceHandle and notificationCode are read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NotificationInfo
    {
        public nint deviceHandle;
        public uint notificationCode;
        public nint notificationData;
    }

    /// <summary>
    /// The Socket wraps the native handle without owning it and is disposed when the action
    /// returns, so neither the Socket nor the connection should be kept after the action ends.
    /// </summary>
    public readonly record struct DeviceConnection(nint Connection, nint SocketHandle, Socket Socket);

    public MobileDeviceInterop() : this((udid, serviceName, timeout, action) => Execute(udid, serviceName, timeout, action))
    {
    }

    internal MobileDeviceInterop(Func<string, string, TimeSpan, Func<DeviceConnection, object>, object> executeFunc)
    {
        _executeFunc = executeFunc ?? throw new ArgumentNullException(nameof(executeFunc));
    }

    /// <summary>
    /// Only the Socket reaches the action. A null result throws with the SERVICE_START_FAILED
    /// prefix that AppleMobileDeviceDvtTransport parses. The default Execute already throws on a
    /// null result, so this check only matters for injected executors. A result of a type other
    /// than T fails the cast.
    /// </summary>
    public T OpenDevice<T>(string udid, string serviceName, TimeSpan timeout, Func<Socket, T> action)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(udid);
        ArgumentException.ThrowIfNullOrWhiteSpace(serviceName);
        ArgumentNullException.ThrowIfNull(action);

        return (T)(_executeFunc(udid, serviceName, timeout, context => action(context.Socket))
            ?? throw new InvalidOperationException("SERVICE_START_FAILED:OpenDeviceSession returned null."));
    }

    /// <summary>
    /// Like OpenDevice, but the action gets the whole DeviceConnection, including the native
    /// connection handle.
    /// </summary>
    public T OpenDeviceSession<T>(string udid, string serviceName, TimeSpan timeout, Func<DeviceConnection, T> action)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(udid);
        ArgumentException.ThrowIfNullOrWhiteSpace(serviceName);
        ArgumentNullException.ThrowIfNull(action);

        return (T)(_executeFunc(udid, serviceName, timeout, context => action(context))
            ?? throw new InvalidOperationException("SERVICE_START_FAILED:OpenDeviceSession returned null."));
    }

    /// <summary>
    /// Blocks for the whole timeout, not just until the device appears. After the loop, outcomes
    /// are checked in order: a captured exception, then no matching device (DeviceNotConnected),
    /// then a null result. For example, a device that connects but fails pairing ends in an
    /// InvalidOperationException with the message PairingFailed.
    /// </summary>
    private static object Execute(string udid, string serviceName, TimeSpan timeout, Func<DeviceConnection, object> action)
    {
        EnsureInitialized();
        object? result = null;
        Exception? capturedException = null;
        // Written by the callback and read after the run loop. matched tells a device that never
        // appeared apart from one that appeared and then failed.
        var matched = false;

        NotificationCallback? subscription = null;
        nint subHandle = nint.Zero;
        try
        {
            new AppleMobileDeviceQuery().ListDevices();
        }
        catch
        {
            // Non-fatal: query failures should not prevent the native supervision path from initializing.
        }

        subscription = new NotificationCallback((ref NotificationInfo info, nint _) =>
        {
            // Skips notifications with any other code and those without a device handle.
            if (info.notificationCode != 1 || info.deviceHandle == nint.Zero)
            {
                return;
            }

            // A device whose identifier cannot be read gives null here and is skipped like any
            // other mismatch.
            if (!string.Equals(TryGetDeviceIdentifier(info.deviceHandle), udid, StringComparison.Ordinal))
            {
                return;
            }

            // Set before connecting so that a connect failure reports its own error instead of
            // DeviceNotConnected. If the device is announced again during the loop, the whole
            // sequence repeats; an exception captured in any run is never cleared and wins over a
            // result.
            matched = true;
            // A nonzero status is a failure. The early return also skips AMDeviceDisconnect,
            // because the finally below is entered only after a successful connect.
            if (AMDeviceConnect(info.deviceHandle) != 0)
            {
                capturedException = new InvalidOperationException("DeviceNotConnected");
                return;
            }

            try
            {
                if (AMDeviceValidatePairing(info.deviceHandle) != 0)
                {
                    capturedException = new InvalidOperationException("PairingFailed");
                    return;
                }

                // Records whether the session started, so that the finally stops only a session
                // that exists.
                var sessionStarted = AMDeviceStartSession(info.deviceHandle) == 0;
                try
                {
                    if (!sessionStarted)
                    {
                        capturedException = new InvalidOperationException(ClientInvariantResourceRuntime.Get(1503483326));
                        return;
                    }

                    nint serviceNameString = CFStringCreateWithCString(nint.Zero, serviceName, acfStringEncodingUtf8);
                    if (serviceNameString == nint.Zero)
                    {
                        capturedException = new InvalidOperationException(ClientInvariantResourceRuntime.Get(1424663916));
                        return;
                    }

                    try
                    {
                        var startStatus = AMDeviceSecureStartService(info.deviceHandle, serviceNameString, nint.Zero, out var connection);
                        if (startStatus != 0 || connection == nint.Zero)
                        {
                            // Only this status code is reported as InvalidService; every other
                            // failure, including a zero status with a null connection, gets the
                            // resource message.
                            capturedException = startStatus == -402653150
                                ? new InvalidOperationException("InvalidService")
                                : new InvalidOperationException(ClientInvariantResourceRuntime.Get(1367433427));
                            return;
                        }

                        try
                        {
                            nint socketHandle = AMDServiceConnectionGetSocket(connection);
                            // Null and negative handles are rejected before they are wrapped.
                            if (socketHandle == nint.Zero || socketHandle.ToInt64() <= 0)
                            {
                                capturedException = new InvalidOperationException(ClientInvariantResourceRuntime.Get(1435711164));
                                return;
                            }

                            try
                            {
                                // ownsHandle is false, so disposing the Socket leaves the native
                                // handle open; the finally below invalidates the connection
                                // separately.
                                using var socket = new Socket(new SafeSocketHandle(socketHandle, false));
                                result = action(new DeviceConnection(connection, socketHandle, socket));
                            }
                            catch (Exception ex)
                            {
                                // Exceptions from caller code are stored instead of thrown so they
                                // do not propagate into the native caller of this callback;
                                // Execute rethrows them after unsubscribing.
                                capturedException = ex;
                            }
                        }
                        finally
                        {
                            AMDServiceConnectionInvalidate(connection);
                        }
                    }
                    finally
                    {
                        CFRelease(serviceNameString);
                    }
                }
                finally
                {
                    if (sessionStarted)
                    {
                        AMDeviceStopSession(info.deviceHandle);
                    }
                }
            }
            finally
            {
                AMDeviceDisconnect(info.deviceHandle);
            }
        });
        // The delegate is marshaled to a native function pointer here. If subscribing fails, the
        // method throws before the run loop starts.
        var subscribeStatus = AmdDeviceNotificationSubscribe(subscription, 0, 0, 0, out subHandle);
        if (subscribeStatus != 0)
        {
            throw new InvalidOperationException(ClientInvariantResourceRuntime.Get(1419722193));
        }

        try
        {
            nint loopRunLoopMode = CFStringCreateWithCString(nint.Zero, "kCFRunLoopDefaultMode", acfStringEncodingUtf8);
            try
            {
                // With returnAfterSourceHandled false, handling a notification does not end the
                // loop early, so a two-second timeout (2.0 seconds) normally runs in full. The
                // return code is ignored.
                _ = CFRunLoopRunInMode(loopRunLoopMode, timeout.TotalSeconds, false);
            }
            finally
            {
                if (loopRunLoopMode != nint.Zero)
                {
                    CFRelease(loopRunLoopMode);
                }
            }
        }
        finally
        {
            if (subHandle != nint.Zero)
            {
                AmdDeviceNotificationUnsubscribe(subHandle);
            }
            // Keeps the delegate reachable until after unsubscribing, so the function pointer held
            // by the native side stays valid while it can still be called.
            GC.KeepAlive(subscription);
        }

        if (capturedException is not null)
        {
            throw capturedException;
        }

        if (!matched)
        {
            throw new InvalidOperationException("DeviceNotConnected");
        }

        return result ?? throw new InvalidOperationException(ClientInvariantResourceRuntime.Get(1551007045));
    }

    /// <summary>
    /// The identifier comes from a Copy function, so this method owns it and releases it in the
    /// finally even when conversion returns null.
    /// </summary>
    private static string? TryGetDeviceIdentifier(nint device)
    {
        var deviceIdString = AMDeviceCopyDeviceIdentifier(device);
        if (deviceIdString == nint.Zero)
        {
            return null;
        }

        try
        {
            return ToManagedString(deviceIdString);
        }
        finally
        {
            CFRelease(deviceIdString);
        }
    }

    private static string? ToManagedString(nint cfString)
    {
        if (cfString == nint.Zero)
        {
            return null;
        }

        // The length counts UTF-16 code units, and the buffer is sized per unit: a 40-unit
        // identifier gets 161 bytes.
        int length = CFStringGetLength(cfString);
        if (length <= 0)
        {
            return string.Empty;
        }

        // UTF-8: up to 4 bytes per UTF-16 code unit + null terminator.
        var buffer = new byte[length * 4 + 1];
        // A false return, as when conversion fails or the buffer is too small, gives null instead
        // of a partial string.
        if (!CFStringGetCString(cfString, buffer, buffer.Length, acfStringEncodingUtf8))
        {
            return null;
        }

        // Stops at the first zero byte; the rest of the buffer is still zero from allocation.
        int nullIndex = Array.IndexOf(buffer, (byte)0);
        int len = nullIndex >= 0 ? nullIndex : buffer.Length;
        return System.Text.Encoding.UTF8.GetString(buffer, 0, len);
    }

    /// <summary>
    /// Double-checked locking: once loading is done, the unlocked read skips the lock. If a load
    /// throws, _initialized stays false and the next call tries again.
    /// </summary>
    private static void EnsureInitialized()
    {
        if (_initialized)
        {
            return;
        }

        lock (InitializationLock)
        {
            if (_initialized)
            {
                return;
            }
            // NativeLibrary.Load with an explicit path registers the module under that path
            // so subsequent P/Invoke calls using the bare filename (MobileDevice.dll)
            // resolve correctly within the same process.
            System.Runtime.InteropServices.NativeLibrary.Load(StringTable.Text187());
            System.Runtime.InteropServices.NativeLibrary.Load(StringTable.Text188());

            _initialized = true;
        }
    }

    /// <summary>
    /// Every import below names its library by bare file name; Execute calls EnsureInitialized
    /// before it calls any of them.
    /// </summary>
    [DllImport("MobileDevice.dll", EntryPoint = "AMDeviceNotificationSubscribe", CallingConvention = CallingConvention.Cdecl)]
    private static extern int AmdDeviceNotificationSubscribe(
        NotificationCallback deviceNotification,
        uint arg1,
        uint arg2,
        uint arg3,
        out nint subscription);

    [DllImport("MobileDevice.dll", EntryPoint = "AMDeviceNotificationUnsubscribe", CallingConvention = CallingConvention.Cdecl)]
    private static extern int AmdDeviceNotificationUnsubscribe(nint subscription);

    [DllImport("MobileDevice.dll", EntryPoint = "AMDeviceConnect", CallingConvention = CallingConvention.Cdecl)]
    private static extern int AMDeviceConnect(nint device);

    [DllImport("MobileDevice.dll", EntryPoint = "AMDeviceDisconnect", CallingConvention = CallingConvention.Cdecl)]
    private static extern int AMDeviceDisconnect(nint device);

    [DllImport("MobileDevice.dll", EntryPoint = "AMDeviceValidatePairing", CallingConvention = CallingConvention.Cdecl)]
    private static extern int AMDeviceValidatePairing(nint device);

    [DllImport("MobileDevice.dll", EntryPoint = "AMDeviceStartSession", CallingConvention = CallingConvention.Cdecl)]
    private static extern int AMDeviceStartSession(nint device);

    [DllImport("MobileDevice.dll", EntryPoint = "AMDeviceStopSession", CallingConvention = CallingConvention.Cdecl)]
    private static extern int AMDeviceStopSession(nint device);

    [DllImport("MobileDevice.dll", EntryPoint = "AMDeviceCopyDeviceIdentifier", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint AMDeviceCopyDeviceIdentifier(nint device);

    [DllImport("MobileDevice.dll", EntryPoint = "AMDeviceSecureStartService", CallingConvention = CallingConvention.Cdecl)]
    private static extern int AMDeviceSecureStartService(nint device, nint serviceName, nint reserved, out nint connection);

    [DllImport("MobileDevice.dll", EntryPoint = "AMDServiceConnectionGetSocket", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint AMDServiceConnectionGetSocket(nint connection);

    [DllImport("MobileDevice.dll", EntryPoint = "AMDServiceConnectionInvalidate", CallingConvention = CallingConvention.Cdecl)]
    private static extern void AMDServiceConnectionInvalidate(nint connection);

    /// <summary>
    /// Returns an owned CFString that callers release with CFRelease.
    /// </summary>
    [DllImport("CoreFoundation.dll", EntryPoint = "CFStringCreateWithCString", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint CFStringCreateWithCString(nint allocator, string str, uint encoding);

    [DllImport("CoreFoundation.dll", EntryPoint = "CFStringGetLength", CallingConvention = CallingConvention.Cdecl)]
    private static extern int CFStringGetLength(nint str);

    [DllImport("CoreFoundation.dll", EntryPoint = "CFStringGetCString", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool CFStringGetCString(nint str, byte[] buffer, int bufferSize, uint encoding);

    [DllImport("CoreFoundation.dll", EntryPoint = "CFRelease", CallingConvention = CallingConvention.Cdecl)]
    private static extern void CFRelease(nint cf);

    [DllImport("CoreFoundation.dll", EntryPoint = "CFRunLoopRunInMode", CallingConvention = CallingConvention.Cdecl)]
    private static extern int CFRunLoopRunInMode(nint mode, double seconds, [MarshalAs(UnmanagedType.I1)] bool returnAfterSourceHandled);
}
