/*
 * Gives automation callers control of sessions by forwarding each call unchanged. Start and stop
 * go through the use cases, scene names and export packages through the store, and continuous
 * screenshots and the active-session flag through the runner. The facade keeps no state of its
 * own, so State and HasActiveSession show whatever the host's platform callbacks last wrote.
 */
using ZalvaRel.Application.Sessions;
using ZalvaRel.Contracts.Sessions;

namespace ZalvaRel.Automation;

public sealed class ZalvaRelCollectionFacade
{
    private readonly SessionStore _sessionStore;
    private readonly SessionRunner _sessionRunner;
    private readonly StartSessionUseCase _startSession;
    private readonly StopSessionUseCase _stopSession;

    /// <summary>
    /// The constructor is internal, so callers outside this assembly get this facade only from the
    /// host.
    /// </summary>
    internal ZalvaRelCollectionFacade(
        SessionStore sessionStore,
        SessionRunner sessionRunner,
        StartSessionUseCase startSession,
        StopSessionUseCase stopSession)
    {
        _sessionStore = sessionStore;
        _sessionRunner = sessionRunner;
        _startSession = startSession;
        _stopSession = stopSession;
    }

    public SessionState State => _sessionStore.State;

    public bool HasActiveSession => _sessionRunner.HasActiveSession;

    public void Start(SessionStartOptions options, CancellationToken cancellationToken = default)
    {
        _startSession.Execute(options, cancellationToken);
    }

    public void SetSceneName(string sceneName)
    {
        _sessionStore.SetSceneName(sceneName);
    }

    public void StartContinuousScreenshots()
    {
        _sessionRunner.StartContinuousScreenshots();
    }

    public void StopContinuousScreenshots()
    {
        _sessionRunner.StopContinuousScreenshots();
    }

    public void Stop()
    {
        _stopSession.Execute();
    }

    public SessionExportPackage CreateExportPackage()
    {
        return _sessionStore.CreateExportPackage();
    }
}
