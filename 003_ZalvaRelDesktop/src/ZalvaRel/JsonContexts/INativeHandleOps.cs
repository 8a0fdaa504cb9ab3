/*
 * Declares operations on native handles held as nint: checking validity, opening, allocating,
 * duplicating, locking and closing them, plus reading error codes and formatting them as text.
 */
namespace JsonContexts;

internal interface INativeHandleOps
{
    bool IsValidHandle(nint handle);
    bool IsOpen();
    nint OpenHandle(uint access, nint source);
    bool IsClosed();
    nint GetHandle();
    uint QueryFlags(nint handle, out uint flags);
    nint AllocateHandle(uint flags, nuint size);
    nint CloseHandle(nint handle);
    bool TryLockHandle(nint handle);
    nint DuplicateHandle(nint handle);
    int GetErrorCode();
    string FormatError(int errorCode, uint flags);
}
