/*
 * Defines the shapes of product analytics events and of the batch that uploads them. Each batch
 * carries its session id, client version, locale, installation id and the ordered list of events.
 */
using System.Reflection;

namespace ZalvaRel.Desktop;

[Obfuscation(ApplyToMembers = true, Exclude = true)]
internal sealed record ProductEventUpload(
    Guid EventId,
    string EventName,
    DateTimeOffset OccurredAt,
    Guid? FlowId,
    IReadOnlyDictionary<string, string> Properties,
    ushort SchemaVersion);

[Obfuscation(ApplyToMembers = true, Exclude = true)]
internal sealed record ProductEventsBatchUpload(
    Guid AnalyticsSessionId,
    string ClientVersion,
    string Locale,
    IReadOnlyList<ProductEventUpload> Events,
    Guid InstallationId);
