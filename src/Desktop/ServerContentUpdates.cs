/*
 * Checks and installs the signed content release of a single server. The constructor accepts only
 * the supported server id, fixes the content directory under the data root, and builds a
 * DownloadEngine whose store identity carries that id. CheckAsync fetches and validates the
 * manifest, then reports whether a complete receipt exists and the total byte size, without
 * installing anything. EnsureAsync checks the runtime, requires the game executable's version to
 * equal the manifest's engine version, and prepares the client unless a matching verified
 * directory is passed. It then installs the addon files and returns a runtime whose addons point
 * at the content directory, calling installation.EnsureStopped before the fetch, after preparation
 * and after the install.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using CyroZo.Core;
using System.Text.RegularExpressions;

namespace CyroZo.Desktop;

/// <summary>
/// Проверяет и устанавливает отдельный выпуск контента сервера.
/// </summary>
internal sealed class ServerContentUpdates
{
    /// <summary>
    /// EntryAddon must match the manifest's entry addon id, and at least one release file must lie
    /// under a folder with that name.
    /// </summary>
    private const string SupportedServer = "velmetix", EntryAddon = "E943AD814DC547BC";
    private readonly DownloadEngine engine;
    private readonly string expectedServerId;
    private readonly DORMEZO_ClientInstallation installation;
    internal string ContentDirectory { get; }

    internal ServerContentUpdates(HttpClient client, Uri feedUri, string publicKeyPem, string expectedServerId = SupportedServer, string? dataRoot = null,
        Func<bool>? gameRunning = null)
    {
        // Any other id throws, so every instance is bound to the supported server.
        if (expectedServerId != SupportedServer) throw new InvalidDataException("Неизвестный сервер обновлений.");
        this.expectedServerId = expectedServerId;
        installation = new DORMEZO_ClientInstallation(dataRoot ?? LauncherStorage.InstallRoot, gameRunning);
        // Resolves to <root>/Servers/<id>/content as a full path, which ValidateForInstallation
        // compares against.
        ContentDirectory = Path.GetFullPath(Path.Combine(dataRoot ?? LauncherStorage.InstallRoot, "Servers", expectedServerId, "content"));
        LauncherStorage.CheckPath(ContentDirectory);
        engine = new DownloadEngine(client, feedUri, publicKeyPem, storeIdentity: "server-" + expectedServerId);
    }

    internal async Task<ServerContentRelease> CheckAsync(string serverId, Version currentLauncherVersion, CancellationToken token)
    {
        CheckServer(serverId);
        Manifest manifest = await engine.FetchManifestAsync(token);
        ValidateRelease(manifest, currentLauncherVersion);
        bool complete = await engine.HasCompleteReceiptAsync(manifest, ContentDirectory, token);
        // The total size is the sum of every manifest file's Size, whether or not those files are
        // already present.
        return new ServerContentRelease(manifest.Version, manifest.ContentVersion, manifest.Sequence, manifest.EngineVersion,
            manifest.MinimumLauncherVersion, manifest.EntryAddonId, complete, manifest.Files.Sum(file => file.Size));
    }

    internal Task<ClientRuntime> InstallAsync(ClientRuntime runtime, string serverId, Version currentLauncherVersion,
        IProgress<InstallProgress>? progress, CancellationToken token) =>
        EnsureAsync(runtime, serverId, currentLauncherVersion, progress, token);

    /// <summary>
    /// После проверки манифеста и версии игры подготавливает клиент (если он ещё не проверен)
    /// и устанавливает контент сервера.
    /// </summary>
    internal async Task<ClientRuntime> EnsureAsync(ClientRuntime runtime, string serverId, Version currentLauncherVersion,
        IProgress<InstallProgress>? progress, CancellationToken token, string? verifiedGameDirectory = null, bool publishRuntime = true,
        bool forceFullVerification = false)
    {
        CheckServer(serverId);
        ValidateForInstallation(runtime);
        installation.EnsureStopped();
        var manifest = await engine.FetchManifestAsync(token);
        ValidateRelease(manifest, currentLauncherVersion);
        CheckRuntimeVersion(runtime, manifest.EngineVersion);
        // The comparison is on full paths and ignores case. When the caller supplies a verified
        // directory, PrepareAsync is skipped and that directory is used as is.
        if (verifiedGameDirectory != null &&
            !Path.GetFullPath(runtime.GameDirectory).Equals(Path.GetFullPath(verifiedGameDirectory), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Папка проверенного клиента не совпадает с подготовленной установкой.");

        string gameDirectory = verifiedGameDirectory ?? await installation.PrepareAsync(runtime.GameDirectory, progress, token);
        installation.EnsureStopped();
        // The runtime's current addons directory is passed alongside the target content directory.
        // forceFullVerification is forwarded unchanged.
        await engine.InstallAsync(manifest, ContentDirectory, progress, token, runtime.AddonsDirectory, forceFullVerification);
        // Stops after a cancelled install, so no runtime is built or saved.
        token.ThrowIfCancellationRequested();
        installation.EnsureStopped();
        ClientRuntime updated = runtime with { GameDirectory = gameDirectory, AddonsDirectory = ContentDirectory };
        // Publishing is optional. When publishRuntime is false, the caller gets the updated
        // runtime without it being saved.
        if (publishRuntime) updated.Save(runtime, gameDirectory);
        return updated;
    }

    internal void CheckRuntimeVersion(ClientRuntime runtime, ServerContentRelease release) => CheckRuntimeVersion(runtime, release.EngineVersion);

    private void CheckRuntimeVersion(ClientRuntime runtime, string requiredEngineVersion)
    {
        ValidateForInstallation(runtime);
        string exe = Path.Combine(runtime.GameDirectory, "ArmaReforgerSteam.exe");
        LauncherStorage.CheckPath(exe);
        var fileVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(exe);
        var installedVersion = ReadEngineVersion(fileVersion.FileVersion, fileVersion.ProductVersion,
            new Version(fileVersion.FileMajorPart, fileVersion.FileMinorPart, fileVersion.FileBuildPart, fileVersion.FilePrivatePart));
        if (installedVersion != Version.Parse(requiredEngineVersion))
            throw new InvalidDataException($"Сервер требует Arma Reforger {requiredEngineVersion}; установленная версия {installedVersion}. Обновите игру.");
    }

    internal static Version ReadEngineVersion(string? fileVersion, string? productVersion, Version fixedVersion)
    {
        Version? fileValue = ParseEngineVersion(fileVersion), productValue = ParseEngineVersion(productVersion);
        if (fileValue != null && productValue != null && fileValue != productValue)
            throw new InvalidDataException("Поля версии игрового клиента не совпадают. Проверьте установленную сборку.");
        if (fileValue != null || productValue != null) return fileValue ?? productValue!;
        if (string.IsNullOrWhiteSpace(fileVersion) && string.IsNullOrWhiteSpace(productVersion) && fixedVersion > new Version(0, 0, 0, 0))
            return fixedVersion;
        throw new InvalidDataException("Не удалось определить версию игрового клиента. Проверьте установленную сборку.");
    }

    private void ValidateForInstallation(ClientRuntime runtime)
    {
        // serverContent is true when the runtime's addons already point at this server's content
        // directory.
        bool serverContent = Path.GetFullPath(runtime.AddonsDirectory).Equals(ContentDirectory, StringComparison.OrdinalIgnoreCase);
        runtime.Validate(serverContent);
    }

    private void CheckServer(string serverId)
    {
        if (serverId != expectedServerId) throw new InvalidDataException("Выпуск предназначен для другого сервера.");
    }
    private void ValidateRelease(Manifest manifest, Version launcherVersion)
    {
        // The engine version must be exactly four dot-separated numbers, and the minimum launcher
        // version must parse.
        if (manifest.ServerId != expectedServerId || manifest.EntryAddonId != EntryAddon ||
            !Regex.IsMatch(manifest.EngineVersion ?? "", @"\A[0-9]+\.[0-9]+\.[0-9]+\.[0-9]+\z") ||
            !Version.TryParse(manifest.EngineVersion, out var engineVersion) ||
            !Version.TryParse(manifest.MinimumLauncherVersion, out var minimumLauncher))
            throw new InvalidDataException("Некорректные подписанные параметры серверного выпуска.");
        if (launcherVersion < minimumLauncher)
            throw new InvalidDataException($"Для серверного контента требуется лаунчер {minimumLauncher}. Обновите лаунчер.");
        foreach (ManifestFile file in manifest.Files)
            if (!Regex.IsMatch(file.Path, @"\A[0-9A-F]{16}/.+\z"))
                throw new InvalidDataException("Серверный выпуск должен содержать только файлы addon-пакетов.");
        if (!manifest.Files.Any(file => file.Path.StartsWith(EntryAddon + "/", StringComparison.Ordinal)))
            throw new InvalidDataException("В выпуске отсутствует стартовый addon сервера.");
    }

    internal static Version? ParseEngineVersion(string? value) => value == null || !Regex.IsMatch(value.Trim(), @"\A[0-9]+\.[0-9]+\.[0-9]+\.[0-9]+\z") ||
        !Version.TryParse(value.Trim(), out Version? parsed) ? null : parsed;
}
