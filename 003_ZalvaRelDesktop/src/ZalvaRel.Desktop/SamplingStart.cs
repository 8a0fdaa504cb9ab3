using JsonContexts;
using SessionExport;
using ZalvaRel.Application.Sessions;
using ZalvaRel.Infrastructure.Auth;

namespace ZalvaRel.Desktop;

internal enum SamplingStartStage
{
    NotEntitled,
    AdmissionRefused,
    StartFailed,
    HandshakeFailed,
    Started
}

/// <summary>
/// The sampling start in its fixed order: the entitlement check, the admission lease, the iOS handshake gate, then
/// the session start, all under one cancellation (the session timeout). A refused step ends the start there; once the
/// lease is held, a start that does not reach sampling gives it back.
/// </summary>
internal static class SamplingStart
{
    public static async Task<(SamplingStartStage Stage, AdmissionDecision? Admission, SessionStartAttempt? Attempt)> RunAsync(
        Func<Task<bool>> checkEntitlement,
        AdmissionLeaseClient admission,
        AuthenticatedSession session,
        string clientSessionId,
        GpuSampleAggregator? iosHandshakeGate,
        SamplingSelection selection,
        Func<CancellationToken, SessionStartAttempt> startSession,
        CancellationToken cancellationToken)
    {
        if (!await checkEntitlement())
        {
            return (SamplingStartStage.NotEntitled, null, null);
        }

        AdmissionDecision decision = await admission.AcquireAdmissionAsync(session, clientSessionId, cancellationToken);
        if (!decision.Accepted)
        {
            return (SamplingStartStage.AdmissionRefused, decision, null);
        }

        try
        {
            iosHandshakeGate?.Reset(selection);
            iosHandshakeGate?.Arm();
            SessionStartAttempt attempt = await Task.Run(() => startSession(cancellationToken), cancellationToken);
            SamplingStartStage stage = !attempt.Result.IsSuccess || attempt.Handle is null
                ? SamplingStartStage.StartFailed
                : iosHandshakeGate is null || await iosHandshakeGate.WaitForStartAsync(cancellationToken)
                    ? SamplingStartStage.Started
                    : SamplingStartStage.HandshakeFailed;
            if (stage != SamplingStartStage.Started)
            {
                await admission.ReleaseAdmissionAsync(CancellationToken.None);
            }

            return (stage, decision, attempt);
        }
        catch
        {
            iosHandshakeGate?.CancelPending();
            await admission.ReleaseAdmissionAsync(CancellationToken.None);
            throw;
        }
    }
}
