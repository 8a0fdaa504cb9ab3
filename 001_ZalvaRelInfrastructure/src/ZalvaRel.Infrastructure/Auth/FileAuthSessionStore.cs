/*
 * Persists one authenticated session as a camel-cased JSON file, with the refresh token stored
 * only in the form the secret protector returns. Logout is made durable by a tombstone file next
 * to the session file. ClearAsync writes the tombstone first and then tries to delete the session
 * file. While the tombstone exists, LoadAsync returns null and retries the deletion instead of
 * reading the file. SaveAsync removes the tombstone so a new session becomes loadable again. Each
 * step appends a best-effort line to a debug log under the local application data folder.
 */
using System.IO;
using System.Globalization;
using System.Text.Json;
using ZalvaRel.Contracts.Resources;

namespace ZalvaRel.Infrastructure.Auth;

public sealed class FileAuthSessionStore : IAuthSessionStore
{
    private static readonly string DebugLogFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        ClientInvariantResourceRuntime.Get(1576470606),
        ClientInvariantResourceRuntime.Get(1578228739),
        ClientInvariantResourceRuntime.Get(1661931380));

    /// <summary>
    /// With these options deserialization is case-sensitive. Changing the naming policy would leave
    /// the properties of existing files unmatched, and LoadAsync would then return null for them.
    /// </summary>
    private static readonly JsonSerializerOptions JsonSerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    /// <summary>
    /// The delete loop runs attempts 0 through 10: up to 11 tries with 100 ms waits between them,
    /// about one second of waiting before it gives up.
    /// </summary>
    private const int DeleteRetryLimit = 10;
    private static readonly TimeSpan DeleteRetryDelay = TimeSpan.FromMilliseconds(100);
    private readonly string _sessionFilePath;
    private readonly string _tombstoneFilePath;
    private readonly ISecretProtector _secretProtector;

    public FileAuthSessionStore(string sessionFilePath, ISecretProtector secretProtector)
    {
        _sessionFilePath = sessionFilePath ?? throw new ArgumentNullException(nameof(sessionFilePath));
        _tombstoneFilePath = _sessionFilePath + ClientInvariantResourceRuntime.Get(1524045429);
        _secretProtector = secretProtector ?? throw new ArgumentNullException(nameof(secretProtector));
    }

    public async Task<PersistedAuthSession?> LoadAsync(CancellationToken cancellationToken)
    {
        // A tombstone marks a logout that may not have finished. The session file is never read in
        // this branch, and the tombstone is removed only after the session file is confirmed gone.
        if (File.Exists(_tombstoneFilePath))
        {
            AppendDebugLog(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1615846293), _sessionFilePath));
            if (await TryDeleteSessionFileAsync(cancellationToken))
            {
                TryDeleteTombstoneFile();
            }
            return null;
        }

        if (!File.Exists(_sessionFilePath))
        {
            TryDeleteTombstoneFile();
            return null;
        }

        // Sharing read, write and delete lets ClearAsync or SaveAsync act on the file while a load
        // holds it open.
        await using var stream = new FileStream(_sessionFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var payload = await JsonSerializer.DeserializeAsync<SessionFileRecord>(stream, JsonSerializerOptions, cancellationToken);
        // A missing or blank base URL, identifier or protected token counts as no session.
        // DisplayName is not checked.
        if (payload is null
            || string.IsNullOrWhiteSpace(payload.ServerApiBaseUrl)
            || string.IsNullOrWhiteSpace(payload.Identifier)
            || string.IsNullOrWhiteSpace(payload.ProtectedRefreshToken))
        {
            return null;
        }

        return new PersistedAuthSession(
            payload.ServerApiBaseUrl,
            payload.Identifier,
            payload.DisplayName,
            payload.ProtectedRefreshToken,
            payload.RefreshTokenExpiresAtUtc,
            payload.SavedAtUtc);
    }

    public async Task SaveAsync(PersistedAuthSession session, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        Directory.CreateDirectory(Path.GetDirectoryName(_sessionFilePath)!);
        // Removing the tombstone before writing makes the new session visible to LoadAsync.
        // Otherwise a pending logout would hide the session and delete it on the next load.
        TryDeleteTombstoneFile();
        AppendDebugLog(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1452306449), _sessionFilePath));

        var payload = new SessionFileRecord
        {
            ServerApiBaseUrl = session.ServerApiBaseUrl,
            Identifier = session.Identifier,
            DisplayName = session.DisplayName,
            ProtectedRefreshToken = session.ProtectedRefreshToken,
            RefreshTokenExpiresAtUtc = session.RefreshTokenExpiresAtUtc,
            SavedAtUtc = session.SavedAtUtc,
        };

        await using var stream = File.Create(_sessionFilePath);
        await JsonSerializer.SerializeAsync(stream, payload, JsonSerializerOptions, cancellationToken);
    }

    public async Task ClearAsync(CancellationToken cancellationToken)
    {
        // A call cancelled here leaves the files untouched. A cancellation during the delete
        // retries leaves the tombstone in place for the next load to finish.
        cancellationToken.ThrowIfCancellationRequested();
        Directory.CreateDirectory(Path.GetDirectoryName(_sessionFilePath)!);
        AppendDebugLog(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1554418751), _sessionFilePath, _tombstoneFilePath));
        // The tombstone is written before the delete, so if deletion fails or the process stops,
        // the next LoadAsync still treats the session as cleared.
        File.WriteAllText(_tombstoneFilePath, DateTimeOffset.UtcNow.ToString(ClientInvariantResourceRuntime.Get(1336960114)));
        AppendDebugLog(ClientInvariantResourceRuntime.Get(1636794556));
        if (await TryDeleteSessionFileAsync(cancellationToken))
        {
            TryDeleteTombstoneFile();
            AppendDebugLog(ClientInvariantResourceRuntime.Get(1452938353));
        }
        else
        {
            AppendDebugLog(ClientInvariantResourceRuntime.Get(1652104666));
        }
    }

    private async Task<bool> TryDeleteSessionFileAsync(CancellationToken cancellationToken)
    {
        // Attempts are logged 1-based. IOException and UnauthorizedAccessException are retried
        // while attempt is below the limit. The same errors on the last attempt return false, and
        // any other exception type propagates.
        for (var attempt = 0; attempt <= DeleteRetryLimit; attempt++)
        {
            if (!File.Exists(_sessionFilePath))
            {
                return true;
            }

            try
            {
                File.Delete(_sessionFilePath);
                AppendDebugLog(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1517917140), attempt + 1));
                return true;
            }
            catch (IOException) when (attempt < DeleteRetryLimit)
            {
                AppendDebugLog(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1427951112), attempt + 1));
            }
            catch (UnauthorizedAccessException) when (attempt < DeleteRetryLimit)
            {
                AppendDebugLog(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1429258963), attempt + 1));
            }
            catch (IOException)
            {
                AppendDebugLog(ClientInvariantResourceRuntime.Get(1588353377));
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                AppendDebugLog(ClientInvariantResourceRuntime.Get(1379598164));
                return false;
            }

            cancellationToken.ThrowIfCancellationRequested();
            await Task.Delay(DeleteRetryDelay, cancellationToken);
        }

        return !File.Exists(_sessionFilePath);
    }

    private void TryDeleteTombstoneFile()
    {
        // A failure to remove the tombstone is only logged. A leftover tombstone makes the next
        // load retry the cleanup and return null.
        try
        {
            if (File.Exists(_tombstoneFilePath))
            {
                File.Delete(_tombstoneFilePath);
                AppendDebugLog(ClientInvariantResourceRuntime.Get(1565575386));
            }
        }
        catch (IOException)
        {
            AppendDebugLog(ClientInvariantResourceRuntime.Get(1386800960));
        }
        catch (UnauthorizedAccessException)
        {
            AppendDebugLog(ClientInvariantResourceRuntime.Get(1300437473));
        }
    }

    private static void AppendDebugLog(string message)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(DebugLogFilePath)!);
            File.AppendAllText(DebugLogFilePath, string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1420916934), DateTimeOffset.Now, message, Environment.NewLine));
        }
        catch
        {
            // Diagnostic logging must never interfere with normal logout behavior.
        }
    }

    /// <summary>
    /// Only the protected form of the refresh token is persisted. SavedAtUtc is set to the current
    /// time, not taken from the session.
    /// </summary>
    public PersistedAuthSession CreatePersistedSession(AuthenticatedSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        return new PersistedAuthSession(
            session.ServerApiBaseUrl,
            session.User.Identifier,
            session.User.DisplayName,
            _secretProtector.Protect(session.Tokens.RefreshToken),
            session.Tokens.RefreshTokenExpiresAt,
            DateTimeOffset.UtcNow);
    }

    public string RestoreRefreshToken(PersistedAuthSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        return _secretProtector.Unprotect(session.ProtectedRefreshToken);
    }

    /// <summary>
    /// The private JSON shape of the session file. Its property names, camel-cased by the
    /// serializer options, are the on-disk format.
    /// </summary>
    private sealed class SessionFileRecord
    {
        public string ServerApiBaseUrl { get; init; }
        public string Identifier { get; init; }
        public string DisplayName { get; init; }
        public string ProtectedRefreshToken { get; init; }
        public DateTimeOffset RefreshTokenExpiresAtUtc { get; init; }
        public DateTimeOffset SavedAtUtc { get; init; }
    }
}
