/*
 * Hosts the launcher's page in a WebView2 and routes its messages. The constructor lays out the
 * page beside a collapsed chat column and fills the setup fields. Start loads the page through
 * LoadPageAsync and, unless standalone, adds the tray and runs StartLauncherAsync. ServeResource
 * answers requests on the fixed origin from the news images or embedded resources, Command
 * dispatches page messages to the partial class's handlers, and Post gathers state changes into
 * one serialized message. The standalone mode drives setup by running this executable as a child
 * installer; the installed mode handles its own updates, autostart and news.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CyroZo.Core;
using CyroZo.Desktop;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace CyroZo;

/// <summary>
/// The launcher window: a WebView2 that shows the launcher's own page, served from embedded
/// resources on one fixed origin. LauncherState is the page's model; after every change the whole
/// state is posted to the page, and the page's commands come back as messages {type, …}.
/// </summary>
internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// ServeResource answers every request under this origin, and only messages whose source starts
    /// with it are obeyed.
    /// </summary>
    private const string Origin = "https://launcher.velmetix.invalid/";
    /// <summary>
    /// Web defaults serialize the state with camelCase property names.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    // Status is the page's last word on installing the server's files; the release check has its own line.
    private readonly LauncherState state = new() { Status = "" };
    /// <summary>
    /// True when running as the setup program: a smaller window, no tray or start jobs, and closing
    /// really closes.
    /// </summary>
    private readonly bool standalone;
    private readonly WebView2 page = new();
    /// <summary>
    /// Hidden until the chat opens; the second grid column is Auto, so it takes this fixed width
    /// only while the view is visible.
    /// </summary>
    private readonly WebView2 chatView = new() { Width = 440, Visibility = Visibility.Collapsed };
    /// <summary>
    /// One environment shared by the page and the chat, created on first request with its data
    /// folder under the launcher's data root.
    /// </summary>
    private Task<CoreWebView2Environment>? environment;
    private LauncherTray? tray;
    /// <summary>
    /// exiting and shutdownAllowed let OnClosing close for real; postQueued marks a state post
    /// already waiting on the dispatcher.
    /// </summary>
    private bool exiting, shutdownAllowed, postQueued;
    /// <summary>
    /// Set by a successful setup; LaunchInstalled does nothing until then.
    /// </summary>
    private string? installedExecutable;
    private LauncherUpdateClient? appUpdates;
    private LauncherAppRelease? appRelease;
    private WebsiteNews? news;
    /// <summary>
    /// Covers of the current news snapshot keyed by request path, checked by ServeResource before
    /// the embedded files.
    /// </summary>
    private IReadOnlyDictionary<string, byte[]> newsImages = new Dictionary<string, byte[]>();

    internal MainWindow(string? target, bool standalone)
    {
        this.standalone = standalone;
        Title = "VelmeTix";
        Width = standalone ? 760 : 1200;
        Height = standalone ? 560 : 760;
        MinWidth = 640;
        MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(page);
        Grid.SetColumn(chatView, 1);
        grid.Children.Add(chatView);
        Content = grid;
        state.Mode = standalone ? "setup" : "launcher";
        state.InstallPath = Path.GetFullPath(target ?? LauncherInstaller.DefaultInstallDirectory());
        // The launcher's own executable size, or 0 when the process path is unknown or the file is
        // missing.
        state.ExeBytes = Environment.ProcessPath is { } self && File.Exists(self) ? new FileInfo(self).Length : 0;
        state.FreeBytes = FreeBytes(state.InstallPath);
        // The page learns whether the window is shown, including hides to the tray and reveals
        // from it.
        IsVisibleChanged += (_, _) => { state.WindowVisible = IsVisible; Post(); };
    }

    /// <summary>Loads the page and, unless standalone, puts the launcher in the tray and starts its jobs.</summary>
    internal void Start(bool hidden)
    {
        if (!standalone)
        {
            // The tray's third action reveals the window and then opens the chat.
            tray = new LauncherTray(this, Reveal, Exit, () => { Reveal(); _ = OpenChatAsync(); });
            _ = StartLauncherAsync();
        }
        // WebView2 finishes its start only once the window has a handle, so a hidden start loads
        // the page on the first reveal; the state it shows is kept here meanwhile.
        _ = LoadPageAsync();
        if (!hidden) Show();
    }

    internal void Reveal()
    {
        Show();
        // Show alone does not restore a minimized window, so the state is set to normal before
        // Activate.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>
    /// Once set, OnClosing lets the window close instead of hiding it.
    /// </summary>
    internal void AllowSystemShutdown() => shutdownAllowed = true;

    protected override void OnClosing(CancelEventArgs e)
    {
        // The installed launcher keeps running in the tray; closing only hides it.
        if (!standalone && !exiting && !shutdownAllowed)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Each helper is null-checked because a standalone window never creates most of them.
        tray?.Dispose();
        notifications?.Dispose();
        news?.Dispose();
        appUpdates?.Dispose();
        accessHttp?.Dispose();
        feedHttp?.Dispose();
        base.OnClosed(e);
    }

    private void Exit()
    {
        // Lets OnClosing pass when Shutdown closes the window.
        exiting = true;
        tray?.Dispose();
        tray = null;
        Application.Current.Shutdown();
    }

    private Task<CoreWebView2Environment> WebEnvironment() =>
        environment ??= CoreWebView2Environment.CreateAsync(null, Path.Combine(LauncherStorage.DataRoot, "WebView2"));

    private async Task LoadPageAsync()
    {
        await page.EnsureCoreWebView2Async(await WebEnvironment());
        var core = page.CoreWebView2;
        // Every request under the origin, of any resource kind, is routed to ServeResource.
        core.AddWebResourceRequestedFilter(Origin + "*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += ServeResource;
        core.WebMessageReceived += (_, e) =>
        {
            // Only the launcher's own page may send commands.
            if (!e.Source.StartsWith(Origin, StringComparison.Ordinal)) return;
            try
            {
                // The root is cloned so it stays usable after the document is disposed; malformed
                // JSON is dropped by the catch.
                using var message = JsonDocument.Parse(e.WebMessageAsJson);
                Command(message.RootElement.Clone());
            }
            catch (JsonException) { }
        };
        core.Navigate(Origin + "index.html");
    }

    /// <summary>The page's files from the embedded resources, and the news covers from the snapshot.</summary>
    private void ServeResource(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        // The path without its leading slash is both the image key and the resource name suffix; a
        // request for /app.js looks up CyroZo.ui.app.js.
        var path = new Uri(e.Request.Uri).AbsolutePath.TrimStart('/');
        byte[]? body = null;
        if (newsImages.TryGetValue(path, out var image)) body = image;
        else if (typeof(MainWindow).Assembly.GetManifestResourceStream("CyroZo.ui." + path) is { } stream)
            using (stream) { body = new byte[stream.Length]; stream.ReadExactly(body); }
        // Only html, js and jpg get their own types; anything else is served as octet-stream.
        var type = Path.GetExtension(path) switch
        {
            ".html" => "text/html; charset=utf-8", ".js" => "text/javascript; charset=utf-8", ".jpg" => "image/jpeg", _ => "application/octet-stream",
        };
        // A null body becomes a 404 with no content, and every answer forbids caching so the
        // browser cache is never used.
        e.Response = page.CoreWebView2.Environment.CreateWebResourceResponse(
            body is null ? null : new MemoryStream(body), body is null ? 404 : 200, body is null ? "Not Found" : "OK",
            "Content-Type: " + type + "\r\nCache-Control: no-store");
    }

    /// <summary>Posts the whole state once the current work item is done, so bursts of changes go out together.</summary>
    private void Post()
    {
        // Many Post calls in one work item schedule a single send; the flag clears when the send
        // runs, so a later change schedules another.
        if (postQueued) return;
        postQueued = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            postQueued = false;
            // Before the page's core exists nothing is sent; the page's ready command posts the
            // state once it loads.
            page.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(state, Json));
        });
    }

    /// <summary>
    /// Missing fields and non-string values both read as an empty string, so callers never get
    /// null.
    /// </summary>
    private static string Text(JsonElement message, string name) =>
        message.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";

    /// <summary>
    /// Only a JSON true counts; false, a missing field or the string "true" read as false.
    /// </summary>
    private static bool Flag(JsonElement message, string name) =>
        message.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;

    private void Command(JsonElement message)
    {
        switch (Text(message, "type"))
        {
            case "ready": Post(); break;
            case "browseInstall": BrowseInstall(); break;
            case "install": _ = InstallLauncherAsync(message); break;
            case "launchInstalled": LaunchInstalled(); break;
            case "appUpdate": _ = UpdateLauncherAsync(); break;
            case "autostart": SwitchAutoStart(Flag(message, "enabled")); break;
            case "selectServer": SelectServer(Text(message, "id")); break;
            case "refreshServers": _ = RefreshServersAsync(); break;
            case "browseGame": BrowseGame(); break;
            case "installContent": _ = InstallContentAsync(Text(message, "password")); break;
            case "cancelContent": contentCancel?.Cancel(); break;
            // Unlike installContent, play passes null when the password is absent or not a string.
            case "play": _ = PlayAsync(message.TryGetProperty("password", out var password) && password.ValueKind == JsonValueKind.String ? password.GetString() : null); break;
            // Every other type, including unknown ones, goes to AccountCommand, which ignores what
            // it does not match.
            default: AccountCommand(message); break;
        }
    }

    /// <summary>Network failures read as one plain message; the project's own messages pass as they are.</summary>
    private static string Describe(Exception exception) => exception switch
    {
        HttpRequestException or TaskCanceledException => "Нет связи с сервером. Проверьте подключение к интернету.",
        _ => exception.Message,
    };

    private static long FreeBytes(string path)
    {
        // Free space on the path's drive, or 0 when the path is invalid or the drive cannot be
        // read.
        try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!).AvailableFreeSpace; }
        catch (Exception exception) when (exception is IOException or ArgumentException or UnauthorizedAccessException) { return 0; }
    }

    private static string? PickFolder(Window owner, string initial)
    {
        // An initial folder that does not exist is replaced by an empty one.
        var dialog = new Microsoft.Win32.OpenFolderDialog { InitialDirectory = Directory.Exists(initial) ? initial : "" };
        return dialog.ShowDialog(owner) == true ? dialog.FolderName : null;
    }

    private void BrowseInstall()
    {
        // Ignored during setup; a cancelled dialog leaves the path as it was.
        if (state.SetupBusy || PickFolder(this, state.InstallPath) is not { } folder) return;
        state.InstallPath = folder;
        state.FreeBytes = FreeBytes(folder);
        Post();
    }

    /// <summary>
    /// Runs this executable as a child in its --install-launcher mode, with the result file in the
    /// temporary folder, and turns its exit code and result into the setup state.
    /// </summary>
    private async Task InstallLauncherAsync(JsonElement options)
    {
        if (state.SetupBusy) return;
        state.SetupBusy = true;
        state.SetupStage = "installing";
        state.SetupStatus = "Устанавливаем лаунчер…";
        state.SetupProgress = 0;
        Post();
        // A fresh name per run, so a result left by an earlier run is not read; the finally
        // deletes it.
        var result = Path.Combine(Path.GetTempPath(), "velmetix-setup-" + Guid.NewGuid().ToString("N") + ".json");
        try
        {
            // ArgumentList passes each argument separately, so a target path with spaces needs no
            // quoting.
            var start = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false };
            foreach (var argument in new[] { "--install-launcher", "--target", state.InstallPath }) start.ArgumentList.Add(argument);
            // Each page option that is true adds its flag; options that are missing or false add
            // nothing.
            foreach (var (name, flag) in new[] { ("desktopShortcut", "--desktop-shortcut"), ("startMenuShortcut", "--startmenu-shortcut"),
                ("autoStart", "--autostart"), ("registerUninstall", "--register-uninstall") })
                if (Flag(options, name)) start.ArgumentList.Add(flag);
            start.ArgumentList.Add("--result");
            start.ArgumentList.Add(result);
            using var process = Process.Start(start) ?? throw new IOException("Не удалось запустить установку.");
            await process.WaitForExitAsync();
            // The child may not have written a report, so it is parsed only when the file exists.
            using var report = File.Exists(result) ? JsonDocument.Parse(await File.ReadAllTextAsync(result)) : null;
            switch (process.ExitCode)
            {
                // Codes 0 and 3 both mean the launcher was installed, 3 adding that the report
                // could not be saved; without a report the executable falls back to VelmeTix.exe
                // in the target.
                case 0 or 3:
                    installedExecutable = report?.RootElement.GetProperty("result").GetProperty("Executable").GetString()
                        ?? Path.Combine(state.InstallPath, "VelmeTix.exe");
                    state.SetupStage = "done";
                    state.SetupProgress = 100;
                    state.SetupStatus = "Лаунчер установлен в " + Path.GetDirectoryName(installedExecutable) +
                        (process.ExitCode == 3 ? ". Отчёт установки сохранить не удалось." : ".");
                    break;
                default:
                    state.SetupStage = "error";
                    // Any other code shows the report's message when present, else the code
                    // itself, such as code 2.
                    state.SetupStatus = "Установка не выполнена: " +
                        (report is not null && report.RootElement.TryGetProperty("message", out var text) ? text.GetString() : "код " + process.ExitCode);
                    break;
            }
        }
        catch (Exception exception) when (exception is IOException or JsonException or KeyNotFoundException or InvalidOperationException or Win32Exception)
        {
            state.SetupStage = "error";
            state.SetupStatus = "Установка не выполнена: " + exception.Message;
        }
        finally
        {
            // The result file is removed and the busy flag cleared whatever the outcome.
            if (File.Exists(result)) File.Delete(result);
            state.SetupBusy = false;
            Post();
        }
    }

    private void LaunchInstalled()
    {
        if (installedExecutable is null) return;
        // Starts the installed copy in its --app mode from its own folder, then closes this setup
        // window.
        Process.Start(new ProcessStartInfo(installedExecutable, "--app") { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(installedExecutable)! })?.Dispose();
        Close();
    }

    /// <summary>The launcher's jobs at start: its own update, autostart, news, servers, account and files.</summary>
    private async Task StartLauncherAsync()
    {
        // Self-update and autostart are offered only when this process runs as the installed
        // executable.
        state.CanSelfUpdate = LauncherInstaller.IsInstalledExecutable(Environment.ProcessPath);
        if (state.CanSelfUpdate) state.AutoStart = LauncherInstaller.IsAutoStartEnabled(Environment.ProcessPath!);
        // StartGame runs first because the jobs below need its clients and services.
        StartGame();
        await Task.WhenAll(CheckLauncherUpdateAsync(), LoadNewsAsync(), RefreshAccountAsync(), CheckContentAsync());
    }

    private async Task CheckLauncherUpdateAsync()
    {
        state.AppUpdatePhase = "checking";
        state.AppUpdateStatus = "Проверяем обновления лаунчера…";
        Post();
        try
        {
            // Made once, keeping its downloads under the data root.
            appUpdates ??= new LauncherUpdateClient(LauncherConfig.AppUpdateUri, LauncherConfig.PublicKey(),
                Path.Combine(LauncherStorage.DataRoot, "app-updates"));
            appRelease = await appUpdates.CheckAsync(state.AppVersion, CancellationToken.None);
            // A null release means the running version is current.
            state.AppUpdateAvailable = appRelease is not null;
            state.AppUpdateVersion = appRelease?.Version ?? "";
            state.AppUpdateNotes = appRelease?.Notes ?? "";
            state.AppUpdateMandatory = appRelease?.Mandatory ?? false;
            state.AppUpdatePhase = appRelease is null ? "current" : "available";
            state.AppUpdateStatus = appRelease is null ? "Установлена последняя версия лаунчера." : $"Доступна версия {appRelease.Version}.";
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            state.AppUpdatePhase = "error";
            state.AppUpdateStatus = "Не удалось проверить обновления лаунчера.";
            state.AppUpdateError = Describe(exception);
        }
        Post();
    }

    /// <summary>Downloads the release, hands it to the update worker and quits so that the worker can replace the executable.</summary>
    private async Task UpdateLauncherAsync()
    {
        // Needs a checked release, an installed executable and no download already running.
        if (appUpdates is null || appRelease is null || !state.CanSelfUpdate || state.AppUpdatePhase == "downloading") return;
        state.AppUpdateError = "";
        // The update is refused while the game is running.
        if (DORMEZO_ClientInstallation.GameRunning())
        {
            state.AppUpdateError = "Закройте игру перед обновлением лаунчера.";
            Post();
            return;
        }
        state.AppUpdatePhase = "downloading";
        state.AppUpdateStatus = $"Загружаем версию {appRelease.Version}…";
        state.AppUpdateProgress = 0;
        Post();
        try
        {
            // Progress arrives as a fraction and is shown as a percent, so 0.42 shows as 42.
            var staged = await appUpdates.DownloadAsync(appRelease, new Progress<double>(fraction => { state.AppUpdateProgress = fraction * 100; Post(); }));
            using var worker = Process.Start(LauncherSelfUpdate.PrepareApply(Environment.ProcessPath!, staged))
                ?? throw new IOException("Не удалось запустить обновление.");
            state.AppUpdatePhase = "applying";
            state.AppUpdateStatus = "Устанавливаем обновление, лаунчер перезапустится.";
            Post();
            Exit();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // A failed download or worker start returns to available so the update can be tried
            // again.
            state.AppUpdatePhase = "available";
            state.AppUpdateError = Describe(exception);
            Post();
        }
    }

    private void SwitchAutoStart(bool enabled)
    {
        // Autostart is changed only for the installed executable.
        if (!state.CanSelfUpdate) return;
        try
        {
            LauncherInstaller.SetAutoStart(Environment.ProcessPath!, enabled);
            // Read back after setting, so the state shows what actually took effect.
            state.AutoStart = LauncherInstaller.IsAutoStartEnabled(Environment.ProcessPath!);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            state.Error = exception.Message;
        }
        Post();
    }

    /// <summary>The cached snapshot first, then the site; a failed fetch keeps what is shown.</summary>
    private async Task LoadNewsAsync()
    {
        // Made once; its HTTP handler does not follow redirects.
        news ??= new WebsiteNews(Path.Combine(LauncherStorage.DataRoot, "news-cache.json"),
            new HttpClientHandler { AllowAutoRedirect = false }, () => DateTimeOffset.UtcNow);
        // The cache is shown only while no news is, so a refresh does not swap newer items back
        // for cached ones.
        if (state.News.Count == 0 && await news.ReadCacheAsync(CancellationToken.None) is { } cached) ShowNews(cached);
        // A failed fetch is ignored, leaving the cached or earlier news on the page.
        try { ShowNews(await news.FetchAsync(CancellationToken.None)); }
        catch (Exception exception) when (exception is not OutOfMemoryException) { }
    }

    private void ShowNews(WebsiteNewsSnapshot snapshot)
    {
        // Images and items change together, so ServeResource serves the covers of the news just
        // shown.
        newsImages = snapshot.Images;
        state.News = snapshot.News;
        Post();
    }
}
