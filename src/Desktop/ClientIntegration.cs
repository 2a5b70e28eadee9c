/*
 * Stores and checks the launcher's client settings (game, addons and profile folders) in a JSON
 * file, starts the game executable with those folders, and passes it a launch ticket through a
 * secret file in the profile. ClientRuntimeLease holds an exclusive lock file on the profile
 * during a launch. It writes the secret, reads the client's result file, and on disposal removes
 * only the secret it wrote itself. DownloadAuthorizationHandler attaches a bearer grant only to
 * requests for the content host's update paths. DownloadAccessGate gets that grant from a
 * signed-in account and installs it until the returned scope is disposed.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyroZo.Desktop;

internal sealed record ClientRuntime(int SchemaVersion, string GameDirectory, string AddonsDirectory, string ProfileDirectory, string AddonId)
{
    /// <summary>
    /// Reading ignores property-name case and writing uses camelCase, so a file saved by Persist
    /// reads back through LoadMetadata.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    const string Engine = "ArmaReforgerSteam.exe";
    internal string SecretPath => Path.Combine(ProfileDirectory, "profile", "RepublicRP", "launcher-session.secret.json");
    internal string ResultPath => Path.Combine(ProfileDirectory, "profile", "RepublicRP", "launcher-result.json");
    internal string LeasePath => Path.Combine(ProfileDirectory, "launcher-profile.lock");

    /// <summary>
    /// Returns null when no settings file exists; otherwise it also checks the disk for the game
    /// executable and, unless allowed to be missing, the addons folder.
    /// </summary>
    internal static ClientRuntime? Load(bool allowMissingAddons = false) { var runtime = LoadMetadata(); runtime?.Validate(allowMissingAddons); return runtime; }
    internal static ClientRuntime? LoadMetadata()
    {
        var userPath = Path.Combine(LauncherStorage.DataRoot, "client-runtime.json");
        // A settings file in the user data root takes precedence over one shipped beside the
        // executable.
        var path = File.Exists(userPath) ? userPath : Path.Combine(AppContext.BaseDirectory, "client-runtime.json");
        LauncherStorage.CheckPath(path);
        if (!File.Exists(path)) return null;
        // The 16 KiB size check runs before the file is read, so an oversized file is rejected
        // without loading it.
        if (new FileInfo(path).Length > 16_384) throw new InvalidDataException("Неверная настройка игрового клиента.");
        var runtime = JsonSerializer.Deserialize<ClientRuntime>(File.ReadAllText(path), Json);
        if (runtime is null) throw new InvalidDataException("Неверная настройка игрового клиента.");
        runtime.ValidateMetadata();
        return runtime;
    }
    internal static ClientRuntime SelectSource(string gameDirectory, string managedAddonsDirectory, ClientRuntime? existing)
    {
        existing?.ValidateMetadata();
        // Keeps the existing addons folder only while it still exists on disk and falls back to
        // the managed folder otherwise. The profile folder is carried over, and Validate(true)
        // accepts an addons folder that does not exist yet.
        var runtime = new ClientRuntime(1, Path.GetFullPath(gameDirectory), existing is not null && Directory.Exists(existing.AddonsDirectory) ? existing.AddonsDirectory : managedAddonsDirectory, existing?.ProfileDirectory ?? Path.Combine(LauncherStorage.DataRoot, "GameProfile"), "E943AD814DC547BC");
        runtime.Validate(true);
        return runtime;
    }
    internal static ClientRuntime ForPreparation(string gameDirectory, string managedAddonsDirectory, ClientRuntime? existing)
    {
        existing?.ValidateMetadata();
        // Values from the existing settings win over the arguments. Only metadata is checked, so
        // the game executable need not exist yet.
        var runtime = new ClientRuntime(1, existing?.GameDirectory ?? Path.GetFullPath(gameDirectory), existing?.AddonsDirectory ?? Path.GetFullPath(managedAddonsDirectory), existing?.ProfileDirectory ?? Path.Combine(LauncherStorage.DataRoot, "GameProfile"), "E943AD814DC547BC");
        runtime.ValidateMetadata();
        return runtime;
    }
    internal void SavePrepared(ClientRuntime? expected)
    {
        Validate(false);
        // Only schema, profile and addon id are compared, so this save may move the game and
        // addons folders freely.
        if (expected is not null && (SchemaVersion != expected.SchemaVersion || ProfileDirectory != expected.ProfileDirectory || AddonId != expected.AddonId)) throw new InvalidDataException("Подготовка клиента не может изменить существующий профиль.");
        Persist(expected);
    }
    internal void SaveSource(ClientRuntime? expected)
    {
        Validate(true);
        if (expected is not null && (SchemaVersion != expected.SchemaVersion || ProfileDirectory != expected.ProfileDirectory || AddonId != expected.AddonId)) throw new InvalidDataException("Выбор игры не может изменить существующий профиль.");
        Persist(expected);
    }
    internal void Save(ClientRuntime? expected, string? verifiedGameDirectory = null)
    {
        Validate(false);
        // Requires a non-null expected value. The game folder may change only to the verified one:
        // expected "C:\A", new "C:\B" and verified "C:\B" passes, but with verified null it
        // throws.
        if (SchemaVersion != expected!.SchemaVersion || (GameDirectory != expected.GameDirectory && GameDirectory != verifiedGameDirectory) || ProfileDirectory != expected.ProfileDirectory || AddonId != expected.AddonId) throw new InvalidDataException("Обновление может изменить только проверенные папки клиента и серверного контента.");
        Persist(expected);
    }
    /// <summary>
    /// Saves with a compare-and-swap. The file on disk must still deserialize to expected, the new
    /// content goes to a temporary file, and the replace happens only if the original bytes are
    /// still unchanged.
    /// </summary>
    void Persist(ClientRuntime? expected)
    {
        LauncherStorage.CheckPath(LauncherStorage.DataRoot);
        Directory.CreateDirectory(LauncherStorage.DataRoot);
        var path = Path.Combine(LauncherStorage.DataRoot, "client-runtime.json");
        var temp = path + ".tmp";
        LauncherStorage.CheckPath(path); LauncherStorage.CheckPath(temp);
        byte[]? currentBytes = null;
        if (File.Exists(path))
        {
            if (new FileInfo(path).Length > 16_384) throw new IOException("Настройка игрового клиента изменилась. Повторите обновление.");
            currentBytes = File.ReadAllBytes(path);
            // Record equality compares all five properties, so any change to the stored file since
            // expected was read aborts the save.
            if (JsonSerializer.Deserialize<ClientRuntime>(currentBytes, Json) != expected) throw new IOException("Настройка игрового клиента изменилась. Повторите обновление.");
        }
        using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None)) { JsonSerializer.Serialize(stream, this, Json); stream.Flush(true); }
        LauncherStorage.CheckPath(path);
        // The second byte comparison narrows the gap between the first read and the replace; a
        // file that appeared or changed in between aborts the save.
        var currentMatches = currentBytes is null ? !File.Exists(path) : File.Exists(path) && File.ReadAllBytes(path).AsSpan().SequenceEqual(currentBytes);
        if (!currentMatches) throw new IOException("Настройка игрового клиента изменилась. Повторите обновление.");
        // The rename overwrites the settings file in one step, so readers see either the old file
        // or the new one.
        File.Move(temp, path, true);
    }
    internal void Validate(bool allowMissingAddons = false)
    {
        ValidateMetadata();
        var engine = Path.Combine(GameDirectory, Engine); LauncherStorage.CheckPath(engine);
        if (!File.Exists(engine)) throw new FileNotFoundException("Не найден Arma Reforger. Укажите установленную папку игры в настройках.");
        // An addons path that names a file always fails; a missing directory fails unless
        // allowMissingAddons is set.
        if (File.Exists(AddonsDirectory) || (!allowMissingAddons && !Directory.Exists(AddonsDirectory))) throw new DirectoryNotFoundException("Не найдена папка мода Republic RP.");
    }
    void ValidateMetadata()
    {
        if (SchemaVersion != 1 || AddonId != "E943AD814DC547BC") throw new InvalidDataException("Неверная настройка игрового клиента.");
        // Each folder must be absolute, already normalized and not a network share path.
        // "C:\Games\..\Game" fails because GetFullPath returns a different string, "Game" fails as
        // relative, and "\\host\share" fails on the prefix.
        foreach (var value in new[] { GameDirectory, AddonsDirectory, ProfileDirectory }) { if (string.IsNullOrWhiteSpace(value) || !Path.IsPathFullyQualified(value) || Path.GetFullPath(value) != value || value.StartsWith(@"\\", StringComparison.Ordinal)) throw new InvalidDataException("Укажите локальные папки установленного клиента."); LauncherStorage.CheckPath(value); }
        // Trailing separators are trimmed and case is ignored, so "C:\Game\" and "c:\game" count
        // as the same folder.
        if (ProfileDirectory.TrimEnd(Path.DirectorySeparatorChar).Equals(GameDirectory.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase) || ProfileDirectory.TrimEnd(Path.DirectorySeparatorChar).Equals(AddonsDirectory.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Папка профиля должна быть отдельной от игры и мода.");
        LauncherStorage.CheckPath(SecretPath); LauncherStorage.CheckPath(SecretPath + ".tmp"); LauncherStorage.CheckPath(ResultPath); LauncherStorage.CheckPath(LeasePath);
    }
    internal ProcessStartInfo StartInfo(LaunchTicket ticket)
    {
        Validate();
        var info = new ProcessStartInfo(Path.Combine(GameDirectory, Engine)) { UseShellExecute = false, WorkingDirectory = GameDirectory };
        // ArgumentList passes each value as its own argument, so folder paths containing spaces
        // need no manual quoting.
        foreach (var argument in new[] { "-client", ticket.Host + ":" + ticket.Port, "-addonsDir", AddonsDirectory, "-addons", AddonId, "-profile", ProfileDirectory, "-dormezoLauncher", "1", "-noSplash", "-forceUpdate" }) info.ArgumentList.Add(argument);
        return info;
    }
    internal void WriteSecret(LaunchTicket ticket)
    {
        Validate();
        Directory.CreateDirectory(ProfileDirectory);
        Directory.CreateDirectory(Path.Combine(ProfileDirectory, "profile", "RepublicRP"));
        LauncherStorage.CheckPath(SecretPath);
        var temp = SecretPath + ".tmp";
        // A leftover temporary file from an earlier attempt is removed so that CreateNew below can
        // succeed.
        if (File.Exists(temp)) File.Delete(temp);
        using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            JsonSerializer.Serialize(stream, new { ticket = ticket.Token, server = ticket.ServerId });
        // Permissions are restricted while the file is still temporary, so the secret path never
        // holds the ticket under default permissions.
        ClientAccess.RestrictFile(temp);
        File.Move(temp, SecretPath, true);
    }
    internal void DeleteSecret() { LauncherStorage.CheckPath(SecretPath); if (File.Exists(SecretPath)) File.Delete(SecretPath); }
    internal byte[] SecretHash()
    {
        LauncherStorage.CheckPath(SecretPath);
        if (new FileInfo(SecretPath).Length > 16_384) throw new InvalidDataException("Недопустимый файл допуска.");
        // The SHA-256 digest lets a lease later tell whether the secret file still holds exactly
        // what it wrote.
        return SHA256.HashData(File.ReadAllBytes(SecretPath));
    }
    internal ClientRuntimeLease AcquireLease(bool allowMissingAddons = false) { Validate(allowMissingAddons); return AcquirePreparationLease(); }
    internal ClientRuntimeLease AcquirePreparationLease()
    {
        ValidateMetadata();
        Directory.CreateDirectory(ProfileDirectory);
        LauncherStorage.CheckPath(LeasePath);
        try
        {
            // FileShare.None makes this handle exclusive. A second launcher opening the same
            // profile fails with an IOException, which is rethrown with a clearer message.
            var stream = new FileStream(LeasePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            try { ClientAccess.RestrictFile(LeasePath); return new ClientRuntimeLease(this, stream); }
            catch { stream.Dispose(); throw; }
        }
        catch (IOException) { throw new IOException("Этот игровой профиль уже используется другим лаунчером. Закройте предыдущую игру или лаунчер."); }
    }
    internal void ClearResult() { LauncherStorage.CheckPath(ResultPath); if (File.Exists(ResultPath)) File.Delete(ResultPath); }
    internal ClientResult? ReadResult()
    {
        LauncherStorage.CheckPath(ResultPath); if (!File.Exists(ResultPath)) return null;
        // Results over 4 KiB are rejected before parsing.
        if (new FileInfo(ResultPath).Length > 4096) throw new InvalidDataException("Результат подключения слишком велик.");
        using var document = JsonDocument.Parse(File.ReadAllText(ResultPath));
        var root = document.RootElement;
        if (!root.TryGetProperty("status", out var statusElement) || statusElement.ValueKind != JsonValueKind.String) throw new InvalidDataException("Неизвестный результат подключения.");
        var status = statusElement.GetString();
        if (status == "authenticated") return new ClientResult("authenticated", "");
        if (status != "failed") throw new InvalidDataException("Неизвестный результат подключения.");
        var message = root.TryGetProperty("message", out var messageElement) && messageElement.ValueKind == JsonValueKind.String ? messageElement.GetString() ?? "" : "";
        // Messages over 300 characters or containing control characters are rejected before being
        // shown; a blank message becomes the default rejection text.
        if (message.Length > 300 || message.Any(char.IsControl)) throw new InvalidDataException("Некорректный ответ игрового клиента.");
        return new ClientResult("failed", string.IsNullOrWhiteSpace(message) ? "Сервер отклонил подключение." : message);
    }
}
internal sealed record ClientResult(string Status, string Message);
internal sealed class ClientRuntimeLease(ClientRuntime runtime, FileStream stream) : IDisposable
{
    /// <summary>
    /// The lease owns the lock stream until disposal. ownedSecretHash stays null until this lease
    /// writes a secret.
    /// </summary>
    FileStream leaseStream = stream; ClientRuntime activeRuntime = runtime; byte[]? ownedSecretHash; bool disposed;
    public void WriteSecret(LaunchTicket ticket)
    {
        if (disposed) throw new ObjectDisposedException(nameof(ClientRuntimeLease));
        activeRuntime.WriteSecret(ticket);
        // The hash is taken right after writing, so disposal can recognise this lease's own
        // secret.
        ownedSecretHash = activeRuntime.SecretHash();
    }
    internal void BindRuntime(ClientRuntime prepared)
    {
        if (disposed) throw new ObjectDisposedException(nameof(ClientRuntimeLease));
        prepared.Validate(false);
        // Only runtimes with the same profile and addon id are accepted, so LeasePath and
        // SecretPath still point at the locked profile.
        if (prepared.ProfileDirectory != activeRuntime.ProfileDirectory || prepared.AddonId != activeRuntime.AddonId) throw new InvalidDataException("Подготовка изменила игровой профиль.");
        activeRuntime = prepared;
    }
    public void ClearResult() => activeRuntime.ClearResult();
    public ClientResult? ReadResult() => activeRuntime.ReadResult();
    public void Dispose()
    {
        if (disposed) return; disposed = true;
        // The secret is deleted only if its bytes still hash to what this lease wrote, so a secret
        // written by another owner is left alone. The lock is released even if that check throws.
        try { if (ownedSecretHash is not null && File.Exists(activeRuntime.SecretPath) && CryptographicOperations.FixedTimeEquals(ownedSecretHash, activeRuntime.SecretHash())) activeRuntime.DeleteSecret(); }
        finally { leaseStream.Dispose(); }
    }
}
internal sealed class DownloadAuthorizationHandler : DelegatingHandler
{
    internal const string Header = "Authorization";
    string? token;
    /// <summary>
    /// Volatile reads pair with the Interlocked writes, so other threads see the current grant.
    /// </summary>
    internal bool HasGrant => Volatile.Read(ref token) is not null;

    internal IDisposable UseGrant(string value)
    {
        // A grant must be exactly 64 lowercase hex characters; uppercase or any other character is
        // rejected.
        if (value.Length != 64 || value.Any(c => c is not ((>= '0' and <= '9') or (>= 'a' and <= 'f')))) throw new InvalidDataException("Недопустимый допуск загрузки.");
        // Only one grant can be installed at a time; a second UseGrant call fails until the first
        // scope is disposed or Clear runs.
        if (Interlocked.CompareExchange(ref token, value, null) is not null) throw new InvalidOperationException("Подготовка файлов уже выполняется.");
        return new GrantScope(this, value);
    }
    internal void Clear() => Interlocked.Exchange(ref token, null);
    /// <summary>
    /// Only absolute https URIs on port 443 for the content host qualify, with no user info, query
    /// or fragment, and with a path under one of the two update prefixes.
    /// </summary>
    internal static bool IsContentUri(Uri? uri) => uri is { IsAbsoluteUri: true, Scheme: "https", Port: 443 } && uri.Host.Equals("launcher-content.example", StringComparison.OrdinalIgnoreCase) && uri.UserInfo.Length == 0 && uri.Query.Length == 0 && uri.Fragment.Length == 0 && (uri.AbsolutePath.StartsWith("/launcher/updates/game/", StringComparison.Ordinal) || uri.AbsolutePath.StartsWith("/launcher/updates/servers/republic-rp/", StringComparison.Ordinal));

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
    {
        var content = IsContentUri(request.RequestUri);
        var scoped = Volatile.Read(ref token);
        // On content URIs the header is replaced by the current grant, or removed when there is
        // none. Other requests keep their headers untouched.
        if (content) request.Headers.Authorization = scoped is null ? null : new("Bearer", scoped);
        var response = await base.SendAsync(request, cancel);
        // A 401 or 403 from the content host becomes an exception after the response is disposed,
        // instead of being returned to the caller.
        if (content && response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
        {
            response.Dispose();
            throw new UnauthorizedAccessException("Допуск загрузки истёк или отозван. Войдите в Republic и повторите действие с паролем сервера.");
        }
        return response;
    }
    sealed class GrantScope(DownloadAuthorizationHandler owner, string value) : IDisposable
    {
        /// <summary>
        /// The grant is cleared only if it is still this scope's value, so disposing an old scope
        /// cannot remove a newer grant.
        /// </summary>
        public void Dispose() => Interlocked.CompareExchange(ref owner.token, null, value);
    }
}
internal static class DownloadAccessGate
{
    internal static async Task<IDisposable> OpenAsync(
        Func<CancellationToken, Task<string?>> requireAccount,
        ClientAccess access,
        DownloadAuthorizationHandler headers,
        string serverId,
        string joinPassword,
        CancellationToken cancel)
    {
        // The callback supplies the account session token; a null or blank token stops the flow
        // before any grant is requested.
        var sessionToken = await requireAccount(cancel);
        if (string.IsNullOrWhiteSpace(sessionToken))
            throw new UnauthorizedAccessException("Войдите в аккаунт Republic перед подготовкой файлов.");
        var grant = await access.RequestDownloadAsync(serverId, sessionToken, cancel, joinPassword);
        // Cancellation is checked again after the request, so a cancelled operation never installs
        // the grant it received.
        cancel.ThrowIfCancellationRequested();
        return headers.UseGrant(grant.Token);
    }
}
