/*
 * Holds the main window's status, message, title and file-naming texts as compile-time string
 * constants.
 */
namespace ZalvaRel.Client.Resources;

// Fixed texts of the main window's save and account parts.
internal static class MainWindowText
{
    public const string FlushingStatus = "Flushing samples...";
    public const string NoSampleDataSavedMessage = "There is no sample data to save.";
    public const string SaveTitle = "Save";
    public const string DefaultRecordingPrefix = "recording";
    /// <summary>
    /// Two composite-format slots joined by an underscore; FileTimestampFormat uses HH, a 24-hour
    /// clock.
    /// </summary>
    public const string AutomaticRecordingFileNameFormat = "{0}_{1}";
    public const string FileTimestampFormat = "yyyyMMdd_HHmmss";
    public const string DefaultAvatarLetter = "U";
}
