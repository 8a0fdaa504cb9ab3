using System;
using System.Text.Json.Serialization;

namespace SessionExport
{
    /// <param name="Status">The normalized update state.</param>
    /// <param name="CurrentVersion">The running desktop client version.</param>
    /// <param name="Update">The desktop update policy when one can be resolved.</param>
    internal sealed record UpdateCheckResult(
        ChannelKind Status,
        string CurrentVersion,
        UpdateInfo? Update);

    /// <param name="Version">The desktop client version.</param>
    /// <param name="DisplayVersion">The user-facing version string.</param>
    /// <param name="ForceUpdate">Whether the update is mandatory.</param>
    /// <param name="DownloadPageUri">The download page for the update.</param>
    internal sealed record UpdateInfo(Version Version, string DisplayVersion, bool ForceUpdate, Uri? DownloadPageUri);

    /// <param name="WeChatGroupQrCodeUri">The optional QR code image URI of the WeChat group.</param>
    /// <param name="QqGroup">The optional QQ group number.</param>
    internal sealed record FeedbackChannelInfo(Uri? WeChatGroupQrCodeUri, string? QqGroup)
    {
        /// <summary>
        /// Shared instance for a policy that carries no feedback channels; both fields are null.
        /// </summary>
        public static FeedbackChannelInfo Empty { get; } = new(null, null);
    }
}

namespace ZalvaRel.Desktop
{
#pragma warning disable IDE1006
    [System.Reflection.Obfuscation(ApplyToMembers = true, Exclude = true)]
    internal sealed class ClientUpdatePolicyPayload
    {
        /// <summary>
        /// Property names here fix the JSON keys, so renaming a C# property does not change the
        /// wire format.
        /// </summary>
        [JsonPropertyName("LatestVersion")]
        public string? LatestVersion { get; init; }

        /// <summary>
        /// Stays false when the key is absent, so a missing flag never forces an update.
        /// </summary>
        [JsonPropertyName("ForceUpdate")]
        public bool ForceUpdate { get; init; }

        /// <summary>
        /// Kept as a raw string; an absent key leaves it null.
        /// </summary>
        [JsonPropertyName("WeChatGroupQrCodeUrl")]
        public string? WeChatGroupQrCodeUrl { get; init; }

        [JsonPropertyName("QqGroup")]
        public string? QqGroup { get; init; }
    }
#pragma warning restore IDE1006
}
