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
    Failed
}
