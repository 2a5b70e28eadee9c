/*
 * Uninstalls the launcher in two processes. The first run checks that it is the installed
 * executable, asks the user, copies itself into a new GUID-named folder under DataRoot\Uninstall,
 * confirms the copy's SHA-256 matches, and starts the copy with the install directory, that hash
 * and its own process id. The copy, run with --uninstall-worker, checks its own hash against the
 * one passed in, waits for the first process to exit, and calls LauncherInstaller.UninstallAsync.
 * If the copy is running from an owned helper folder, the finally block starts a hidden PowerShell
 * script that deletes the copy after this process exits.
 */
namespace CyroZo.Desktop;

using System.Diagnostics;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Windows;

internal static class UninstallBootstrap
{
    /// <summary>
    /// Returns false only when an exception is caught; declining the prompt and starting the worker
    /// both return true. Flags are matched against args by exact string equality.
    /// </summary>
    public static async Task<bool> RunAsync(string[] args)
    {
        // Set only after the worker confirms it runs from an owned helper copy; the finally block
        // uses it to schedule deleting that copy.
        string? helperInstallation = null;
        try
        {
            if (!args.Contains("--uninstall-worker"))
            {
                string current = Environment.ProcessPath!;
                if (!LauncherInstaller.IsInstalledExecutable(current))
                {
                    throw new InvalidDataException("Эта копия лаунчера не зарегистрирована как установленная.");
                }

                if (MessageBox.Show(
                        "Удалить лаунчер Republic Roleplay? Скачанные моды и личные файлы будут сохранены.",
                        "Republic Roleplay",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    return true;
                }

                // The source is hashed before copying and the copy is hashed afterwards, so the
                // worker starts only if it is byte-identical to the installed executable.
                string currentSha = await HashAsync(current);
                // The "N" format gives 32 hex digits without dashes, which is the folder-name form
                // IsOwnedHelper later requires.
                string helperDirectory = Path.Combine(LauncherStorage.DataRoot, "Uninstall", Guid.NewGuid().ToString("N"));
                LauncherStorage.CheckPath(helperDirectory);
                Directory.CreateDirectory(helperDirectory);
                string helper = Path.Combine(helperDirectory, "VelmeTix.exe");
                File.Copy(current, helper);
                if (!string.Equals(await HashAsync(helper), currentSha, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("Не удалось подготовить удаление.");
                }

                ProcessStartInfo worker = new(helper)
                {
                    UseShellExecute = false
                };
                // ArgumentList passes each value as its own argument, so an install path
                // containing spaces stays a single argument.
                foreach (string value in new[]
                         {
                             "--uninstall",
                             "--uninstall-worker",
                             "--directory",
                             Path.GetDirectoryName(current)!,
                             "--sha256",
                             currentSha,
                             "--parent",
                             Environment.ProcessId.ToString()
                         })
                {
                    worker.ArgumentList.Add(value);
                }

                // The launcher does not wait for the worker; the worker waits on this process id
                // instead.
                Process.Start(worker);
                return true;
            }

            string? directory = Arg(args, "--directory");
            if (directory is null)
            {
                throw new ArgumentException("Не указана папка лаунчера.");
            }

            string? sha = Arg(args, "--sha256");
            if (sha is null)
            {
                throw new ArgumentException("Не указана версия лаунчера.");
            }

            // The worker rehashes its own executable and compares it with the hash passed in
            // before anything is removed.
            if (!string.Equals(
                    await HashAsync(Environment.ProcessPath!),
                    sha,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Помощник удаления не соответствует установленной версии.");
            }

            // A worker started from anywhere else leaves helperInstallation null, so nothing is
            // scheduled for deletion.
            if (IsOwnedHelper(Environment.ProcessPath!))
            {
                helperInstallation = Environment.ProcessPath;
            }

            // A missing or non-numeric --parent skips the wait. An ArgumentException here means
            // the parent has already exited. A timeout raises a cancellation exception, which
            // reaches the outer catch, and the uninstall fails.
            if (int.TryParse(Arg(args, "--parent"), out int parent))
            {
                try
                {
                    using Process process = Process.GetProcessById(parent);
                    using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(15));
                    await process.WaitForExitAsync(timeout.Token);
                }
                catch (ArgumentException)
                {
                }
            }

            await new LauncherInstaller().UninstallAsync(directory, sha, CancellationToken.None);
            // --quiet suppresses both the success and the error message boxes.
            if (!args.Contains("--quiet"))
            {
                MessageBox.Show(
                    "Лаунчер удалён. Скачанные моды и личные файлы сохранены.",
                    "Republic Roleplay",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }

            return true;
        }
        catch (Exception exception)
        {
            if (!args.Contains("--quiet"))
            {
                MessageBox.Show(
                    "Не удалось удалить лаунчер: " + exception.Message,
                    "Republic Roleplay",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }

            return false;
        }
        finally
        {
            // Runs on success and on failure alike. Errors are swallowed here so that cleanup
            // cannot change the returned result.
            try
            {
                if (helperInstallation is not null)
                {
                    // Hashing at this point lets the script delete the file only if it still has
                    // these exact contents.
                    string helperSha = await HashAsync(helperInstallation);
                    ScheduleHelperCleanup(helperInstallation, helperSha);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// The name must be VelmeTix.exe, the parent folder name must be a 32-hex-digit GUID directly
    /// under DataRoot\Uninstall, and neither the file nor its folder may be a reparse point.
    /// </summary>
    private static bool IsOwnedHelper(string path)
    {
        LauncherStorage.CheckPath(path);
        // The directory containing the file must be the GUID folder itself, and that folder's
        // parent must be DataRoot\Uninstall.
        string uninstall = Path.GetDirectoryName(Path.GetFullPath(path))!;
        return Path.GetFileName(path) == "VelmeTix.exe" &&
               Guid.TryParseExact(Path.GetFileName(uninstall), "N", out _) &&
               string.Equals(
                   Path.GetDirectoryName(uninstall),
                   Path.Combine(LauncherStorage.DataRoot, "Uninstall"),
                   StringComparison.OrdinalIgnoreCase) &&
               (File.GetAttributes(uninstall) & FileAttributes.ReparsePoint) == 0 &&
               (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0;
    }

    private static void ScheduleHelperCleanup(string path, string sha)
    {
        // Doubling single quotes escapes them inside a PowerShell single-quoted literal, so a path
        // such as C:\O'Neil becomes 'C:\O''Neil'.
        string quoted = "'" + path.Replace("'", "''") + "'";
        string errorPath = Path.Combine(LauncherStorage.DataRoot, "uninstall-cleanup-error.txt");
        LauncherStorage.CheckPath(errorPath);
        string quotedErrorPath = "'" + errorPath.Replace("'", "''") + "'";
        // The script waits up to 120 seconds for this process and exits if it is still running. It
        // also stops if any ancestor folder, the folder itself or the file is a reparse point. It
        // hashes the file to dash-free hex and deletes the file only if the hash matches, since
        // -eq compares strings case-insensitively. It then removes the folder if the folder is
        // empty. Any error message goes to errorPath.
        string script =
            "$ErrorActionPreference='Stop'; try { $owned=" + quoted +
            "; Wait-Process -Id " + Environment.ProcessId +
            " -Timeout 120 -ErrorAction SilentlyContinue; if(Get-Process -Id " +
            Environment.ProcessId +
            " -ErrorAction SilentlyContinue){exit}; $parent=[IO.Path]::GetDirectoryName($owned); " +
            "for($ancestor=$parent;![string]::IsNullOrEmpty($ancestor);$ancestor=[IO.Path]::GetDirectoryName($ancestor)){if(((Get-Item -LiteralPath $ancestor -Force).Attributes -band [IO.FileAttributes]::ReparsePoint) -ne 0){exit}}; " +
            "if(((Get-Item -LiteralPath $parent).Attributes -band [IO.FileAttributes]::ReparsePoint) -ne 0){exit}; " +
            "if(((Get-Item -LiteralPath $owned).Attributes -band [IO.FileAttributes]::ReparsePoint) -ne 0){exit}; " +
            "$stream=[IO.File]::OpenRead($owned); $digest=[Security.Cryptography.SHA256]::Create(); try{$actual=[BitConverter]::ToString($digest.ComputeHash($stream)).Replace('-','')}finally{$stream.Dispose();$digest.Dispose()}; " +
            "if($actual -eq '" + sha + "'){Remove-Item -LiteralPath $owned}; " +
            "if(@(Get-ChildItem -LiteralPath $parent -Force).Count -eq 0){Remove-Item -LiteralPath $parent} } catch { [IO.File]::WriteAllText(" +
            quotedErrorPath +
            ", $_.Exception.Message) }";
        try
        {
            // Uses the full path under the system folder rather than looking powershell.exe up by
            // name.
            ProcessStartInfo info = new(
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.System),
                    "WindowsPowerShell",
                    "v1.0",
                    "powershell.exe"))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            // -EncodedCommand expects Base64 of UTF-16LE text, which is what Encoding.Unicode
            // produces, so the script needs no command-line quoting.
            foreach (string value in new[]
                     {
                         "-NoProfile",
                         "-NonInteractive",
                         "-EncodedCommand",
                         Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(script))
                     })
            {
                info.ArgumentList.Add(value);
            }

            Process.Start(info);
        }
        catch (Exception exception)
        {
            // A launch failure is recorded in the same file that the script uses for its own
            // errors.
            File.WriteAllText(errorPath, exception.Message);
        }
    }

    /// <summary>
    /// Returns the value after the first occurrence of key. It returns null if key is absent or is
    /// the last element, so ["--directory"] gives null.
    /// </summary>
    private static string? Arg(string[] args, string key)
    {
        int index = Array.IndexOf(args, key);
        return index < 0 || index + 1 >= args.Length ? null : args[index + 1];
    }

    /// <summary>
    /// Produces 64 uppercase hex characters; every comparison of these hashes in this class ignores
    /// case.
    /// </summary>
    private static async Task<string> HashAsync(string file)
    {
        await using FileStream stream = File.OpenRead(file);
        byte[] digest = await SHA256.HashDataAsync(stream);
        return Convert.ToHexString(digest);
    }
}
