/*
 * Starts a shell command on a device as a disposable session that reads and writes lines and
 * exposes exit state and standard error.
 */
namespace ZalvaRel.Infrastructure.Android.Adb;

public interface IAdbProcessSession : IDisposable
{
    string ReadLine();

    void WriteLine(string line);

    bool HasExited { get; }

    int? ExitCode { get; }

    string StandardError { get; }
}

public interface IAdbProcessSessionFactory
{
    IAdbProcessSession StartShell(string deviceSerial, string shellCommand);
}
