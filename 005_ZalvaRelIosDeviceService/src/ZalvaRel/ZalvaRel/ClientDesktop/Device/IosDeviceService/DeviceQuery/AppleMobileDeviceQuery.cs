/*
 * Reads attached iOS devices through the native MobileDevice and CoreFoundation libraries, and
 * returns device summaries, device details and installed apps with optional PNG icons. Each native
 * query loads the libraries once and subscribes to device notifications. It then pumps the
 * CoreFoundation run loop for a fixed time so connection callbacks can fire, and unsubscribes
 * afterwards. Each device is probed or acted on inside its callback. Handles obtained from Create
 * or Copy calls are released in finally blocks, while values borrowed from dictionaries are read
 * without release. When native enumeration yields nothing, listing and detail lookups fall back to
 * a separate device list provider.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;
using Adapters;
using ZalvaRel.Contracts.Resources;
using ZalvaRel.IosDeviceService.Contracts;
using ZalvaRel.IosDeviceService.Localization;

namespace ZalvaRel.IosDeviceService.DeviceQuery;

/// <summary>
/// Stateless apart from the process-wide load flag, so every public call runs its own subscribe,
/// pump and unsubscribe cycle; nothing is cached between calls.
/// </summary>
public sealed class AppleMobileDeviceQuery : IAppleDeviceQuery
{
    /// <summary>
    /// Guards the double-checked load in Initialize so that concurrent first calls load the
    /// libraries only once.
    /// </summary>
    private static readonly object InitLock = new();
    /// <summary>
    /// Set only after both loads succeed; if a load throws, it stays false and the next call
    /// retries.
    /// </summary>
    private static bool _nativeLibrariesLoaded;
    /// <summary>
    /// Consulted by ListDevices and ReadDevice only after native enumeration has produced no match.
    /// </summary>
    private readonly DeviceListProvider _deviceListProvider = new DeviceListProvider(null);
    private const string AppleMobileDeviceDir =
        @"C:\Program Files\Common Files\Apple\Mobile Device Support";
    private const string MobileDevicePath =
        @"C:\Program Files\Common Files\Apple\Mobile Device Support\MobileDevice.dll";
    private const string CoreFoundationPath =
        @"C:\Program Files\Common Files\Apple\Mobile Device Support\CoreFoundation.dll";
    private const uint Utf8Encoding = 0x08000100; // kCFStringEncodingUTF8
    /// <summary>
    /// Notification message code that the callbacks act on; every other message code is ignored.
    /// </summary>
    private const uint NotifyConnected = 1;
    [DllImport("MobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int AMDeviceNotificationSubscribe(DeviceNotificationCallback callback, uint unused1, uint unused2, uint unused3, out nint token);

    [DllImport("MobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int AMDeviceNotificationUnsubscribe(nint token);

    [DllImport("MobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int AMDeviceConnect(nint device);

    [DllImport("MobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int AMDeviceDisconnect(nint device);

    [DllImport("MobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int AMDeviceIsPaired(nint device);

    [DllImport("MobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int AMDeviceValidatePairing(nint device);

    [DllImport("MobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int AMDeviceStartSession(nint device);

    [DllImport("MobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int AMDeviceStopSession(nint device);

    [DllImport("MobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint AMDeviceCopyDeviceIdentifier(nint device);

    [DllImport("MobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint AMDeviceCopyValue(nint device, nint domainAndKey, nint key);

    [DllImport("MobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int AMDeviceSecureStartService(nint device, nint serviceName, nint reserved, out nint serviceConnection);

    [DllImport("MobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int AMDeviceLookupApplications(nint device, int options, out nint result);

    [DllImport("MobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int AMDServiceConnectionSendMessage(nint serviceConnection, nint message, uint format);

    [DllImport("MobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int AMDServiceConnectionReceiveMessage(nint serviceConnection, out nint message, out uint format);

    [DllImport("MobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern void AMDServiceConnectionInvalidate(nint serviceConnection);

    [DllImport("CoreFoundation.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint CFStringCreateWithCString(nint alloc, string str, uint encoding);

    [DllImport("CoreFoundation.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint CFDictionaryCreateMutable(
        nint allocator,
        int capacity,
        nint keyCallBacks,
        nint valueCallBacks);

    [DllImport("CoreFoundation.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern void CFDictionarySetValue(nint dict, nint key, nint value);

    [DllImport("CoreFoundation.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int CFStringGetLength(nint str);

    [DllImport("CoreFoundation.dll", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool CFStringGetCString(nint str, byte[] buffer, int bufferSize, uint encoding);

    [DllImport("CoreFoundation.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern void CFRelease(nint cf);

    [DllImport("CoreFoundation.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int CFRunLoopRunInMode(nint mode, double seconds, [MarshalAs(UnmanagedType.I1)] bool returnAfterSourceHandled);

    [DllImport("CoreFoundation.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern long CFDictionaryGetCount(nint dict);

    [DllImport("CoreFoundation.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern void CFDictionaryGetKeysAndValues(nint dict, nint[] keys, nint[] values);

    [DllImport("CoreFoundation.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint CFDictionaryGetValue(nint dict, nint key);

    [DllImport("CoreFoundation.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern long CFDataGetLength(nint data);

    [DllImport("CoreFoundation.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint CFDataGetBytePtr(nint data);

    /// <summary>
    /// The delegate is marshaled to a native function pointer, so the instance must stay reachable
    /// until unsubscribe; both subscribers call GC.KeepAlive for that reason.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void DeviceNotificationCallback(ref NotificationInfo info, nint context);

    /// <summary>
    /// Sequential layout, so the fields must keep this order and these sizes to match the structure
    /// the native callback passes by reference.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NotificationInfo
    {
        public nint Device;
        public uint Message;
        public nint Context;
    }

    /// <summary>
    /// Snapshot of one probed device; the nullable fields stay null unless a session could be
    /// started on the device.
    /// </summary>
    private sealed record DeviceRecord(
        string Udid,
        string DeviceName,
        string? ProductType,
        string? ProductVersion,
        string? SerialNumber,
        string? CpuArchitecture,
        string? Resolution,
        bool IsPaired,
        bool IsTrusted);

    /// <summary>
    /// Maps each native record to a summary, using the UDID as the display name when the name is
    /// blank.
    /// </summary>
    public IReadOnlyList<DeviceSummaryDto> ListDevices()
    {
        var devices = EnumerateDevices()
            .Select(device => new DeviceSummaryDto(
                device.Udid,
                string.IsNullOrWhiteSpace(device.DeviceName) ? device.Udid : device.DeviceName,
                ClientInvariantResourceRuntime.Get(1366203987),
                device.IsPaired,
                device.IsTrusted))
            .ToArray();

        // An empty native result is not returned as is: the provider's list is returned instead,
        // so callers can still get devices when the native path finds none.
        return devices.Length == 0 ? _deviceListProvider.GetConnectedDevices() : devices;
    }

    /// <summary>
    /// Looks the device up by exact ordinal UDID. It tries native enumeration first, then the
    /// provider, and finally returns a record holding only the UDID, so it never returns null for a
    /// valid argument.
    /// </summary>
    public DeviceDetailsDto ReadDevice(string udid)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(udid, StringTable.Text144());

        // Runs a full enumeration (about half a second of run loop time) even though only one
        // device is wanted.
        var device = EnumerateDevices()
            .FirstOrDefault(candidate => string.Equals(candidate.Udid, udid, StringComparison.Ordinal));
        if (device is not null)
        {
            return new DeviceDetailsDto(
                device.Udid,
                device.DeviceName,
                device.ProductType,
                device.ProductVersion,
                device.SerialNumber,
                device.CpuArchitecture,
                device.Resolution);
        }

        var deviceSummary = _deviceListProvider.GetConnectedDevices()
            .FirstOrDefault(candidate => string.Equals(candidate.Udid, udid, StringComparison.Ordinal));
        // An unknown UDID still yields a DTO carrying that UDID with every other field null,
        // rather than an exception.
        return deviceSummary is null
            ? new DeviceDetailsDto(udid, null, null, null, null, null, null)
            : new DeviceDetailsDto(deviceSummary.Udid, deviceSummary.DisplayName, null, null, null, null, null);
    }

    /// <summary>
    /// Lists installed apps on the device whose UDID matches; an absent, untrusted or unreachable
    /// device gives an empty list.
    /// </summary>
    public IReadOnlyList<AppInfoDto> ListApps(string udid)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(udid, StringTable.Text144());

        // The empty array passed last is what comes back if the device never connects within the
        // pump window.
        return WithConnectedDevice<IReadOnlyList<AppInfoDto>>(udid, deviceHandle =>
        {
            // A nonzero status or a null handle both mean no application dictionary, so no release
            // is needed on this path.
            if (AMDeviceLookupApplications(deviceHandle, 0, out var resultHandle) != 0 || resultHandle == IntPtr.Zero)
            {
                return Array.Empty<AppInfoDto>();
            }

            try
            {
                return ReadApplications(deviceHandle, resultHandle);
            }
            finally
            {
                // The app dictionary owns the keys and values that ReadApplications reads, so it
                // is released only after that call has fully returned.
                CFRelease(resultHandle);
            }
        }, Array.Empty<AppInfoDto>());
    }

    /// <summary>
    /// Collects one record per UDID from the connection notifications delivered during a 0.5 second
    /// run loop pass. It returns them sorted, or an empty list if the subscription fails.
    /// </summary>
    private static IReadOnlyList<DeviceRecord> EnumerateDevices()
    {
        Initialize();
        // Keyed by UDID with ordinal comparison; a repeated notification for the same device
        // overwrites the earlier record instead of adding a duplicate.
        var devices = new ConcurrentDictionary<string, DeviceRecord>(StringComparer.Ordinal);
        DeviceNotificationCallback? callback = null;
        IntPtr token = IntPtr.Zero;
        callback = (ref NotificationInfo info, nint _) =>
        {
            // Skips any message other than a connection, and null device handles.
            if (info.Message != NotifyConnected || info.Device == IntPtr.Zero)
            {
                return;
            }

            var deviceInfo = Probe(info.Device);
            // Probe returns null when the device has no identifier; such devices are dropped
            // rather than stored under an empty key.
            if (deviceInfo is not null && !string.IsNullOrWhiteSpace(deviceInfo.Udid))
            {
                devices[deviceInfo.Udid] = deviceInfo;
            }
        };
        // On a failed subscription the token is never used, so returning here skips the
        // unsubscribe in the finally block.
        if (AMDeviceNotificationSubscribe(callback, 0, 0, 0, out token) != 0)
        {
            return Array.Empty<DeviceRecord>();
        }

        try
        {
            var runLoopMode = CFStringCreateWithCString(IntPtr.Zero, ClientInvariantResourceRuntime.Get(1648508696), Utf8Encoding);
            try
            {
                // Callbacks are only delivered while this call pumps the current thread's run
                // loop, so every device that fails to announce itself within 0.5 seconds is
                // missed.
                CFRunLoopRunInMode(runLoopMode, 0.5, false);
            }
            finally
            {
                if (runLoopMode != IntPtr.Zero)
                {
                    CFRelease(runLoopMode);
                }
            }

            // Sorts by name case-insensitively, then by UDID ordinally; for example "iPad" sorts
            // before "iphone", and two devices both named "iPhone" are ordered by UDID.
            return devices.Values
                .OrderBy(device => device.DeviceName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(device => device.Udid, StringComparer.Ordinal)
                .ToArray();
        }
        finally
        {
            if (token != IntPtr.Zero)
            {
                AMDeviceNotificationUnsubscribe(token);
            }

            // Keeps the delegate alive past the unsubscribe so the native side never calls into a
            // collected delegate.
            GC.KeepAlive(callback);
        }
    }

    /// <summary>
    /// Connects to the device and reads its pairing state and properties. It always disconnects
    /// before returning, and stops any session it started before that.
    /// </summary>
    private static DeviceRecord? Probe(IntPtr device)
    {
        var udid = GetDeviceIdentifier(device);
        if (string.IsNullOrWhiteSpace(udid))
        {
            return null;
        }

        // A failed connect still yields a record: the UDID doubles as the name, and the device is
        // marked neither paired nor trusted.
        var connected = AMDeviceConnect(device) == 0;
        if (!connected)
        {
            return new DeviceRecord(udid, udid, null, null, null, null, null, false, false);
        }

        try
        {
            var paired = AMDeviceIsPaired(device) != 0;
            // The && short-circuits, so pairing is validated only on paired devices; trusted
            // therefore implies paired.
            var trusted = paired && AMDeviceValidatePairing(device) == 0;
            var sessionStarted = false;

            try
            {
                // A session is attempted only on trusted devices, and every property read below
                // depends on it.
                if (trusted)
                {
                    sessionStarted = AMDeviceStartSession(device) == 0;
                }

                // Without a session, all optional fields are null and the name is the UDID. With
                // one, a missing name value still falls back to the UDID.
                return new DeviceRecord(
                    udid,
                    sessionStarted ? GetDeviceValue(device, ClientInvariantResourceRuntime.Get(1393482662)) ?? udid : udid,
                    sessionStarted ? GetDeviceValue(device, ClientInvariantResourceRuntime.Get(1423920951)) : null,
                    sessionStarted ? GetDeviceValue(device, ClientInvariantResourceRuntime.Get(1661201018)) : null,
                    sessionStarted ? GetDeviceValue(device, ClientInvariantResourceRuntime.Get(1602865613)) : null,
                    sessionStarted ? GetDeviceValue(device, ClientInvariantResourceRuntime.Get(1574007953)) : null,
                    sessionStarted ? GetDeviceValue(device, ClientInvariantResourceRuntime.Get(1429474449)) : null,
                    paired,
                    trusted);
            }
            finally
            {
                // The session is stopped inside the connect block, so the order is stop session,
                // then disconnect.
                if (sessionStarted)
                {
                    AMDeviceStopSession(device);
                }
            }
        }
        finally
        {
            AMDeviceDisconnect(device);
        }
    }

    /// <summary>
    /// Waits up to one second of run loop time for the device with this UDID to connect, then runs
    /// execute on its handle inside a validated session. It returns that result, or the given
    /// fallback if the device never appears or any step fails.
    /// </summary>
    private static T WithConnectedDevice<T>(string udid, Func<IntPtr, T> execute, T fallback)
    {
        Initialize();
        DeviceNotificationCallback? callback = null;
        IntPtr token = IntPtr.Zero;
        // The lambda writes its result into the captured fallback variable, which is what the
        // method returns after the pump.
        callback = (ref NotificationInfo info, nint _) =>
        {
            if (info.Message != NotifyConnected || info.Device == IntPtr.Zero)
            {
                return;
            }

            // Notifications for other devices are ignored, as are devices whose identifier cannot
            // be read (null never equals a valid UDID).
            if (!string.Equals(GetDeviceIdentifier(info.Device), udid, StringComparison.Ordinal))
            {
                return;
            }

            if (AMDeviceConnect(info.Device) != 0)
            {
                return;
            }

            try
            {
                // Unlike Probe, this path does not check the paired flag first; a failed pairing
                // validation alone aborts the attempt.
                if (AMDeviceValidatePairing(info.Device) != 0)
                {
                    return;
                }

                var sessionStarted = AMDeviceStartSession(info.Device) == 0;
                try
                {
                    if (sessionStarted)
                    {
                        // If several matching connection notifications arrive during the window,
                        // each successful run overwrites the result, so the last one wins.
                        fallback = execute(info.Device);
                    }
                }
                finally
                {
                    if (sessionStarted)
                    {
                        AMDeviceStopSession(info.Device);
                    }
                }
            }
            finally
            {
                AMDeviceDisconnect(info.Device);
            }
        };

        // If subscribing fails, the caller's fallback is returned unchanged and execute never
        // runs.
        if (AMDeviceNotificationSubscribe(callback, 0, 0, 0, out token) != 0)
        {
            return fallback;
        }

        try
        {
            var runLoopMode = CFStringCreateWithCString(IntPtr.Zero, ClientInvariantResourceRuntime.Get(1648508696), Utf8Encoding);
            try
            {
                // One second here, against 0.5 seconds in EnumerateDevices, because an operation
                // is run on the device within this window.
                CFRunLoopRunInMode(runLoopMode, 1d, false);
            }
            finally
            {
                if (runLoopMode != IntPtr.Zero)
                {
                    CFRelease(runLoopMode);
                }
            }

            return fallback;
        }
        finally
        {
            if (token != IntPtr.Zero)
            {
                AMDeviceNotificationUnsubscribe(token);
            }

            // Same reason as in EnumerateDevices: the native side must not call a collected
            // delegate.
            GC.KeepAlive(callback);
        }
    }

    /// <summary>
    /// The identifier comes from a Copy call, so GetString takes ownership and releases it.
    /// </summary>
    private static string? GetDeviceIdentifier(nint device)
    {
        return GetString(AMDeviceCopyDeviceIdentifier(device));
    }

    /// <summary>
    /// Reads one device property by key with no domain. It returns null when the key string cannot
    /// be created or the value is absent.
    /// </summary>
    private static string? GetDeviceValue(nint device, string key)
    {
        var keyRef = CFStringCreateWithCString(IntPtr.Zero, key, Utf8Encoding);
        if (keyRef == IntPtr.Zero)
        {
            return null;
        }
        try
        {
            // The value from AMDeviceCopyValue is owned by the caller, so it is routed through
            // GetString, which releases it after reading.
            return GetString(AMDeviceCopyValue(device, IntPtr.Zero, keyRef));
        }
        finally
        {
            CFRelease(keyRef);
        }
    }

    /// <summary>
    /// Converts an owned CFString to managed text and releases it even if reading fails. A null
    /// handle yields null and nothing is released.
    /// </summary>
    private static string? GetString(nint cfString)
    {
        if (cfString == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            return ReadString(cfString);
        }
        finally
        {
            CFRelease(cfString);
        }
    }

    /// <summary>
    /// Reads a CFString without releasing it, for borrowed values. It returns empty for zero length
    /// and null if the conversion fails.
    /// </summary>
    private static string? ReadString(nint value)
    {
        if (value == IntPtr.Zero)
        {
            return null;
        }

        var length = CFStringGetLength(value);
        if (length <= 0)
        {
            return string.Empty;
        }

        // The length counts UTF-16 units, so four bytes per unit plus a terminator is enough for
        // any UTF-8 output; for example, length 5 gives a 21-byte buffer.
        var buffer = new byte[(length * 4) + 1];
        if (!CFStringGetCString(value, buffer, buffer.Length, Utf8Encoding))
        {
            return null;
        }

        // The native call writes a zero terminator, so decoding stops at the first zero byte. The
        // whole buffer is used only if no zero byte is found.
        var zeroIndex = Array.IndexOf(buffer, (byte)0);
        var count = zeroIndex >= 0 ? zeroIndex : buffer.Length;
        return Encoding.UTF8.GetString(buffer, 0, count);
    }

    /// <summary>
    /// Turns the lookup dictionary (bundle ID to info dictionary) into app DTOs sorted by display
    /// name and then bundle ID. It fetches icons over a single service connection opened once per
    /// call.
    /// </summary>
    private static IReadOnlyList<AppInfoDto> ReadApplications(nint device, nint result)
    {
        // The checked cast throws OverflowException rather than wrapping if the native count
        // exceeds int range.
        var count = checked((int)CFDictionaryGetCount(result));
        if (count <= 0)
        {
            return Array.Empty<AppInfoDto>();
        }

        // Any failure opening the icon service, including an exception, just disables icons; the
        // app list is still built.
        IntPtr pngCreateFunction = IntPtr.Zero;
        try
        {
            pngCreateFunction = ResolvePngCreate(device);
        }
        catch
        {
            pngCreateFunction = IntPtr.Zero;
        }

        // Both arrays receive borrowed pointers owned by the result dictionary, which is why
        // nothing in this loop releases keys or values.
        var keys = new nint[count];
        var values = new nint[count];
        CFDictionaryGetKeysAndValues(result, keys, values);

        var apps = new List<AppInfoDto>(count);
        for (var index = 0; index < count; index++)
        {
            // Entries whose key is not a readable, non-blank string are skipped.
            var bundleId = ReadString(keys[index]);
            if (string.IsNullOrWhiteSpace(bundleId))
            {
                continue;
            }

            var appInfo = values[index];
            // The display name tries two info keys in order and falls back to the bundle ID, so it
            // is never null.
            var displayName = GetDictionaryValue(appInfo, ClientInvariantResourceRuntime.Get(1434240948))
                ?? GetDictionaryValue(appInfo, ClientInvariantResourceRuntime.Get(1551648020))
                ?? bundleId;
            var version = GetDictionaryValue(appInfo, ClientInvariantResourceRuntime.Get(1525530848));
            var sdk = GetDictionaryValue(appInfo, ClientInvariantResourceRuntime.Get(1525944346));
            var architecture = GetDictionaryValue(appInfo, ClientInvariantResourceRuntime.Get(1683241608));
            var appType = GetDictionaryValue(appInfo, ClientInvariantResourceRuntime.Get(1382844070));
            // With no icon connection, every app gets a null icon instead of a per-app request.
            var icon = pngCreateFunction == IntPtr.Zero
                ? null
                : ReadApplicationPng(pngCreateFunction, bundleId);

            // The boolean is true only when the type value equals the resource string, ignoring
            // case; a missing type gives false. Icon bytes are sent as Base64, and the two perf
            // flags are always false here.
            apps.Add(new AppInfoDto(
                bundleId,
                displayName,
                string.Equals(appType, ClientInvariantResourceRuntime.Get(1541664808), StringComparison.OrdinalIgnoreCase),
                version,
                icon is null ? null : Convert.ToBase64String(icon),
                ExecutableName: GetDictionaryValue(appInfo, ClientInvariantResourceRuntime.Get(1419352617)),
                IsPerfSdkInstalled: false,
                IsPerfSdkInitialized: false,
                Architecture: architecture,
                Sdk: sdk));
        }

        // The icon connection is invalidated after sorting, in a finally block, so it is closed
        // even if the sort throws.
        try
        {
            return apps
            .OrderBy(app => app.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(app => app.BundleId, StringComparer.Ordinal)
            .ToArray();
        }
        finally
        {
            if (pngCreateFunction != IntPtr.Zero)
            {
                AMDServiceConnectionInvalidate(pngCreateFunction);
            }
        }
    }

    /// <summary>
    /// Looks up a string value by key in a borrowed dictionary and returns null for a null
    /// dictionary or missing key. The value is not released because Get calls do not transfer
    /// ownership.
    /// </summary>
    private static string? GetDictionaryValue(nint dictionary, string key)
    {
        if (dictionary == IntPtr.Zero)
        {
            return null;
        }

        var keyHandle = CFStringCreateWithCString(IntPtr.Zero, key, Utf8Encoding);
        if (keyHandle == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            return ReadString(CFDictionaryGetValue(dictionary, keyHandle));
        }
        finally
        {
            CFRelease(keyHandle);
        }
    }

    /// <summary>
    /// Starts the icon service named by the resource string. It returns the connection handle on
    /// status zero, otherwise zero, and always releases the name.
    /// </summary>
    private static nint ResolvePngCreate(nint device)
    {
        var serviceName = CFStringCreateWithCString(IntPtr.Zero, ClientInvariantResourceRuntime.Get(1560585393), Utf8Encoding);
        if (serviceName == IntPtr.Zero)
        {
            return IntPtr.Zero;
        }

        try
        {
            return AMDeviceSecureStartService(device, serviceName, IntPtr.Zero, out var connection) == 0
                ? connection
                : IntPtr.Zero;
        }
        finally
        {
            CFRelease(serviceName);
        }
    }

    /// <summary>
    /// Sends one request dictionary holding a command and this bundle ID over the service
    /// connection, then copies the icon bytes out of the reply. Any failed step returns null.
    /// </summary>
    private static byte[]? ReadApplicationPng(nint connection, string bundleId)
    {
        // Created with null callbacks, so the dictionary neither retains nor releases its entries;
        // each string is released on its own in the finally block.
        var options = CFDictionaryCreateMutable(IntPtr.Zero, 0, IntPtr.Zero, IntPtr.Zero);
        if (options == IntPtr.Zero)
        {
            return null;
        }

        IntPtr commandKey = IntPtr.Zero;
        IntPtr commandValue = IntPtr.Zero;
        IntPtr bundleIdKey = IntPtr.Zero;
        IntPtr bundleIdValue = IntPtr.Zero;
        IntPtr responseHandle = IntPtr.Zero;
        try
        {
            commandKey = CFStringCreateWithCString(IntPtr.Zero, ClientInvariantResourceRuntime.Get(1556105466), Utf8Encoding);
            commandValue = CFStringCreateWithCString(IntPtr.Zero, ClientInvariantResourceRuntime.Get(1602131989), Utf8Encoding);
            bundleIdKey = CFStringCreateWithCString(IntPtr.Zero, ClientInvariantResourceRuntime.Get(1452810662), Utf8Encoding);
            bundleIdValue = CFStringCreateWithCString(IntPtr.Zero, bundleId, Utf8Encoding);
            // All four strings must exist before anything is sent; any that were created are still
            // released in the finally block.
            if (commandKey == IntPtr.Zero || commandValue == IntPtr.Zero || bundleIdKey == IntPtr.Zero || bundleIdValue == IntPtr.Zero)
            {
                return null;
            }

            CFDictionarySetValue(options, commandKey, commandValue);
            CFDictionarySetValue(options, bundleIdKey, bundleIdValue);
            // The message format value is passed as is; a nonzero send status ends the request
            // with no icon.
            if (AMDServiceConnectionSendMessage(connection, options, 200) != 0)
            {
                return null;
            }

            if (AMDServiceConnectionReceiveMessage(connection, out responseHandle, out _) != 0 || responseHandle == IntPtr.Zero)
            {
                return null;
            }

            var iconDataKey = CFStringCreateWithCString(IntPtr.Zero, ClientInvariantResourceRuntime.Get(1512540968), Utf8Encoding);
            if (iconDataKey == IntPtr.Zero)
            {
                return null;
            }

            try
            {
                // The data value is borrowed from the reply, so its bytes are copied here, before
                // the finally block releases the reply.
                return CopyByteArray(CFDictionaryGetValue(responseHandle, iconDataKey));
            }
            finally
            {
                CFRelease(iconDataKey);
            }
        }
        finally
        {
            // Each handle is released only if it was created, and the options dictionary is
            // released last, unconditionally, since it was checked for null at the top.
            if (responseHandle != IntPtr.Zero)
            {
                CFRelease(responseHandle);
            }
            if (commandKey != IntPtr.Zero)
            {
                CFRelease(commandKey);
            }
            if (commandValue != IntPtr.Zero)
            {
                CFRelease(commandValue);
            }
            if (bundleIdKey != IntPtr.Zero)
            {
                CFRelease(bundleIdKey);
            }
            if (bundleIdValue != IntPtr.Zero)
            {
                CFRelease(bundleIdValue);
            }
            CFRelease(options);
        }
    }

    /// <summary>
    /// Copies a borrowed CFData into a new managed array. Null, empty or pointerless data yields
    /// null rather than an empty array.
    /// </summary>
    private static byte[]? CopyByteArray(nint data)
    {
        if (data == IntPtr.Zero)
        {
            return null;
        }

        // The checked cast throws on lengths above int range instead of truncating.
        var length = checked((int)CFDataGetLength(data));
        if (length <= 0)
        {
            return null;
        }

        var pointer = CFDataGetBytePtr(data);
        if (pointer == IntPtr.Zero)
        {
            return null;
        }

        var buffer = new byte[length];
        Marshal.Copy(pointer, buffer, 0, length);
        return buffer;
    }

    /// <summary>
    /// Loads the two native libraries once per process, using a double-checked lock. It runs at the
    /// start of both notification paths, before any native call in them.
    /// </summary>
    private static void Initialize()
    {
        if (_nativeLibrariesLoaded)
        {
            return;
        }

        lock (InitLock)
        {
            if (_nativeLibrariesLoaded)
            {
                return;
            }

            // If either load throws, the flag stays false and the exception reaches the caller, so
            // the next call tries both loads again.
            NativeLibrary.Load(StringTable.Text187());
            NativeLibrary.Load(StringTable.Text188());
            _nativeLibrariesLoaded = true;
        }
    }
}
