/*
 * Carries the save dialog's chosen path, export format and upload-after-save flag to the caller.
 */
using ZalvaRel.Desktop;

namespace SessionExport;

internal sealed record SaveRequest(
    string FilePath,
    SessionExportFormat Format,
    bool UploadAfterSave);
