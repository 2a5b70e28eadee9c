/*
 * Holds the launcher's visible state as one mutable object with public setters and no logic of its
 * own. It covers install and game paths, setup progress, account and passport data, content
 * download counters, server and news lists, play status and self-update status. Progress is
 * recorded as strings naming phases (such as "idle", "welcome", "login", "setup" and "loading")
 * alongside booleans, byte counts and percentages. Every default here is the state before any work
 * has run.
 */
namespace CyroZo.Desktop;

public sealed class LauncherState
{
    public string AppVersion { get; set; } = typeof(LauncherState).Assembly.GetName().Version?.ToString(3) ?? "0.2.0";
    public string InstallPath { get; set; } = "";
    public string GamePath { get; set; } = "";
    public string ClientPath { get; set; } = "";
    public string SetupStage { get; set; } = "welcome";
    public string SetupStatus { get; set; } = "";
    public bool AccountConfigKnown { get; set; }
    public bool AccountEnabled { get; set; }
    public bool AccountMailReady { get; set; }
    public bool AccountChatReady { get; set; }
    public string AccountDossierPhase { get; set; } = "idle";
    public bool AccountBusy { get; set; }
    public bool AccountOpen { get; set; }
    public string AccountPhase { get; set; } = "login";
    public string AccountError { get; set; } = "";
    public string AccountNotice { get; set; } = "";
    public RepublicAccount? Account { get; set; }
    public RepublicPassport? AccountPassport { get; set; }
    public string Mode { get; set; } = "setup";
    public bool WindowVisible { get; set; }
    public long ExeBytes { get; set; }
    public long FreeBytes { get; set; }
    public double SetupProgress { get; set; }
    public bool SetupBusy { get; set; }
    public long PackageBytes { get; set; }
    public double ProgressPercent { get; set; }
    public long CompletedBytes { get; set; }
    public long TotalBytes { get; set; }
    public long SpeedBytes { get; set; }
    public string ManifestStatus { get; set; } = "loading";
    public string ContentVersion { get; set; } = "";
    public string ReleaseVersion { get; set; } = "";
    public bool ContentReady { get; set; }
    public bool ContentPresent { get; set; }
    public bool AutoStart { get; set; }
    public string Phase { get; set; } = "idle";
    /// <summary>
    /// The default Russian text says release information is being fetched, which pairs with
    /// ManifestStatus starting as "loading".
    /// </summary>
    public string Status { get; set; } = "Получаем сведения о выпуске…";
    public string Error { get; set; } = "";
    public string LastChecked { get; set; } = "";
    public bool ChatOpen { get; set; }

    /// <summary>
    /// Both lists start empty rather than null, so they can be enumerated before any catalog has
    /// loaded.
    /// </summary>
    public IReadOnlyList<ServerEntry> Servers { get; set; } = [];
    public IReadOnlyList<NewsEntry> News { get; set; } = [];
    public string SelectedServerId { get; set; } = "";
    public string CatalogNotice { get; set; } = "";
    public bool ServerRefreshBusy { get; set; }
    public bool SteamConnected { get; set; }
    /// <summary>
    /// The default prompt asks the user to choose a server and press Play, matching PlayPhase
    /// starting as "idle".
    /// </summary>
    public string PlayStatus { get; set; } = "Выберите сервер и нажмите «Играть».";
    public string PlayPhase { get; set; } = "idle";
    public string PlayError { get; set; } = "";
    public string RuntimeStatus { get; set; } = "";

    public string AppUpdatePhase { get; set; } = "idle";
    public string AppUpdateVersion { get; set; } = "";
    public string AppUpdateNotes { get; set; } = "";
    /// <summary>
    /// The default text says no update check has run yet, in step with AppUpdatePhase "idle" and
    /// AppUpdateAvailable false.
    /// </summary>
    public string AppUpdateStatus { get; set; } = "Проверка обновлений ещё не выполнена.";
    public string AppUpdateError { get; set; } = "";
    public double AppUpdateProgress { get; set; }
    public bool AppUpdateAvailable { get; set; }
    public bool AppUpdateMandatory { get; set; }
    public bool CanSelfUpdate { get; set; }
    public bool ContentUpdateAvailable { get; set; }
}
