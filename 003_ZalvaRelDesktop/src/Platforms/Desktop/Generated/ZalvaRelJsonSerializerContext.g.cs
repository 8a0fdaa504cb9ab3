namespace JsonContexts
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::SessionExport.QuotaSummaryResponse2), TypeInfoPropertyName = "QuotaSummaryResponse")]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::SessionExport.StartAdmissionRequest), TypeInfoPropertyName = "SamplingAdmissionStartRequest")]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::SessionExport.AdmissionLease), TypeInfoPropertyName = "SamplingAdmissionStartResponse")]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::SessionExport.ConcurrencyRejection), TypeInfoPropertyName = "SamplingAdmissionCapacityFullResponse")]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::SessionExport.QuotaActivation), TypeInfoPropertyName = "SamplingAdmissionHeartbeatRequest")]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::SessionExport.QuotaEnvelope), TypeInfoPropertyName = "SamplingAdmissionHeartbeatResponse")]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::SessionExport.SessionUploadRequest), TypeInfoPropertyName = "SavedSessionUploadRequest")]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::SessionExport.UploadRecord), TypeInfoPropertyName = "SavedSessionUploadResponse")]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::JsonContexts.NamedItem), TypeInfoPropertyName = "McpKeyCreateRequest")]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::JsonContexts.ApiKeyRecord), TypeInfoPropertyName = "McpKeyResponse")]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::JsonContexts.ApiKeyRecord[]), TypeInfoPropertyName = "McpKeyResponseArray")]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::ZalvaRel.Desktop.ProductEventsBatchUpload))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::ZalvaRel.Desktop.ProductEventUpload))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.Dictionary<string, string>))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::ZalvaRel.Desktop.ClientUpdatePolicyPayload))]
    internal sealed partial class AppJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
