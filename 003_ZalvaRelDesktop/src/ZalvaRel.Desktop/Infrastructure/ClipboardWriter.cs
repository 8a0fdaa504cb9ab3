/*
 * Puts a string on the Windows clipboard as Unicode text through Win32 calls and returns an error
 * message instead of throwing. The public overload passes the real native calls and a sleeping
 * wait into the internal overload, which takes both as parameters. The sequence is: open the
 * clipboard with retries, empty it, copy the text into a movable global memory block, hand that
 * block to the clipboard, and close the clipboard. If opening keeps failing, the message names the
 * process holding the clipboard when that process can be found.
 */
namespace JsonContexts;

using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

/// <summary>
/// Writes Unicode text to the Windows clipboard, retrying while the clipboard is held elsewhere.
/// </summary>
internal static class ClipboardWriter
{
    private const uint CF_UNICODETEXT = 0x000D;
    private const uint GMEM_MOVEABLE = 0x0002;
    /// <summary>
    /// Six attempts with 40 ms between them means five waits, so at most about 200 ms of sleeping
    /// before giving up.
    /// </summary>
    private const int maximumAttemptCount = 6;
    private static readonly TimeSpan retryDelay = TimeSpan.FromMilliseconds(40);

    public static bool TrySetClipboardText(
        nint windowHandle,
        string text,
        out string errorMessage)
        => TrySetClipboardText(windowHandle, text, out errorMessage, NativeClipboardApi.Instance, WaitBeforeRetry);

    internal static bool TrySetClipboardText(
        nint windowHandle,
        string text,
        out string errorMessage,
        INativeHandleOps nativeOps,
        Action<TimeSpan> wait)
    {
        int lastError;
        // Nothing needs closing when opening fails, so this returns before the try block.
        if (!TryOpenClipboard(windowHandle, nativeOps, wait, out lastError))
        {
            errorMessage = DescribeOpenFailure(lastError, nativeOps);
            return false;
        }

        // Tracks memory still owned by this method. The finally block frees it unless the
        // clipboard has taken it.
        nint memory = nint.Zero;
        try
        {
            // In the native implementation IsOpen calls EmptyClipboard, which must succeed before
            // new data is set.
            if (!nativeOps.IsOpen())
            {
                errorMessage = Localizer.Service.Get(337432804) + nativeOps.GetErrorCode().ToString();
                return false;
            }

            // The format needs a null-terminated UTF-16 string. For example, "ab" becomes 3
            // characters, which is 6 bytes.
            var bytes = Encoding.Unicode.GetBytes(
                text + "\0");
            memory = nativeOps.AllocateHandle(GMEM_MOVEABLE, (nuint)bytes.Length);
            if (memory == nint.Zero)
            {
                errorMessage = Localizer.Service.Get(459434465) + nativeOps.GetErrorCode().ToString();
                return false;
            }

            // In the native implementation CloseHandle calls GlobalLock, which returns a pointer
            // into the movable block for the copy.
            var locked = nativeOps.CloseHandle(memory);
            if (locked == nint.Zero)
            {
                errorMessage = Localizer.Service.Get(344835364) + nativeOps.GetErrorCode().ToString();
                return false;
            }

            try
            {
                Marshal.Copy(bytes, 0, locked, bytes.Length);
            }
            finally
            {
                // TryLockHandle calls GlobalUnlock and runs even if the copy throws. Its result is
                // ignored.
                _ = nativeOps.TryLockHandle(memory);
            }

            // OpenHandle calls SetClipboardData. After it succeeds, the clipboard owns the block.
            if (nativeOps.OpenHandle(CF_UNICODETEXT, memory) == nint.Zero)
            {
                errorMessage = Localizer.Service.Get(498091536) + nativeOps.GetErrorCode().ToString();
                return false;
            }

            // Clearing the local stops the finally block from freeing memory the system now owns.
            memory = nint.Zero;
            errorMessage = string.Empty;
            return true;
        }
        finally
        {
            // On every failure after allocation, DuplicateHandle (GlobalFree) releases the block.
            if (memory != nint.Zero)
            {
                _ = nativeOps.DuplicateHandle(memory);
            }

            // IsClosed calls CloseClipboard and runs on every path once the clipboard was opened,
            // including the early returns.
            _ = nativeOps.IsClosed();
        }
    }

    /// <summary>
    /// Calls OpenClipboard up to maximumAttemptCount times. It records the last Win32 error after
    /// each failure and waits between attempts, but not after the last one.
    /// </summary>
    private static bool TryOpenClipboard(
        nint windowHandle,
        INativeHandleOps nativeOps,
        Action<TimeSpan> wait,
        out int lastError)
    {
        lastError = 0;
        for (var attempt = 0; attempt < maximumAttemptCount; attempt++)
        {
            if (nativeOps.IsValidHandle(windowHandle))
            {
                return true;
            }

            lastError = nativeOps.GetErrorCode();
            if (attempt < maximumAttemptCount - 1)
            {
                wait(retryDelay);
            }
        }

        return false;
    }

    private static string DescribeOpenFailure(
        int lastError,
        INativeHandleOps nativeOps)
    {
        // Looks up the window holding the clipboard open. If there is none, or no process id comes
        // back, only the error code is reported.
        var ownerWindow = nativeOps.GetHandle();
        if (ownerWindow == nint.Zero)
        {
            return Localizer.Service.Get(494233309) + lastError.ToString();
        }

        _ = nativeOps.QueryFlags(ownerWindow, out var processId);
        if (processId == 0)
        {
            return Localizer.Service.Get(494233309) + lastError.ToString();
        }

        return nativeOps.FormatError(lastError, processId);
    }

    /// <summary>
    /// Non-positive delays skip the sleep entirely.
    /// </summary>
    private static void WaitBeforeRetry(
        TimeSpan delay)
    {
        if (delay > TimeSpan.Zero)
        {
            Thread.Sleep(delay);
        }
    }

    private sealed class NativeClipboardApi : INativeHandleOps
    {
        public static NativeClipboardApi Instance { get; } = new();

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool OpenClipboard(nint windowHandle);

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool EmptyClipboard();

        [DllImport("user32.dll", SetLastError = true)]
        private static extern nint SetClipboardData(uint format, nint memory);

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool CloseClipboard();

        [DllImport("user32.dll", SetLastError = true)]
        private static extern nint GetOpenClipboardWindow();

        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint GetWindowThreadProcessId(
            nint windowHandle,
            out uint processId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern nint GlobalAlloc(uint flags, nuint byteCount);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern nint GlobalLock(nint memory);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GlobalUnlock(nint memory);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern nint GlobalFree(nint memory);

        public bool IsValidHandle(nint windowHandle) => OpenClipboard(windowHandle);

        public bool IsOpen() => EmptyClipboard();

        public nint OpenHandle(uint format, nint memory) => SetClipboardData(format, memory);

        public bool IsClosed() => CloseClipboard();

        public nint GetHandle() => GetOpenClipboardWindow();

        public uint QueryFlags(nint windowHandle, out uint processId)
            => GetWindowThreadProcessId(windowHandle, out processId);

        public nint AllocateHandle(uint flags, nuint byteCount)
            => GlobalAlloc(flags, byteCount);

        public nint CloseHandle(nint memory) => GlobalLock(memory);

        public bool TryLockHandle(nint memory) => GlobalUnlock(memory);

        public nint DuplicateHandle(nint memory) => GlobalFree(memory);

        public int GetErrorCode() => Marshal.GetLastWin32Error();

        /// <summary>
        /// The checked cast throws for ids above int.MaxValue. That case, and a missing or exited
        /// process, fall back to a message with the id alone.
        /// </summary>
        public string FormatError(int errorCode, uint processId)
        {
            try
            {
                using var process = Process.GetProcessById(checked((int)processId));
                return Localizer.Service.Format(100560038, process.ProcessName, processId);
            }
            catch
            {
                return Localizer.Service.Format(207534356, processId);
            }
        }
    }

    public delegate uint WindowProcessIdQuery(
        nint hwnd,
        out uint lpdwProcessId);
}
