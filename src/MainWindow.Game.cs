/*
 * Prepares and starts the game for the selected server. StartGame builds two HTTP clients and the
 * access and account services, and restores the saved server and game folder. CheckContentAsync
 * asks the server's release feed and the local runtime whether the files are ready.
 * InstallContentAsync downloads under a preparation lease and a download grant, installing
 * straight into the runtime when the game fits the release or fetching the exact client first when
 * it does not. PlayAsync signs in, gets a launch ticket, writes its secret through a lease and
 * polls for the game's result until it exits; while contentCancel is set, server changes, folder
 * picks and play are refused.
 */
using System.Diagnostics;
using System.Net.Http;
using CyroZo.Core;
using CyroZo.Desktop;

namespace CyroZo;

/// <summary>Servers, the server's files, the game folder and play.</summary>
internal sealed partial class MainWindow
{
    /// <summary>
    /// Passed into feedHttp's pipeline in StartGame and to DownloadAccessGate.OpenAsync in
    /// InstallContentAsync.
    /// </summary>
    private readonly DownloadAuthorizationHandler downloads = new();
    /// <summary>
    /// accessHttp carries the access and account services; feedHttp carries the release and client
    /// feeds through the download handler. OnClosed disposes both.
    /// </summary>
    private HttpClient? accessHttp, feedHttp;
    private ClientAccess? clientAccess;
    /// <summary>
    /// Built lazily for the selected server and set back to null by SelectServer, so the next use
    /// builds one for the new server.
    /// </summary>
    private ServerContentUpdates? serverUpdates;
    /// <summary>
    /// Built lazily on first use and kept for the window's life.
    /// </summary>
    private ClientGameUpdates? clientGame;
    /// <summary>
    /// Set while an install runs and cleared in its finally; a non-null value blocks server
    /// changes, folder picks, play and a second install, and the page's cancelContent cancels it.
    /// </summary>
    private CancellationTokenSource? contentCancel;
    /// <summary>
    /// Network byte count and time at the last speed sample that ShowProgress took.
    /// </summary>
    private long speedBytes;
    private DateTime speedTime;

    /// <summary>
    /// One client for the access and account services, and one whose DownloadAuthorizationHandler
    /// puts the download grant on the content host's requests and nowhere else.
    /// </summary>
    private void StartGame()
    {
        accessHttp = LauncherConfig.CreateHttpClient();
        feedHttp = LauncherConfig.CreateHttpClient(downloads);
        clientAccess = new ClientAccess(accessHttp);
        accountAccess = new AccountAccess(accessHttp);
        state.Servers = ServerCatalog.Entries;
        var saved = LauncherStorage.LoadSelectedServer();
        // A saved id no longer in the catalog falls back to the first entry with a notice; with no
        // saved id the first entry is taken silently.
        var selected = ServerCatalog.Entries.FirstOrDefault(server => server.Id == saved) ?? ServerCatalog.Entries[0];
        if (saved is not null && saved != selected.Id) state.CatalogNotice = $"Сохранённый сервер больше недоступен. Выбран сервер {selected.Name}.";
        state.SelectedServerId = selected.Id;
        state.GamePath = LauncherStorage.LoadGamePath();
        // Probes the Steam account only to set SteamConnected; a failure shows as the play status
        // instead of stopping start-up.
        try { SteamAccount(); }
        catch (InvalidOperationException exception) { state.PlayStatus = exception.Message; }
    }

    /// <summary>
    /// The URI and server id are fixed when the instance is built, so the field must be cleared
    /// whenever the selected id changes, as SelectServer does.
    /// </summary>
    private ServerContentUpdates ServerUpdates() => serverUpdates ??=
        new ServerContentUpdates(feedHttp!, LauncherConfig.ServerUpdateUri(state.SelectedServerId), LauncherConfig.PublicKey(), state.SelectedServerId);

    private ClientGameUpdates ClientGame() => clientGame ??= new ClientGameUpdates(feedHttp!, LauncherConfig.ClientGameUri, LauncherConfig.PublicKey());

    private void SelectServer(string id)
    {
        // Ignored during an install and for ids outside the catalog, so a page message cannot
        // select an unknown server.
        if (contentCancel is not null || ServerCatalog.Entries.All(server => server.Id != id)) return;
        state.SelectedServerId = id;
        state.CatalogNotice = "";
        LauncherStorage.SaveSelectedServer(id);
        serverUpdates = null;
        _ = CheckContentAsync();
    }

    private async Task RefreshServersAsync()
    {
        // A second refresh is dropped while busy; the flag spans both the release check and the
        // news load.
        if (state.ServerRefreshBusy) return;
        state.ServerRefreshBusy = true;
        Post();
        await Task.WhenAll(CheckContentAsync(), LoadNewsAsync());
        state.ServerRefreshBusy = false;
        Post();
    }

    /// <summary>The server's release and whether its files and the game that the runtime starts fit it.</summary>
    private async Task CheckContentAsync()
    {
        // A successful check clears the shared error only when the previous check had failed.
        var failedBefore = state.ManifestStatus == "error";
        state.ManifestStatus = "loading";
        Post();
        try
        {
            var updates = ServerUpdates();
            // A malformed AppVersion throws here and lands in the outer catch as an error status.
            var version = Version.Parse(state.AppVersion);
            var release = await updates.CheckAsync(state.SelectedServerId, version, CancellationToken.None);
            state.ReleaseVersion = release.Version;
            state.ContentVersion = release.ContentVersion;
            state.PackageBytes = release.TotalBytes;
            state.ContentPresent = release.Installed;
            // ContentReady starts false and turns true only when the runtime fits the release, the
            // files are installed, and the runtime's addons directory is the updates' content
            // directory.
            state.ContentReady = false;
            state.RuntimeStatus = "";
            try
            {
                var runtime = ClientRuntime.Load(allowMissingAddons: true);
                state.ClientPath = runtime?.GameDirectory ?? "";
                // Null means no runtime has been set up yet, which the page shows as a prompt to
                // pick the game folder.
                if (runtime is null) state.RuntimeStatus = "Выберите папку игры и подготовьте файлы сервера.";
                else
                {
                    try
                    {
                        updates.CheckRuntimeVersion(runtime, release);
                        // Full paths are compared case-insensitively, so a runtime whose addons
                        // directory points elsewhere is not ready even when the release is
                        // installed.
                        state.ContentReady = release.Installed &&
                            Path.GetFullPath(runtime.AddonsDirectory).Equals(updates.ContentDirectory, StringComparison.OrdinalIgnoreCase);
                    }
                    catch (InvalidDataException exception)
                    {
                        // The game does not fit the release: the client feed delivers the exact one.
                        state.RuntimeStatus = exception.Message;
                        // The answer only changes the shown client path, and only when that client
                        // is already installed.
                        var client = await ClientGame().CheckAsync(version, CancellationToken.None, runtime);
                        if (client.Installed) state.ClientPath = client.GameDirectory;
                    }
                }
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                // A runtime failure stays in RuntimeStatus, while the release still counts as
                // checked.
                state.RuntimeStatus = Describe(exception);
            }
            // Anything short of ready offers the update, including a missing runtime.
            state.ContentUpdateAvailable = !state.ContentReady;
            state.ManifestStatus = "ready";
            state.LastChecked = DateTime.Now.ToString("dd.MM.yyyy HH:mm");
            if (failedBefore) state.Error = "";
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            state.ManifestStatus = "error";
            state.Error = Describe(exception);
        }
        Post();
    }

    /// <summary>
    /// Installs or updates the server's files under the runtime's preparation lease and with the
    /// download grant. A game that fits the release is copied once into the private client; else the
    /// client feed delivers the exact client, and the lease and the runtime keep the result.
    /// </summary>
    private async Task InstallContentAsync(string password)
    {
        // Only one install at a time, and only while play is idle or waiting for a password; that
        // join password goes on to the download gate.
        if (contentCancel is not null || state.PlayPhase is not ("idle" or "password")) return;
        // The finally clears the field before the source is disposed at the method's end.
        using var cancel = contentCancel = new CancellationTokenSource();
        state.Phase = "preparing";
        state.Status = "Получаем допуск к загрузке…";
        state.Error = "";
        // Progress figures from an earlier run are reset before the first report.
        state.ProgressPercent = state.SpeedBytes = state.CompletedBytes = state.TotalBytes = 0;
        speedBytes = 0;
        // Opens the first speed sample window for ShowProgress.
        speedTime = DateTime.UtcNow;
        Post();
        try
        {
            var updates = ServerUpdates();
            var serverId = state.SelectedServerId;
            var version = Version.Parse(state.AppVersion);
            var existing = ClientRuntime.LoadMetadata();
            // Saved metadata is reused when present; otherwise a runtime is described from the
            // chosen game folder and this server's content directory.
            var runtime = existing ?? ClientRuntime.ForPreparation(state.GamePath, updates.ContentDirectory, null);
            // The preparation lease is held through the whole download and copy and released when
            // the method leaves.
            using var lease = runtime.AcquirePreparationLease();
            // The grant opens with the session from ClientSessionAsync and the join password, and
            // its lifetime covers every download below.
            using var grant = await DownloadAccessGate.OpenAsync(ClientSessionAsync, clientAccess!, downloads, serverId, password, cancel.Token);
            // The release is checked again after the grant, with the cancel token, so the install
            // works from the current release.
            var release = await updates.CheckAsync(serverId, version, cancel.Token);
            var progress = new Progress<InstallProgress>(ShowProgress);
            state.Phase = "installing";
            // A null delivery means the game already fits the release and the files install
            // straight into the runtime; otherwise the client feed supplies the client first.
            var delivery = Fits(updates, runtime, release) ? null : ClientGame();
            // Hashing and copying run off the window's thread; progress comes back to it.
            await Task.Run(async () =>
            {
                if (delivery is null)
                {
                    await updates.InstallAsync(runtime, serverId, version, progress, cancel.Token);
                    return;
                }
                // The exact client is prepared into its own folder, then the server's files are
                // ensured against a copy of the runtime pointing at that folder, without
                // publishing it.
                var folder = await delivery.PrepareAsync(version, progress, cancel.Token, runtime);
                var prepared = await updates.EnsureAsync(runtime with { GameDirectory = folder }, serverId, version, progress,
                    cancel.Token, folder, publishRuntime: false);
                // The prepared runtime is bound to the held lease and then saved with the earlier
                // metadata passed along.
                lease.BindRuntime(prepared);
                prepared.SavePrepared(existing);
            }, cancel.Token);
            state.Phase = "idle";
            state.Status = "Файлы сервера готовы.";
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            // Only a cancel of this install's own token counts as cancelled; other cancellations
            // fall to the general catch.
            state.Phase = "idle";
            state.Status = "Подготовка файлов отменена.";
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            (state.Phase, state.Error) = Failure(exception);
        }
        finally { contentCancel = null; }
        Post();
        // Re-checked after every outcome so ContentReady and the statuses match what is now on
        // disk.
        await CheckContentAsync();
    }

    /// <summary>
    /// ClientAccess answers that the server asks for its join password, or that the one given was
    /// wrong: the phase goes to "password", so that the page asks for it.
    /// </summary>
    private static (string Phase, string Message) Failure(Exception exception) =>
        exception is InvalidOperationException && exception.Message.Contains("пароль", StringComparison.OrdinalIgnoreCase)
            ? ("password", exception.Message) : ("idle", Describe(exception));

    private static bool Fits(ServerContentUpdates updates, ClientRuntime runtime, ServerContentRelease release)
    {
        // A missing file counts as not fitting as well, which sends the install to the client
        // feed; other exceptions go on to the install's catch.
        try { updates.CheckRuntimeVersion(runtime, release); return true; }
        catch (Exception exception) when (exception is InvalidDataException or FileNotFoundException) { return false; }
    }

    private void ShowProgress(InstallProgress progress)
    {
        state.Status = progress.Stage;
        state.CompletedBytes = progress.CompletedBytes;
        state.TotalBytes = progress.TotalBytes;
        // For example 250 of 1000 bytes gives 25; a zero total gives 0 instead of a division by
        // zero.
        state.ProgressPercent = progress.TotalBytes > 0 ? 100.0 * progress.CompletedBytes / progress.TotalBytes : 0;
        var now = DateTime.UtcNow;
        // Each stage counts its network bytes from zero again.
        if (progress.NetworkBytes < speedBytes) (speedBytes, speedTime) = (progress.NetworkBytes, now);
        else if ((now - speedTime).TotalSeconds >= 1)
        {
            // A sample is taken at most once per second; for example 3,000,000 more bytes after
            // 1.5 seconds gives 2,000,000 bytes per second.
            state.SpeedBytes = (long)((progress.NetworkBytes - speedBytes) / (now - speedTime).TotalSeconds);
            (speedBytes, speedTime) = (progress.NetworkBytes, now);
        }
        Post();
    }

    private void BrowseGame()
    {
        // Blocked during an install; a cancelled dialog returns null and nothing changes.
        if (contentCancel is not null || PickFolder(this, state.GamePath) is not { } folder) return;
        try
        {
            LauncherStorage.SaveGamePath(folder);
            // Reloaded instead of using folder directly, so the state shows the path as storage
            // keeps it.
            state.GamePath = LauncherStorage.LoadGamePath();
            var existing = ClientRuntime.LoadMetadata();
            // The chosen folder becomes the runtime's source, paired with the current server's
            // content directory, and is saved before the re-check.
            ClientRuntime.SelectSource(folder, ServerUpdates().ContentDirectory, existing).SaveSource(existing);
            _ = CheckContentAsync();
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            state.RuntimeStatus = exception.Message;
            Post();
        }
    }

    /// <summary>
    /// Sets SteamConnected from whether an active account id could be read, and rethrows a failure
    /// so callers still stop.
    /// </summary>
    private uint SteamAccount()
    {
        try
        {
            var id = LocalSteamIdentity.ActiveAccountId();
            state.SteamConnected = true;
            return id;
        }
        catch (InvalidOperationException)
        {
            state.SteamConnected = false;
            throw;
        }
    }

    private void PlayStatus(string status)
    {
        state.PlayStatus = status;
        Post();
    }

    /// <summary>The stored access session of the active Steam account, else a new local-key sign-in.</summary>
    private async Task<string?> ClientSessionAsync(CancellationToken cancel)
    {
        var accountId = SteamAccount();
        // A stored session for this account is reused; only when none is stored does
        // AuthorizeAsync run, reporting its steps through PlayStatus.
        return clientAccess!.LoadSession(accountId) ?? await clientAccess.AuthorizeAsync(accountId, PlayStatus, cancel);
    }

    /// <summary>
    /// Signs in, gets a launch ticket, hands its secret to the game and starts it, then follows the
    /// game's result; the lease is held until the game exits, so that the secret goes with it.
    /// </summary>
    private async Task PlayAsync(string? password)
    {
        // Play needs an idle or password phase, no running install, ready files and no pending
        // mandatory launcher update.
        if (state.PlayPhase is not ("idle" or "password") || contentCancel is not null || !state.ContentReady ||
            state.AppUpdateAvailable && state.AppUpdateMandatory) return;
        state.PlayPhase = "authorizing";
        state.PlayError = "";
        Post();
        try
        {
            var accountId = SteamAccount();
            var token = clientAccess!.LoadSession(accountId) ?? await clientAccess.AuthorizeAsync(accountId, PlayStatus, CancellationToken.None);
            var runtime = ClientRuntime.Load() ?? throw new InvalidDataException("Сначала подготовьте файлы сервера.");
            // The lease outlives the game: it is disposed only after WaitForExitAsync below.
            using var lease = runtime.AcquireLease();
            var ticket = await clientAccess.RequestLaunchAsync(state.SelectedServerId, token, CancellationToken.None, password);
            if (ticket is null)
            {
                // The stored session was refused: sign in again, once.
                token = await clientAccess.AuthorizeAsync(accountId, PlayStatus, CancellationToken.None);
                ticket = await clientAccess.RequestLaunchAsync(state.SelectedServerId, token, CancellationToken.None, password)
                    ?? throw new UnauthorizedAccessException("Сеанс Republic отозван. Войдите снова.");
            }
            // A result left by an earlier run is cleared before the secret is written, so the poll
            // below reads only this launch's answer.
            lease.ClearResult();
            lease.WriteSecret(ticket);
            using var game = Process.Start(runtime.StartInfo(ticket)) ?? throw new IOException("Не удалось запустить игру.");
            state.PlayPhase = "connecting";
            state.PlayStatus = "Подключаемся к серверу…";
            Post();
            // The wait for the game's answer is bounded by the ticket's lifetime; with ExpiresIn
            // 60 it gives up after about 60 seconds.
            var deadline = DateTime.UtcNow.AddSeconds(ticket.ExpiresIn);
            while (!game.HasExited)
            {
                // Polled every 500 ms, and the loop ends early if the game exits first.
                var result = lease.ReadResult();
                if (result is not null || DateTime.UtcNow > deadline)
                {
                    // The phase becomes playing whatever the answer; authenticated, failed with
                    // its message, another status, or no answer in time each set their own status
                    // and error.
                    state.PlayPhase = "playing";
                    state.PlayStatus = result?.Status == "authenticated" ? "Вы на сервере." : "Игра запущена.";
                    state.PlayError = result?.Status == "failed" ? result.Message : result is null ? "Сервер не подтвердил вход вовремя." : "";
                    Post();
                    break;
                }
                await Task.Delay(500);
            }
            // Waits for exit even after the loop breaks, so the lease stays held for as long as
            // the game runs.
            await game.WaitForExitAsync();
            state.PlayPhase = "idle";
            state.PlayStatus = "Игра завершена.";
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            (state.PlayPhase, state.PlayError) = Failure(exception);
        }
        Post();
    }
}
