/*
 * Turns a payload or a SampleNotification into one JSONL record by appending a catalog terminator
 * string. The typed overload rejects null and serializes with the default JsonSerializer options.
 */
using System.Text.Json;
using ZalvaRel.Contracts.Messages;
using ZalvaRel.Contracts.Resources;

namespace ZalvaRel.Infrastructure.Storage;

public static class JsonlSessionWriter
{
    // 纯字符串重载保留给“尚未结构化”的写入调用方；
    // 已经拿到 SampleNotification 的调用方应走强类型重载。
    public static string ToLine(string payload)
    {
        return payload + ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1619678381);
    }

    // 强类型重载把 SampleNotification 直接序列化为一行 JSONL。
    public static string ToLine(SampleNotification notification)
    {
        ArgumentNullException.ThrowIfNull(notification);
        return ToLine(JsonSerializer.Serialize(notification));
    }
}
