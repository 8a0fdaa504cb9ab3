/*
 * Holds the same six API key fields as ApiKeyEntry, without display formatting.
 */
using System;

namespace JsonContexts
{
    internal sealed record ApiKeyRecord(
        Guid Id,
        string Name,
        string Key,
        bool IsEnabled,
        DateTimeOffset CreatedAt,
        DateTimeOffset? LastUsedAt
    );
}
