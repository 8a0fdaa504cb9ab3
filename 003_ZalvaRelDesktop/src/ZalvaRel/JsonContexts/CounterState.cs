/*
 * Five counter states numbered 0 to 4; Idle is the default zero value.
 */
namespace JsonContexts;

internal enum CounterState
{
    Idle = 0,
    Active = 1,
    Paused = 2,
    Stopped = 3,
    Failed = 4
}
