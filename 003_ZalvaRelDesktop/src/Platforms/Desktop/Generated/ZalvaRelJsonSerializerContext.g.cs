namespace JsonContexts
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::SessionExport.QuotaSummaryResponse2))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::SessionExport.StartAdmissionRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::SessionExport.AdmissionLease))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::SessionExport.ConcurrencyRejection))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::SessionExport.QuotaActivation))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::SessionExport.QuotaEnvelope))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::SessionExport.SessionUploadRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::SessionExport.UploadRecord))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::JsonContexts.NamedItem))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::JsonContexts.ApiKeyRecord))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::JsonContexts.ApiKeyRecord[]))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::ZalvaRel.Desktop.ProductEventsBatchUpload))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::ZalvaRel.Desktop.ProductEventUpload))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.Dictionary<string, string>))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::ZalvaRel.Desktop.ClientUpdatePolicyPayload))]
    internal sealed partial class AppJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
