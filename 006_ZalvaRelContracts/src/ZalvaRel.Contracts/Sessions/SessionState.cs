/*
 * Lists session states; the last six names alias earlier states and share their values.
 */
namespace ZalvaRel.Contracts.Sessions;

public enum SessionState
{
    Stopped,
    Starting,
    Deploying,
    Handshaking,
    Sampling,
    Running,
    Degraded,
    Failed,
    Idle = Stopped,
    Connecting = Starting,
    Preparing = Deploying,
    Streaming = Running,
    Recovering = Degraded,
    Error = Failed
}
