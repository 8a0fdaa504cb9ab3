/*
 * Wraps any payload with a string kind, serialized to JSON as "kind" and "payload".
 */
using System.Text.Json.Serialization;

namespace ZalvaRel.Contracts.Messages;

public sealed record AgentEnvelope<TPayload>(
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("payload")] TPayload Payload);
