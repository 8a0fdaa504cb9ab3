using System.Collections.Generic;
using System.Text.Json.Serialization;
using ZalvaRel.Desktop;
using SessionExport;

namespace JsonContexts
{
    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true)]
    [JsonSerializable(typeof(QuotaSummaryResponse2))]
    [JsonSerializable(typeof(StartAdmissionRequest))]
    [JsonSerializable(typeof(AdmissionLease))]
    [JsonSerializable(typeof(ConcurrencyRejection))]
    [JsonSerializable(typeof(QuotaActivation))]
    [JsonSerializable(typeof(QuotaEnvelope))]
    [JsonSerializable(typeof(SessionUploadRequest))]
    [JsonSerializable(typeof(UploadRecord))]
    [JsonSerializable(typeof(NamedItem))]
    [JsonSerializable(typeof(ApiKeyRecord))]
    [JsonSerializable(typeof(ApiKeyRecord[]))]
    [JsonSerializable(typeof(ProductEventsBatchUpload))]
    [JsonSerializable(typeof(ProductEventUpload))]
    [JsonSerializable(typeof(Dictionary<string, string>))]
    [JsonSerializable(typeof(ClientUpdatePolicyPayload))]
    internal sealed partial class AppJsonContext : JsonSerializerContext
    {
    }
}
