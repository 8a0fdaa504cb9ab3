/*
 * Immutable API key data whose DisplayName fills one of two localized templates with Name and Key,
 * choosing the template by IsEnabled.
 */
using System;

namespace JsonContexts
{
    internal sealed record ApiKeyEntry(
        Guid Id,
        string Name,
        string Key,
        bool IsEnabled,
        DateTimeOffset CreatedAt,
        DateTimeOffset? LastUsedAt
    )
    {
        public string DisplayName
        {
            get
            {
                // Both branches pass Name then Key; only the resource id differs, so a new
                // argument must be added to both calls.
                return IsEnabled ? Localizer.Service.Format(
                        224258884,
                        Name,
                        Key
                    ) : Localizer.Service.Format(
                        244677841,
                        Name,
                        Key
                    );
            }
        }
    }
}
