/*
 * Contract for running one adb command from argument tokens, bounded by a timeout, a cancellation
 * token, or neither.
 */
namespace ZalvaRel.Infrastructure.Android.Adb;

public interface IAdbCommandRunner
{
    CommandResult Run(TimeSpan timeout, params string[] argumentTokens);

    CommandResult Run(CancellationToken cancellationToken, params string[] argumentTokens);

    CommandResult Run(params string[] argumentTokens);
}
