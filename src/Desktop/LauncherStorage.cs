/*
 * Keeps launcher preferences as a small JSON object in a per-user data folder, and decides where
 * that folder and the install directory are. Each read and write first runs CheckPath, which
 * throws on any reparse point along the route. A settings file larger than 16 KiB is ignored.
 * Reads fall back quietly to defaults or null on any error. SavePreference reads the whole object,
 * replaces one key, writes a temporary file and renames it over the original, so other keys
 * survive.
 */
using System.Text.Json;

namespace CyroZo.Desktop;

internal static class LauncherStorage
{
    /// <summary>
    /// Evaluated once per process: when a D: drive exists the data lives under a per-user folder
    /// there, otherwise under the local application data folder.
    /// </summary>
    public static string DataRoot { get; } = Directory.Exists("D:\\")
        ? Path.Combine("D:\\", "VelmeTix Launcher Data", Environment.UserName)
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelmeTix", "Launcher");

    /// <summary>
    /// Uses the running executable's own folder when it is an installed copy, and otherwise the
    /// installer's default location.
    /// </summary>
    public static string InstallRoot
        => LauncherInstaller.IsInstalledExecutable(Environment.ProcessPath)
            ? Path.GetDirectoryName(Path.GetFullPath(Environment.ProcessPath!))!
            : LauncherInstaller.DefaultInstallDirectory();

    private static string SettingsFile => Path.Combine(DataRoot, "preferences.json");

    /// <summary>
    /// Walks from the full path up through each parent until GetDirectoryName returns null at the
    /// root: DataRoot\preferences.json, then DataRoot, then its parents, then the drive root.
    /// Missing entries are skipped, so the check works before anything exists; other errors
    /// propagate.
    /// </summary>
    public static void CheckPath(string path)
    {
        // File.Exists follows links. Inspect the complete route lexically so any
        // entry beneath the local data root cannot redirect trusted files away.
        for (var item = Path.GetFullPath(path); item is not null; item = Path.GetDirectoryName(item))
            try
            {
                if ((File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Ссылки в папке данных лаунчера не поддерживаются.");
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
    }

    public static string LoadGamePath()
    {
        try
        {
            CheckPath(SettingsFile);
            if (!File.Exists(SettingsFile) || new FileInfo(SettingsFile).Length > 16 * 1024)
                return LauncherConfig.DefaultTarget();
            using var document = JsonDocument.Parse(File.ReadAllText(SettingsFile));
            var value = document.RootElement.GetProperty("gamePath").GetString();
            // Only an absolute, non-blank path is accepted. A missing gamePath property or a
            // non-string value throws and lands in the catch, which also returns the default
            // target.
            return !string.IsNullOrWhiteSpace(value) && Path.IsPathFullyQualified(value)
                ? Path.GetFullPath(value)
                : LauncherConfig.DefaultTarget();
        }
        catch { return LauncherConfig.DefaultTarget(); }
    }

    public static void SaveGamePath(string value) => SavePreference("gamePath", Path.GetFullPath(value));

    public static string? LoadSelectedServer()
    {
        // Returns null both when the key is absent and when it holds a non-string value such as a
        // number.
        return ReadPreferences().TryGetValue("selectedServerId", out var value)
            && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }

    public static void SaveSelectedServer(string value) => SavePreference("selectedServerId", value);

    private static Dictionary<string, JsonElement> ReadPreferences()
    {
        try
        {
            CheckPath(SettingsFile);
            if (!File.Exists(SettingsFile) || new FileInfo(SettingsFile).Length > 16 * 1024)
                return [];
            return JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(SettingsFile))
                ?? [];
        }
        catch { return []; }
    }

    private static void SavePreference(string key, string value)
    {
        CheckPath(DataRoot);
        CheckPath(SettingsFile);
        // The temporary name is checked too, because it is written and then renamed onto the
        // settings file.
        CheckPath(SettingsFile + ".tmp");
        var preferences = ReadPreferences();
        // Serializing the value into a JsonElement keeps every entry the same type as the ones
        // read back, so the whole dictionary is rewritten together.
        preferences[key] = JsonSerializer.SerializeToElement(value);
        Directory.CreateDirectory(DataRoot);
        var temporary = SettingsFile + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(preferences));
        File.Move(temporary, SettingsFile, overwrite: true);
    }
}
