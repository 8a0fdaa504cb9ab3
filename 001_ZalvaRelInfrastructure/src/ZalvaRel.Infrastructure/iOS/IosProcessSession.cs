/*
 * Framed byte I/O with an iOS process session, plus the Unix-millisecond time of the last read
 * line, exit state and standard error.
 */
namespace ZalvaRel.Infrastructure.iOS;

public interface IIosProcessSession : IDisposable
{
    byte[] ReadFrame();

    void WriteFrame(byte[] payload);

    long? LastLineReadUnixMs { get; }

    bool HasExited { get; }

    int? ExitCode { get; }

    string StandardError { get; }
}
