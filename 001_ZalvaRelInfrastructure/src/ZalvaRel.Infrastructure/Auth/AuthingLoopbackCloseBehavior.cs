/*
 * Whether loopback auth closes immediately or waits for a signal from the app.
 */
namespace ZalvaRel.Infrastructure.Auth;

public enum AuthingLoopbackCloseBehavior
{
    Immediate,
    WaitForAppSignal,
}
