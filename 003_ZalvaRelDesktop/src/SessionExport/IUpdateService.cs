/*
 * Defines release channel kinds and an update contract exposing the current version, feedback
 * channels, an async update check and a refresh.
 */
namespace SessionExport;

internal enum ChannelKind
{
    Stable,
    Preview
}

internal interface IUpdateService
{
    string CurrentVersion { get; }
    FeedbackChannelInfo FeedbackChannels { get; }
    System.Threading.Tasks.Task<UpdateCheckResult> CheckForUpdatesAsync(System.Threading.CancellationToken cancellationToken);
    void Refresh();
}
