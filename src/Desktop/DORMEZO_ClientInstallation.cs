/*
 * Copies a game client folder into a Client subfolder of the install root. PrepareAsync first
 * records every source file's relative path, size and SHA-256. It then copies into a staging
 * folder and checks both the copy and the unchanged source against that record. Only after that is
 * the staging folder renamed into place. A marker file ties the staging folder to its source, so
 * an interrupted copy can resume and skip files that already match. A lock file opened with no
 * sharing keeps two runs from copying at once, and each stage re-checks that the game is stopped
 * and the token not cancelled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using CyroZo.Core;

namespace CyroZo.Desktop;

internal sealed class DORMEZO_ClientInstallation
{
    /// <summary>
    /// Kept as given so PrepareAsync can reject a relative root, which GetFullPath would otherwise
    /// quietly resolve against the current directory.
    /// </summary>
    private readonly string requestedRoot;
    private readonly string root;
    private readonly Func<bool> isRunning;
    /// <summary>
    /// When gameRunning is null, the static GameRunning process check is used.
    /// </summary>
    public DORMEZO_ClientInstallation(string installRoot, Func<bool>? gameRunning = null)
    {
        requestedRoot = installRoot;
        root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(requestedRoot));
        isRunning = gameRunning ?? GameRunning;
    }
    internal string ClientDirectory => Path.Combine(root, "Client");
    private sealed record Entry(string Path, long Size, byte[] Hash);
    /// <summary>
    /// Returns true if a process with either name exists; the finally block disposes every returned
    /// Process, even on the early return.
    /// </summary>
    internal static bool GameRunning()
    {
        foreach (var name in new[] { "ArmaReforger", "ArmaReforgerSteam" })
        {
            var processes = Process.GetProcessesByName(name);
            try { if (processes.Length > 0) return true; }
            finally { foreach (var process in processes) process.Dispose(); }
        }
        return false;
    }
    internal void EnsureStopped()
    {
        if (isRunning()) throw new IOException("Завершите игру перед подготовкой файлов клиента.");
    }
    /// <summary>
    /// Returns the Client path. If Client already exists, nothing is copied: it is only verified
    /// against a fresh snapshot of the source, and any difference throws.
    /// </summary>
    internal async Task<string> PrepareAsync(string sourceDirectory, IProgress<InstallProgress>? progress,
        CancellationToken token)
    {
        EnsureStopped();
        token.ThrowIfCancellationRequested();
        var source = Path.TrimEndingDirectorySeparator(Path.GetFullPath(sourceDirectory));
        LauncherStorage.CheckPath(root); LauncherStorage.CheckPath(source);
        LauncherStorage.CheckPath(ClientDirectory);
        // Rejects a relative root and any path beginning with two backslashes, which is the UNC
        // network form.
        if (!Path.IsPathFullyQualified(requestedRoot) || root.StartsWith("\\\\") || source.StartsWith("\\\\"))
            throw new IOException("Нужна локальная папка установки.");
        // The source already is the client folder, so there is nothing to copy.
        if (source.Equals(ClientDirectory, StringComparison.OrdinalIgnoreCase)) return ClientDirectory;
        // If one folder lay inside the other, the source snapshot would take in the staging copy,
        // or the copy would land inside the folder being read.
        if (Within(source, root) || Within(root, source))
            throw new IOException("Исходная игра и папка установки не должны быть вложены друг в друга.");
        progress?.Report(new InstallProgress { Stage = "Подготовка клиента" });
        var entries = await SnapshotAsync(source, token);
        // The executable must sit at the top of the source, because entry paths are relative to
        // it.
        if (!entries.Any(e => e.Path.Equals("ArmaReforgerSteam.exe", StringComparison.OrdinalIgnoreCase)))
            throw new IOException("Не найден игровой клиент.");
        long total = entries.Sum(e => e.Size);
        if (Directory.Exists(ClientDirectory))
        {
            await VerifyAsync(ClientDirectory, entries, token);
            await VerifyAsync(source, entries, token);
            EnsureStopped(); token.ThrowIfCancellationRequested();
            return ClientDirectory;
        }
        Directory.CreateDirectory(root);
        var stage = Path.Combine(root, ".dormezo-client-staging");
        var marker = Path.Combine(root, ".dormezo-client-staging.source");
        var migrationLock = Path.Combine(root, ".dormezo-client-migration.lock");
        foreach (var path in new[] { stage, marker, migrationLock })
            LauncherStorage.CheckPath(path);
        // Две копии не должны создаваться из-за двойного нажатия кнопки.
        using var _ = new FileStream(migrationLock, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // A marker naming another source, or one over 32 KiB, means the staging folder belongs to
        // a different copy, so the run stops rather than mixing files.
        if (File.Exists(marker))
        {
            if (new FileInfo(marker).Length > 32768
                || !File.ReadAllText(marker).Equals(source, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Есть незавершённый перенос из другой папки.");
        }
        else
        {
            // Staging without a marker is of unknown origin and is left as found.
            if (Directory.Exists(stage) || File.Exists(stage))
                throw new IOException("Папка подготовки уже занята. Её файлы сохранены.");
            // The marker is created and flushed to disk before any file enters staging, so a crash
            // never leaves unmarked staged files.
            await using var output = new FileStream(marker, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            await using var writer = new StreamWriter(output);
            await writer.WriteAsync(source);
            await writer.FlushAsync();
            output.Flush(true);
        }
        Directory.CreateDirectory(stage);
        var known = entries.Select(e => e.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Extra files would end up in Client and then fail the file-count check in VerifyAsync, so
        // they stop the run here instead.
        if (Paths(stage).Any(path => !known.Contains(Path.GetRelativePath(stage, path))))
            throw new IOException("В папке подготовки найдены неизвестные файлы. Они сохранены.");
        // Only files not already matching in staging count toward the space needed. For example, a
        // 10 GB client with 4 GB already staged needs 6 GB plus the reserve.
        long needed = 0;
        foreach (var entry in entries)
            if (!await MatchesAsync(Path.Combine(stage, entry.Path), entry, token))
                needed += entry.Size;
        var storage = new DriveInfo(Path.GetPathRoot(root)!);
        if (!storage.IsReady) throw new IOException("Диск установки недоступен.");
        RequireSpace(storage.AvailableFreeSpace, needed);
        long completed = 0;
        foreach (var entry in entries)
        {
            EnsureStopped(); token.ThrowIfCancellationRequested();
            var destination = Path.Combine(stage, entry.Path);
            LauncherStorage.CheckPath(destination);
            // Files already matching are skipped on resume but still added to completed, so
            // progress reaches total.
            if (!await MatchesAsync(destination, entry, token))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                var sourceFile = Path.Combine(source, entry.Path);
                LauncherStorage.CheckPath(sourceFile);
                await using var input = new FileStream(sourceFile, FileMode.Open,
                    FileAccess.Read, FileShare.Read, 128 * 1024, FileOptions.Asynchronous);
                await using var output = new FileStream(destination, FileMode.Create,
                    FileAccess.Write, FileShare.None, 128 * 1024, FileOptions.Asynchronous);
                await input.CopyToAsync(output, token);
                await output.FlushAsync(token);
                output.Flush(true);
            }
            completed += entry.Size;
            progress?.Report(new InstallProgress
            {
                Stage = "Подготовка клиента",
                CompletedBytes = completed,
                TotalBytes = total,
                NetworkBytes = 0
            });
        }
        // Сначала проверяется полная копия, затем неизменная исходная папка; переименование идёт последним шагом.
        await VerifyAsync(stage, entries, token);
        await VerifyAsync(source, entries, token);
        EnsureStopped(); token.ThrowIfCancellationRequested();
        LauncherStorage.CheckPath(ClientDirectory); LauncherStorage.CheckPath(stage);
        // The rename happens after both verifications; the marker is deleted only afterwards, so a
        // failure before this point leaves a resumable staging folder.
        Directory.Move(stage, ClientDirectory);
        File.Delete(marker);
        return ClientDirectory;
    }

    /// <summary>
    /// Requires needed plus a 1 MiB reserve: needing 500 MiB with 500.5 MiB free throws. The
    /// MaxValue test keeps the addition from overflowing, and a negative need also throws.
    /// </summary>
    internal static void RequireSpace(long available, long needed)
    {
        const long reserve = 1024L * 1024;
        // Запас проверяется до копирования.
        if (needed < 0 || needed > long.MaxValue - reserve || available < needed + reserve)
            throw new IOException("Недостаточно места для копии игры в папке установки.");
    }
    /// <summary>
    /// The appended separator keeps C:\Games\Ab from counting as inside C:\Games\A.
    /// </summary>
    private static bool Within(string path, string parent)
        => path.Equals(parent, StringComparison.OrdinalIgnoreCase)
            || path.StartsWith(parent.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Walks the tree recursively and yields only files, so empty directories never show up in
    /// snapshots or checks.
    /// </summary>
    private static IEnumerable<string> Paths(string directory)
    {
        LauncherStorage.CheckPath(directory);
        foreach (var path in Directory.EnumerateFileSystemEntries(directory))
        {
            LauncherStorage.CheckPath(path);
            if (Directory.Exists(path)) foreach (var child in Paths(path)) yield return child;
            else yield return path;
        }
    }
    /// <summary>
    /// Each entry holds the path relative to directory, the length, and the SHA-256 of the
    /// contents.
    /// </summary>
    private async Task<List<Entry>> SnapshotAsync(string directory, CancellationToken token)
    {
        var result = new List<Entry>();
        foreach (var path in Paths(directory))
        {
            EnsureStopped(); token.ThrowIfCancellationRequested();
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
                128 * 1024, FileOptions.Asynchronous);
            result.Add(new Entry(Path.GetRelativePath(directory, path), stream.Length,
                await SHA256.HashDataAsync(stream, token)));
        }
        return result;
    }
    /// <summary>
    /// The set of relative paths must match the entries exactly, ignoring case; only then is each
    /// file compared by size and hash.
    /// </summary>
    private async Task VerifyAsync(string directory, List<Entry> entries, CancellationToken token)
    {
        var actual = Paths(directory).Select(path => Path.GetRelativePath(directory, path))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (actual.Count != entries.Count || entries.Any(e => !actual.Contains(e.Path)))
            throw new IOException("Состав клиентских файлов изменился. Исходные файлы сохранены.");
        foreach (var entry in entries)
        {
            EnsureStopped();
            if (!await MatchesAsync(Path.Combine(directory, entry.Path), entry, token))
                throw new IOException("Копия клиента не прошла проверку. Настройки запуска сохранены.");
        }
    }
    /// <summary>
    /// A missing file returns false, and a size mismatch returns false before any hashing.
    /// </summary>
    private static async Task<bool> MatchesAsync(string path, Entry entry, CancellationToken token)
    {
        LauncherStorage.CheckPath(path);
        if (!File.Exists(path)) return false;
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
            128 * 1024, FileOptions.Asynchronous);
        return stream.Length == entry.Size
            && (await SHA256.HashDataAsync(stream, token)).AsSpan().SequenceEqual(entry.Hash);
    }
}
