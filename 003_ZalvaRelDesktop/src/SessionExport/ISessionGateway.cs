/*
 * Declares asynchronous, cancellable session operations, each taking an AuthenticatedSession: a
 * lookup by name that yields an AdmissionDecision, a data fetch by Guid that yields a
 * LeaseCheckResult, and a removal by Guid.
 */
using ZalvaRel.Infrastructure.Auth;
namespace SessionExport;
internal interface ISessionGateway
{
    System.Threading.Tasks.Task<AdmissionDecision> GetSessionByNameAsync(
        AuthenticatedSession session, string name, System.Threading.CancellationToken cancellationToken);
    System.Threading.Tasks.Task<LeaseCheckResult> GetSessionDataAsync(
        AuthenticatedSession session, global::System.Guid sessionId, bool includeDetails,
        System.Threading.CancellationToken cancellationToken);
    System.Threading.Tasks.Task RemoveSessionAsync(
        AuthenticatedSession session, global::System.Guid sessionId, System.Threading.CancellationToken cancellationToken);
}
