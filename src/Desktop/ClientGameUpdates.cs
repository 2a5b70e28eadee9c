/*
 * Delivers a signed game client release into its own sequence-numbered folder under the install
 * root, alongside any existing game. A caller uses CheckAsync to fetch and validate the manifest
 * and to learn whether the target folder already holds a complete receipt. PrepareAsync then
 * installs the release under an exclusive lock file and confirms the executable's version. Both
 * paths run the same manifest validation and the same pass over release folders before using the
 * target. The game-running probe and the version reader can be injected; by default they use the
 * installation check and file version metadata.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Text.RegularExpressions;
using CyroZo.Core;

namespace CyroZo.Desktop;

/// <summary>
/// Result of CheckAsync. Installed comes from the receipt check on GameDirectory. TotalBytes sums
/// every manifest file size, so it is the full release size rather than what remains to download.
/// </summary>
internal sealed record ClientGameRelease(
    string Version, long Sequence, string EngineVersion, string MinimumLauncherVersion, bool Installed,
    long TotalBytes, string GameDirectory);

/// <summary>Подтверждённая доставка игрового клиента; существующая игра не меняется.</summary>
internal sealed class ClientGameUpdates
{
    private readonly DownloadEngine engine;
    private readonly string releasesDirectory;
    private readonly string deliveryLock;
    /// <summary>
    /// Checked before installing and again after it, so a game started mid-install still keeps
    /// PrepareAsync from returning the target.
    /// </summary>
    private readonly Func<bool> gameRunning;
    private readonly Func<string, Version> readVersion;
    internal ClientGameUpdates(
        HttpClient client, Uri feedUri, string publicKeyPem, string? dataRoot = null,
        Func<bool>? gameRunning = null, Func<string, Version>? readVersion = null)
    {
        var root = dataRoot ?? LauncherStorage.InstallRoot;
        // Rejects relative roots and any path starting with two backslashes, so a UNC network
        // share cannot serve as the install root.
        if (!Path.IsPathFullyQualified(root) || root.StartsWith(@"\\", StringComparison.Ordinal))
            throw new InvalidDataException("Нужна локальная папка установки игры.");
        releasesDirectory = Path.GetFullPath(Path.Combine(root, "ClientReleases"));
        deliveryLock = Path.GetFullPath(Path.Combine(root, ".dormezo-game-delivery.lock"));
        LauncherStorage.CheckPath(releasesDirectory);
        this.gameRunning = gameRunning ?? DORMEZO_ClientInstallation.GameRunning;
        this.readVersion = readVersion ?? ReadVersion;
        engine = new DownloadEngine(client, feedUri, publicKeyPem, null, "client-game");
    }

    internal async Task<ClientGameRelease> CheckAsync(
        Version launcherVersion, CancellationToken token, ClientRuntime? existing = null)
    {
        var manifest = await engine.FetchManifestAsync(token);
        Validate(manifest, launcherVersion);
        await CheckFloorAsync(manifest, existing, token); var target = Target(manifest);
        var installed = await engine.HasCompleteReceiptAsync(manifest, target, token);
        return new ClientGameRelease(manifest.Version, manifest.Sequence, manifest.EngineVersion,
            manifest.MinimumLauncherVersion, installed, manifest.Files.Sum(f => f.Size), target);
    }

    internal async Task<string> PrepareAsync(
        Version launcherVersion, IProgress<InstallProgress> progress, CancellationToken token,
        ClientRuntime? existing = null, bool forceFullVerification = false)
    {
        EnsureStopped(); var manifest = await engine.FetchManifestAsync(token);
        Validate(manifest, launcherVersion);
        token.ThrowIfCancellationRequested(); LauncherStorage.CheckPath(deliveryLock);
        Directory.CreateDirectory(Path.GetDirectoryName(deliveryLock)!);
        // Opened with FileShare.None and held until the method returns, so a second delivery in
        // this or another process fails to open the lock instead of installing into the same
        // folders at once. The lock is taken only after the manifest has passed validation.
        await using var lease = new FileStream(deliveryLock, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        await CheckFloorAsync(manifest, existing, token);
        var target = Target(manifest);
        await engine.InstallAsync(manifest, target, progress, token, existing?.GameDirectory, forceFullVerification);
        // Cancellation and the running game are checked again because the install may take a long
        // time.
        token.ThrowIfCancellationRequested(); EnsureStopped();
        var executable = Path.Combine(target, "ArmaReforgerSteam.exe"); LauncherStorage.CheckPath(executable);
        if (!File.Exists(executable) || readVersion(executable) != Version.Parse(manifest.EngineVersion))
            throw new InvalidDataException("Версия проверенного игрового клиента не соответствует выпуску.");
        return target;
    }

    /// <summary>
    /// Walks the release folders before the target is used, stopping once it finds more than 10,000
    /// subfolders. Folder names that are not positive integers are skipped. A receipt check against
    /// the current manifest runs for each folder that has a state file, and any exception from that
    /// check propagates.
    /// </summary>
    private async Task CheckFloorAsync(Manifest manifest, ClientRuntime? existing, CancellationToken token)
    {
        LauncherStorage.CheckPath(releasesDirectory);
        if (Directory.Exists(releasesDirectory))
        {
            var count = 0;
            foreach (var directory in Directory.EnumerateDirectories(releasesDirectory))
            {
                if (++count > 10_000) throw new InvalidDataException("Слишком много игровых выпусков.");
                LauncherStorage.CheckPath(directory);
                if (!long.TryParse(Path.GetFileName(directory), out var sequence) || sequence <= 0) continue;
                var state = Path.Combine(directory, ".dormezo-state.json");
                LauncherStorage.CheckPath(state);
                if (File.Exists(state)) await engine.HasCompleteReceiptAsync(manifest, directory, token);
            }
        }
        if (existing is null) return;
        var current = Path.GetFullPath(existing.GameDirectory);
        // The separator in the prefix keeps a sibling folder such as ClientReleases2 from counting
        // as inside. An existing game outside the releases folder is not checked, while one inside
        // it must have a state file.
        if (!current.StartsWith(releasesDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return;
        LauncherStorage.CheckPath(current);
        if (!File.Exists(Path.Combine(current, ".dormezo-state.json")))
            throw new InvalidDataException("Отсутствует подтверждение установленного игрового выпуска.");
        await engine.HasCompleteReceiptAsync(manifest, current, token);
    }
    private string Target(Manifest manifest)
    {
        // For sequence 42 this gives ClientReleases\42 under the root; the invariant culture keeps
        // the digits free of locale formatting.
        var target = Path.Combine(releasesDirectory, manifest.Sequence.ToString(CultureInfo.InvariantCulture));
        LauncherStorage.CheckPath(target); return target;
    }
    private void EnsureStopped() { if (gameRunning()) throw new IOException("Завершите игру перед обновлением клиента."); }
    private static Version ReadVersion(string executable)
    { var info = FileVersionInfo.GetVersionInfo(executable); return ServerContentUpdates.ReadEngineVersion(info.FileVersion, info.ProductVersion, new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart)); }

    private static void Validate(Manifest manifest, Version launcherVersion)
    {
        // The regex demands exactly four numeric parts, so "1.2.3" fails here even though
        // Version.TryParse would accept it; \z also rejects a trailing newline.
        if (manifest.ServerId != "velmetix" || manifest.EntryAddonId != ""
            || !Regex.IsMatch(manifest.EngineVersion ?? "", @"\A[0-9]+\.[0-9]+\.[0-9]+\.[0-9]+\z")
            || !Version.TryParse(manifest.EngineVersion, out var engineVersion)
            || !Version.TryParse(manifest.MinimumLauncherVersion, out var requiredLauncher))
            throw new InvalidDataException("Некорректные подписанные параметры игрового выпуска.");
        if (launcherVersion < requiredLauncher)
            throw new InvalidDataException($"Для игры требуется лаунчер {requiredLauncher}.");
        // The release must include a non-empty executable and at least one non-empty file under
        // addons/.
        if (!manifest.Files.Any(f => f.Path == "ArmaReforgerSteam.exe" && f.Size > 0))
            throw new InvalidDataException("В игровом выпуске отсутствует исполняемый файл.");
        if (!manifest.Files.Any(f => f.Path.StartsWith("addons/", StringComparison.OrdinalIgnoreCase) && f.Size > 0))
            throw new InvalidDataException("В игровом выпуске отсутствуют базовые ресурсы игры.");
        // Only the first path segment is compared, so "Profile/a.cfg" is rejected but
        // "addons/profile/a.cfg" is not; "launcher-session" is rejected anywhere in a path.
        if (manifest.Files.Any(f => f.Path.Split('/')[0].Equals("profile", StringComparison.OrdinalIgnoreCase)
            || f.Path.Split('/')[0].Equals("GameProfile", StringComparison.OrdinalIgnoreCase)
            || f.Path.Contains("launcher-session", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("Игровой выпуск содержит профиль или серверный контент.");
    }
}
