/*
 * Lists two main-window exit reasons; None is the default zero value.
 */
namespace ZalvaRel.Desktop;

public enum MainWindowExitReason
{
    None,
    Logout
}
