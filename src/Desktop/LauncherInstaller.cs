using System.Text.Json;
using CyroZo.Core;
using Microsoft.Win32;

namespace CyroZo.Desktop;

internal sealed record LauncherInstallOptions(bool DesktopShortcut, bool StartMenuShortcut, bool AutoStart, bool RegisterUninstall);

internal sealed record LauncherInstallResult(string Executable, string Sha256);

/// <summary>
/// Installs the launcher into a folder with a receipt that names the executable and its SHA-256,
/// and removes exactly what it made again.
/// </summary>
internal sealed class LauncherInstaller
{
    private const string ExecutableName = "VelmeTix.exe", ReceiptName = ".dormezo-launcher.json",
        LockName = ".dormezo-launcher.lock", ShortcutName = "VelmeTix.lnk", EntryName = "VelmeTix";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run",
        UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + EntryName;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { MaxDepth = 4 };

    /// <summary>Shortcuts lists the links made; AutoStart and UninstallEntry say which registry values are ours.</summary>
    private sealed record Receipt(string Executable, string Sha256, List<string> Shortcuts, bool AutoStart, bool UninstallEntry);

    internal async Task<LauncherInstallResult> InstallAsync(string? sourceExecutable, string target, LauncherInstallOptions options)
    {
        if (sourceExecutable is null || !File.Exists(sourceExecutable)) throw new FileNotFoundException("Не найден файл лаунчера для установки.");
        var directory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(target));
        var executable = Path.Combine(directory, ExecutableName);
        foreach (var path in new[] { directory, executable, Path.Combine(directory, LockName), Path.Combine(directory, ReceiptName) })
            LauncherStorage.CheckPath(path);
        Directory.CreateDirectory(directory);
        if (!Path.GetFullPath(sourceExecutable).Equals(executable, StringComparison.OrdinalIgnoreCase))
        {
            var copy = executable + ".install";
            await SignedFeed.CopyToDiskAsync(sourceExecutable, copy, CancellationToken.None);
            File.Move(copy, executable, overwrite: true);
        }
        new FileStream(Path.Combine(directory, LockName), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None).Dispose();
        var sha = await SignedFeed.HashFileAsync(executable, CancellationToken.None);
        var shortcuts = new List<string>();
        if (options.DesktopShortcut) shortcuts.Add(CreateShortcut(Environment.SpecialFolder.DesktopDirectory, executable));
        if (options.StartMenuShortcut) shortcuts.Add(CreateShortcut(Environment.SpecialFolder.Programs, executable));
        if (options.AutoStart) SetRunValue(executable, true);
        if (options.RegisterUninstall)
        {
            using var key = Registry.CurrentUser.CreateSubKey(UninstallKey);
            key.SetValue("DisplayName", "VelmeTix");
            key.SetValue("DisplayVersion", typeof(LauncherInstaller).Assembly.GetName().Version?.ToString(3) ?? "0.2.0");
            key.SetValue("DisplayIcon", executable);
            key.SetValue("InstallLocation", directory);
            key.SetValue("UninstallString", $"\"{executable}\" --uninstall");
            key.SetValue("QuietUninstallString", $"\"{executable}\" --uninstall --quiet");
            key.SetValue("NoModify", 1);
            key.SetValue("NoRepair", 1);
        }
        WriteReceipt(executable, new Receipt(executable, sha, shortcuts, options.AutoStart, options.RegisterUninstall));
        return new LauncherInstallResult(executable, sha);
    }

    /// <summary>True when path is VelmeTix.exe in a folder whose receipt names this path and its current SHA-256.</summary>
    internal static bool IsInstalledExecutable(string? path)
    {
        if (string.IsNullOrEmpty(path) || !Path.GetFileName(path).Equals(ExecutableName, StringComparison.OrdinalIgnoreCase)) return false;
        try
        {
            var executable = Path.GetFullPath(path);
            var receipt = ReadReceipt(executable);
            return receipt.Sha256.Equals(SignedFeed.HashFileAsync(executable, CancellationToken.None).GetAwaiter().GetResult(),
                StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or JsonException)
        {
            return false;
        }
    }

    internal static string DefaultInstallDirectory() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "VelmeTix");

    /// <summary>
    /// Removes what InstallAsync made for the installed executable with this hash; downloaded mods,
    /// game copies and profiles stay, and only an emptied folder goes too.
    /// </summary>
    internal async Task UninstallAsync(string directory, string sha256, CancellationToken token)
    {
        directory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        var executable = Path.Combine(directory, ExecutableName);
        if (!IsInstalledExecutable(executable)) throw new InvalidDataException("Лаунчер в этой папке не установлен.");
        // IsInstalledExecutable has just matched the receipt's hash to the file.
        var receipt = ReadReceipt(executable);
        if (!receipt.Sha256.Equals(sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Установленный лаунчер изменился.");
        foreach (var shortcut in receipt.Shortcuts)
        {
            LauncherStorage.CheckPath(shortcut);
            if (Path.GetFileName(shortcut) == ShortcutName && File.Exists(shortcut)) File.Delete(shortcut);
        }
        if (receipt.AutoStart) SetRunValue(executable, false);
        if (receipt.UninstallEntry)
        {
            using var key = Registry.CurrentUser.OpenSubKey(UninstallKey);
            if (key?.GetValue("InstallLocation") is string location && location.Equals(directory, StringComparison.OrdinalIgnoreCase))
                Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false);
        }
        foreach (var name in new[] { ExecutableName, ReceiptName, LockName })
        {
            var path = Path.Combine(directory, name);
            LauncherStorage.CheckPath(path);
            if (File.Exists(path)) File.Delete(path);
        }
        if (!Directory.EnumerateFileSystemEntries(directory).Any()) Directory.Delete(directory);
    }

    internal static byte[] CaptureSelfUpdateReceipt(string executable)
    {
        ReadReceipt(Path.GetFullPath(executable));
        return LauncherUpdateClient.ReadLocal(ReceiptPath(Path.GetFullPath(executable)), 64 * 1024);
    }

    /// <summary>Records the swapped-in executable's hash once the file on disk carries it.</summary>
    internal static void CommitSelfUpdateReceipt(string executable, string newSha256)
    {
        executable = Path.GetFullPath(executable);
        if (!SignedFeed.HashFileAsync(executable, CancellationToken.None).GetAwaiter().GetResult().Equals(newSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Установленный файл не соответствует обновлению.");
        WriteReceipt(executable, ReadReceipt(executable) with { Sha256 = newSha256.ToUpperInvariant() });
    }

    internal static void RestoreSelfUpdateReceipt(string executable, byte[] bytes)
    {
        executable = Path.GetFullPath(executable);
        if (ParseReceipt(bytes, executable) is null) throw new InvalidDataException("Резервная запись установки повреждена.");
        LauncherUpdateClient.WriteDurable(ReceiptPath(executable), bytes);
    }

    /// <summary>Whether the per-user autostart entry starts this installed executable.</summary>
    internal static bool IsAutoStartEnabled(string executable)
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        return key?.GetValue(EntryName) as string == RunCommand(Path.GetFullPath(executable));
    }

    /// <summary>Writes or removes the same autostart entry as the install option, and records it in the receipt.</summary>
    internal static void SetAutoStart(string executable, bool enabled)
    {
        executable = Path.GetFullPath(executable);
        var receipt = ReadReceipt(executable);
        SetRunValue(executable, enabled);
        WriteReceipt(executable, receipt with { AutoStart = enabled });
    }

    private static string RunCommand(string executable) => $"\"{executable}\" --tray";

    private static void SetRunValue(string executable, bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (enabled) key.SetValue(EntryName, RunCommand(executable));
        else if (key.GetValue(EntryName) as string == RunCommand(executable)) key.DeleteValue(EntryName, throwOnMissingValue: false);
    }

    /// <summary>A shell link made through the Windows Script Host, which starts the launcher with --app.</summary>
    private static string CreateShortcut(Environment.SpecialFolder folder, string executable)
    {
        var path = Path.Combine(Environment.GetFolderPath(folder), ShortcutName);
        LauncherStorage.CheckPath(path);
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new PlatformNotSupportedException("Ярлыки Windows недоступны."))!;
        var link = shell.CreateShortcut(path);
        link.TargetPath = executable;
        link.Arguments = "--app";
        link.WorkingDirectory = Path.GetDirectoryName(executable);
        link.IconLocation = executable + ",0";
        link.Save();
        return path;
    }

    private static string ReceiptPath(string executable) => Path.Combine(Path.GetDirectoryName(executable)!, ReceiptName);

    private static Receipt ReadReceipt(string executable) =>
        ParseReceipt(LauncherUpdateClient.ReadLocal(ReceiptPath(executable), 64 * 1024), executable)
        ?? throw new InvalidDataException("Запись установки лаунчера повреждена.");

    private static Receipt? ParseReceipt(byte[] bytes, string executable)
    {
        var receipt = JsonSerializer.Deserialize<Receipt>(bytes, Json);
        return receipt is { Executable: { } named, Shortcuts: not null } && SignedFeed.IsSha256(receipt.Sha256) &&
            named.Equals(executable, StringComparison.OrdinalIgnoreCase) ? receipt : null;
    }

    private static void WriteReceipt(string executable, Receipt receipt) =>
        LauncherUpdateClient.WriteDurable(ReceiptPath(executable), JsonSerializer.SerializeToUtf8Bytes(receipt, Json));
}
