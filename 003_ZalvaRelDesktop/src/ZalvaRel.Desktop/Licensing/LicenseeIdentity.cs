/*
 * Supplies one GUID per installation, stored in a file under the local application data folder and
 * cached in memory. The first call reads and parses the file, or writes a fresh GUID when the file
 * is missing or its content is unusable. Later calls return the cached value. Any exception during
 * this work yields a random GUID that is cached for the process only.
 */
using System.IO;
using ZalvaRel.Contracts.Resources;

namespace SessionExport;

internal static class DeviceIdentity
{
    /// <summary>
    /// Holding the lock for the whole lookup means concurrent first calls read or create the file
    /// only once and all get the same id.
    /// </summary>
    private static readonly object SyncRoot = new();
    private static Guid? _cachedInstallationId;

    public static Guid GetInstallationId()
    {
        lock (SyncRoot)
        {
            if (_cachedInstallationId is not null)
            {
                return _cachedInstallationId.Value;
            }

            string idPath = GetInstallationFilePath();

            try
            {
                if (File.Exists(idPath))
                {
                    string text = File.ReadAllText(idPath).Trim();
                    // Unparsable text and Guid.Empty are both rejected, and the file is then
                    // overwritten with a new GUID.
                    if (Guid.TryParse(text, out Guid parsed) && parsed != Guid.Empty)
                    {
                        _cachedInstallationId = parsed;
                        return parsed;
                    }
                }

                // The parent folders are created first, because WriteAllText fails if the
                // directory does not exist.
                Directory.CreateDirectory(Path.GetDirectoryName(idPath)!);
                Guid created = Guid.NewGuid();
                File.WriteAllText(
                    idPath,
                    created.ToString(ClientInvariantResourceRuntime.Get(1603772886)));
                _cachedInstallationId = created;
                return created;
            }
            catch
            {
                // The fallback is never written to disk, so a later process can get a different id
                // unless the file becomes usable.
                Guid fallback = Guid.NewGuid();
                _cachedInstallationId = fallback;
                return fallback;
            }
        }
    }

    internal static string GetInstallationFilePath()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            ClientInvariantResourceRuntime.Get(1576470606),
            ClientInvariantResourceRuntime.Get(1380645924),
            ClientInvariantResourceRuntime.Get(1470338159));
    }
}
