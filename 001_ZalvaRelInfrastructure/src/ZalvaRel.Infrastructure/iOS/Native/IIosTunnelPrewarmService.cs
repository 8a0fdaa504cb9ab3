/*
 * Prewarms a device tunnel for the given UDID and reports the result.
 */
using ZalvaRel.Infrastructure.iOS.Transport;

namespace ZalvaRel.Infrastructure.iOS.Native;

public interface IIosTunnelPrewarmService
{
    IosTunnelPrewarmResult Prewarm(string udid);
}
