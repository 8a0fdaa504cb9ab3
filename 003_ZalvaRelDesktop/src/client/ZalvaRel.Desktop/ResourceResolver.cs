/*
 * Maps display text to a localizer resource id and back again. If the id is null or its lookup
 * gives empty text, the caller's fallback string is returned instead.
 */
using ZalvaRel.Contracts.Resources;

namespace JsonContexts;

internal static class ResourceResolver
{
    public static int? ResolveResourceId(string text, string? kind = null)
    {
        return Localizer.Service.TryGetResourceId(text, ClientInvariantResourceRuntime.Get(1665862251), kind);
    }

    public static string ResolveText(int? resourceId, string fallback)
    {
        if (resourceId is int id)
        {
            var text = Localizer.Service.Get(id);
            if (!string.IsNullOrEmpty(text))
            {
                return text;
            }
        }

        return fallback;
    }

    public static string Localize(string text, string? kind = null)
    {
        return ResolveText(ResolveResourceId(text, kind), text);
    }
}
