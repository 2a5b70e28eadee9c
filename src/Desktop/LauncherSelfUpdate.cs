/*
 * Replaces the installed launcher executable with a verified staged build from a separate helper
 * process, and keeps a journal so an interrupted swap can be rolled back. PrepareApply copies the
 * running installed executable into a random job directory as a worker and writes job.json with
 * the old hash, the parent's process identity and a 64-hex token. RunWorkerAsync, running in that
 * worker, waits for the parent to exit, takes the install lock and verifies the staged release. It
 * then writes the journal phases "prepared", "awaiting-startup" and "complete" around
 * File.Replace, starts the new build with --update-ack and waits for Acknowledge to write the
 * token to startup.ack. PendingRecovery lets a later start relaunch the worker over a leftover
 * journal, and Restore either finalizes a committed swap or puts back the backup and receipt.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using CyroZo.Core;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CyroZo.Desktop;

/// <summary>Applies a verified launcher executable after its owning process exits.</summary>
public static class LauncherSelfUpdate
{
    /// <summary>
    /// The journal sits next to the installed executable; while it exists, a swap was started and
    /// not yet finished or rolled back.
    /// </summary>
    private const string JournalName = ".dormezo-launcher.update.json";
    private const string BackupName = ".dormezo-launcher.backup";
    private const string ReceiptBackupName = ".dormezo-launcher.receipt-backup";
    private const string RecoveryParentId = "DORMEZO_UPDATE_RECOVERY_PARENT_ID";
    private const string RecoveryParentTicks = "DORMEZO_UPDATE_RECOVERY_PARENT_TICKS";
    /// <summary>
    /// Web defaults give camelCase, case-insensitive property names for the job and journal files,
    /// and MaxDepth 8 caps how deeply they may nest.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { MaxDepth = 8 };
    private static string UpdateRoot => Path.Combine(LauncherStorage.DataRoot, "app-updates");
    /// <summary>
    /// Persisted as job.json. Token must equal the job directory name, and OldHash is the hash of
    /// the pre-update executable and of the worker copy.
    /// </summary>
    sealed record UpdateJob(int Format, string Executable, string StagedDirectory, string CurrentVersion,
        string OldHash, int ParentId, long ParentStartTicks, string Token);
    /// <summary>
    /// Phase is one of "prepared", "awaiting-startup" or "complete"; NewHash is the signed SHA-256
    /// of the release file.
    /// </summary>
    sealed record Journal(string JobPath, string Phase, string NewHash);

    /// <summary>Copies the installed launcher as an update helper and returns its start information.</summary>
    public static ProcessStartInfo PrepareApply(string installedExecutable, StagedLauncherUpdate staged)
    {
        // Only the process running from the installed path may start an update; a copy run from
        // elsewhere is rejected.
        var installed = Path.GetFullPath(installedExecutable);
        if (!installed.Equals(Environment.ProcessPath, StringComparison.OrdinalIgnoreCase) ||
            !LauncherInstaller.IsInstalledExecutable(installed))
            throw new InvalidDataException("Обновление выполняется из установленного лаунчера.");
        var stagedDirectory = Path.GetFullPath(staged.Directory);
        // The staged directory must be a direct child of UpdateRoot; a deeper or outside path
        // fails.
        if (!Path.GetDirectoryName(stagedDirectory).Equals(UpdateRoot, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Неизвестная папка обновления.");
        using var parent = Process.GetCurrentProcess();
        // 32 random bytes become 64 uppercase hex characters, used both as the job directory name
        // and as the token; ReadJob requires the two to match.
        var jobId = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        var jobDir = Path.Combine(UpdateRoot, "jobs", jobId);
        LauncherUpdateClient.CheckPath(jobDir);
        Directory.CreateDirectory(jobDir);
        var worker = Path.Combine(jobDir, "VelmeTix-worker.exe");
        LauncherUpdateClient.CheckPath(worker);
        // File.Copy without overwrite fails if the worker already exists, which a fresh random
        // directory should rule out.
        File.Copy(installed, worker);
        var parentHash = Hash(installed);
        // This hash becomes OldHash; it later proves the worker is unchanged and identifies the
        // pre-update executable during rollback.
        if (Hash(worker) != parentHash) throw new InvalidDataException("Копия помощника обновления повреждена.");
        // ToString(3) yields major.minor.build, e.g. "1.4.2"; with no version the value is
        // "0.0.0".
        var currentVersion = typeof(LauncherSelfUpdate).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        var jobPath = Path.Combine(jobDir, "job.json");
        var job = new UpdateJob(1, installed, stagedDirectory, currentVersion, parentHash, parent.Id,
            parent.StartTime.ToUniversalTime().Ticks, jobId);
        // The job file is written durably before the worker is returned, because the worker reads
        // it first.
        LauncherUpdateClient.WriteDurable(jobPath, JsonSerializer.SerializeToUtf8Bytes(job, Json));
        return WorkerStart(worker, jobPath);
    }

    /// <summary>Returns the start information for a recovery helper when an update journal is pending.</summary>
    public static ProcessStartInfo? PendingRecovery(string installedExecutable)
    {
        var journalPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(installedExecutable))!, JournalName);
        LauncherUpdateClient.CheckPath(journalPath);
        // With no journal there is nothing to recover, so no helper is started.
        if (!File.Exists(journalPath)) return null;
        var journal = JsonSerializer.Deserialize<Journal>(
            LauncherUpdateClient.ReadLocal(journalPath, 16384), Json)
            ?? throw new InvalidDataException("Повреждена запись обновления.");
        var job = ReadJob(journal.JobPath);
        if (!job.Executable.Equals(Path.GetFullPath(installedExecutable), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Неверная установка для восстановления.");
        var worker = Path.Combine(Path.GetDirectoryName(journal.JobPath)!, "VelmeTix-worker.exe");
        // The recovery helper must still be the byte-identical copy of the old installed
        // executable.
        if (Hash(worker) != job.OldHash) throw new InvalidDataException("Помощник восстановления повреждён.");
        using var waiter = Process.GetCurrentProcess();
        var recovery = WorkerStart(worker, journal.JobPath);
        // These variables make the worker wait for this process instead of the parent in job.json;
        // WorkerStart clears them first, so only this path sets them.
        recovery.Environment[RecoveryParentId] =
            waiter.Id.ToString(CultureInfo.InvariantCulture);
        recovery.Environment[RecoveryParentTicks] =
            waiter.StartTime.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture);
        return recovery;
    }

    /// <summary>Validates that the newly started launcher belongs to this update and confirms startup.</summary>
    public static void Acknowledge(string jobPath, string token)
    {
        // Runs in the new launcher started with --update-ack, the job path and the token.
        var job = ReadJob(jobPath);
        if (token != job.Token ||
            !job.Executable.Equals(Environment.ProcessPath, StringComparison.OrdinalIgnoreCase) ||
            !LauncherInstaller.IsInstalledExecutable(job.Executable))
            throw new InvalidDataException("Неверное подтверждение запуска обновления.");
        var current = typeof(LauncherSelfUpdate).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        // With job.CurrentVersion "1.4.2", a running version of "1.4.2" fails because the old
        // build is still running, and "1.5.0" passes.
        if (LauncherUpdateClient.ParseVersion(current) <= LauncherUpdateClient.ParseVersion(job.CurrentVersion))
            throw new InvalidDataException("Запущена прежняя версия лаунчера.");
        // RunWorkerAsync polls this file and compares its UTF-8 text with the token exactly.
        LauncherUpdateClient.WriteDurable(Path.Combine(Path.GetDirectoryName(jobPath)!, "startup.ack"),
            Encoding.UTF8.GetBytes(token));
    }

    /// <summary>Runs the worker that waits for this exact parent, then applies the update.</summary>
    public static async Task<int> RunWorkerAsync(string jobPath, Uri feed, string? publicKeyPem)
    {
        // job and parentKnown feed the outer catch, which restarts the old launcher only after the
        // worker's identity is proven.
        UpdateJob? job = null;
        var parentKnown = false;
        try
        {
            job = ReadJob(jobPath);
            // The worker must run from its own job directory's worker file and hash to OldHash.
            if (!Path.GetFullPath(Environment.ProcessPath!).Equals(
                Path.Combine(Path.GetDirectoryName(Path.GetFullPath(jobPath))!, "VelmeTix-worker.exe"),
                StringComparison.OrdinalIgnoreCase) || Hash(Environment.ProcessPath!) != job.OldHash)
                throw new InvalidDataException("Помощник обновления не принадлежит текущей версии.");
            parentKnown = true;
            var recoveryParent = Environment.GetEnvironmentVariable(RecoveryParentId);
            if (recoveryParent is not null)
            {
                // Recovery is a distinct process that exists before and during apply. Rollback waits
                // until that recovery process has actually exited.
                if (!int.TryParse(recoveryParent, out var recoveryId) || recoveryId <= 0 ||
                    !long.TryParse(Environment.GetEnvironmentVariable(RecoveryParentTicks), out var recoveryTicks) ||
                    recoveryTicks <= 0)
                {
                    throw new InvalidDataException("Неверный процесс восстановления.");
                }

                // The `with` copy changes the parent identity in memory only; job.json on disk is
                // left as written.
                job = job with { ParentId = recoveryId, ParentStartTicks = recoveryTicks };
            }
            // Returns at once if the parent is gone or its ID was reused; after three minutes it
            // throws and the update is postponed.
            await WaitParentAsync(job, TimeSpan.FromMinutes(3));
            var installDir = Path.GetDirectoryName(job.Executable)!;
            var lockPath = Path.Combine(installDir, ".dormezo-launcher.lock");
            LauncherUpdateClient.CheckPath(lockPath);
            // FileMode.Open requires the lock file to exist already, and FileShare.None excludes
            // any other holder until this method returns, including during Restore.
            using var fileLock = new FileStream(lockPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            var journalPath = Path.Combine(installDir, JournalName);
            var backup = Path.Combine(installDir, BackupName);
            var receiptBackup = Path.Combine(installDir, ReceiptBackupName);
            foreach (var path in new[] { job.Executable, journalPath, backup, receiptBackup })
                LauncherUpdateClient.CheckPath(path);
            // A journal for this same job means an earlier run was interrupted: Restore settles
            // it, the app is started and 2 is returned. A journal from another job is refused.
            if (File.Exists(journalPath))
            {
                var existing = JsonSerializer.Deserialize<Journal>(
                    LauncherUpdateClient.ReadLocal(journalPath, 16384), Json);
                if (existing?.JobPath != Path.GetFullPath(jobPath))
                    throw new IOException("Другая операция обновления ещё не завершена.");
                Restore(job, installDir, backup, receiptBackup, journalPath);
                StartApp(job.Executable);
                return 2;
            }
            // Backups without a journal are leftovers of unknown state, so nothing is overwritten.
            if (File.Exists(backup) || File.Exists(receiptBackup))
                throw new IOException("Найдены файлы незавершённого обновления.");
            // The installed executable must still be the exact file the job was prepared from.
            if (Hash(job.Executable) != job.OldHash || !LauncherInstaller.IsInstalledExecutable(job.Executable))
                throw new InvalidDataException("Установка лаунчера изменилась.");

            using var updateClient = new LauncherUpdateClient(feed, publicKeyPem, UpdateRoot);
            var staged = await updateClient.VerifyStagedAsync(job.StagedDirectory, job.CurrentVersion);
            // ProductVersion may carry "+metadata"; Split('+')[0] turns "1.5.0+abc" into "1.5.0"
            // before comparing with the signed release version, and a null version becomes "",
            // which fails.
            if ((FileVersionInfo.GetVersionInfo(staged.ExecutablePath).ProductVersion?.Split('+')[0] ?? "") !=
                staged.Release.Version) throw new InvalidDataException("Версия файла лаунчера не соответствует подписанному выпуску.");
            var replacement = Path.Combine(installDir, ".dormezo-launcher.update-copy");
            LauncherUpdateClient.CheckPath(replacement);
            // A leftover replacement is refused here rather than silently reused.
            if (File.Exists(replacement)) throw new IOException("Найден файл незавершённой замены.");
            var drive = new DriveInfo(Path.GetPathRoot(installDir)!);
            // When the drive is not ready, the space check is skipped.
            if (drive.IsReady) RequireAvailableSpace(drive.AvailableFreeSpace, staged.Release.File.Size);
            // "prepared" is recorded before anything in the install directory changes, so any
            // interruption from here on leaves a journal for recovery.
            LauncherUpdateClient.WriteDurable(journalPath, JsonSerializer.SerializeToUtf8Bytes(
                new Journal(Path.GetFullPath(jobPath), "prepared", staged.Release.File.Sha256), Json));
            Process? newLauncher = null;
            try
            {
                await using (var source = new FileStream(staged.ExecutablePath, FileMode.Open, FileAccess.Read,
                    FileShare.Read, 64 * 1024, FileOptions.Asynchronous))
                    await CopyVerifiedReplacementAsync(source, replacement, staged.Release.File);

                // Receipt backup of the pre-swap installation; the rollback path restores it.
                LauncherUpdateClient.WriteDurable(receiptBackup, LauncherInstaller.CaptureSelfUpdateReceipt(job.Executable));
                // File.Replace moves the verified copy over the executable and keeps the previous
                // file as the backup; after this point Restore tells the two states apart by hash.
                File.Replace(replacement, job.Executable, backup);
                // The install receipt is updated to the new hash right after the swap; the receipt
                // backup written just before holds the old state.
                LauncherInstaller.CommitSelfUpdateReceipt(job.Executable, staged.Release.File.Sha256);
                // "awaiting-startup" means the swap is done but unconfirmed; Restore keeps it only
                // if a matching acknowledgement exists.
                LauncherUpdateClient.WriteDurable(journalPath, JsonSerializer.SerializeToUtf8Bytes(
                    new Journal(Path.GetFullPath(jobPath), "awaiting-startup", staged.Release.File.Sha256), Json));
                var acknowledgement = Path.Combine(Path.GetDirectoryName(jobPath)!, "startup.ack");
                LauncherUpdateClient.CheckPath(acknowledgement);
                // A stale acknowledgement is removed so only this launch can satisfy the wait.
                if (File.Exists(acknowledgement)) File.Delete(acknowledgement);
                var start = AppStart(job.Executable);
                start.ArgumentList.Add("--update-ack");
                start.ArgumentList.Add(Path.GetFullPath(jobPath));
                start.ArgumentList.Add(job.Token);
                newLauncher = Process.Start(start) ?? throw new IOException("Не удалось запустить обновлённый лаунчер.");
                var startupTimer = Stopwatch.StartNew();
                var acknowledged = false;
                // Polls every 200 ms for up to 90 seconds; if the new launcher exits first, the
                // loop ends unacknowledged and the update fails.
                while (startupTimer.Elapsed < TimeSpan.FromSeconds(90) && !newLauncher.HasExited)
                {
                    // The readiness rendezvous is token-exact.
                    if (File.Exists(acknowledgement) &&
                        Encoding.UTF8.GetString(LauncherUpdateClient.ReadLocal(acknowledgement, 256)) == job.Token)
                    {
                        acknowledged = true;
                        break;
                    }
                    await Task.Delay(200);
                }
                // This throw reaches the catch below, which rolls the swap back.
                if (!acknowledged) throw new IOException("Обновлённый лаунчер не подтвердил запуск.");
                // Once "complete" is durable, any later Restore only cleans up and never rolls
                // back.
                LauncherUpdateClient.WriteDurable(journalPath, JsonSerializer.SerializeToUtf8Bytes(
                    new Journal(Path.GetFullPath(jobPath), "complete", staged.Release.File.Sha256), Json));
                try
                {
                    File.Delete(backup);
                    File.Delete(receiptBackup);
                    // The journal is deleted last, so leftover backups always have a journal that
                    // marks them as committed.
                    File.Delete(journalPath);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    // The committed journal causes the next start to remove these bounded artifacts.
                }
                // Return codes: 0 applied, 1 failed, 2 an earlier interrupted job was settled, 3
                // the new launcher would not close for rollback.
                return 0;
            }
            catch
            {
                // The new executable cannot be rolled back while it runs, so it is asked to close
                // and given ten seconds.
                if (newLauncher is not null && !newLauncher.HasExited)
                {
                    newLauncher.CloseMainWindow();
                    using var quitTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                    try { await newLauncher.WaitForExitAsync(quitTimeout.Token); }
                    catch (OperationCanceledException) { return 3; }
                }
                // Restore reads the journal's phase to decide between rollback and cleanup; the
                // rethrow then reaches the outer catch.
                Restore(job, installDir, backup, receiptBackup, journalPath);
                throw;
            }
            finally
            {
                newLauncher?.Dispose();
            }
        }
        catch (Exception exception)
            when (exception is IOException or InvalidDataException or UnauthorizedAccessException or
                JsonException or CryptographicException or ArgumentException or InvalidOperationException or Win32Exception)
        {
            // Writing the failure record is best-effort: last-result.json gets Ok false, the
            // version and the message, and a failed write is ignored.
            try
            {
                Directory.CreateDirectory(UpdateRoot);
                LauncherUpdateClient.WriteDurable(Path.Combine(UpdateRoot, "last-result.json"),
                    JsonSerializer.SerializeToUtf8Bytes(new { Ok = false, job?.CurrentVersion, exception.Message }, Json));
            }
            catch (Exception writeFailure) when (writeFailure is IOException or UnauthorizedAccessException)
            {
            }
            // The old launcher is restarted only when the worker was verified, the recorded parent
            // is gone and the executable still has the old hash.
            if (parentKnown && job is not null)
            {
                try
                {
                    if (!ParentRunning(job) && Hash(job.Executable) == job.OldHash &&
                        LauncherInstaller.IsInstalledExecutable(job.Executable))
                        StartApp(job.Executable);
                }
                catch (Exception startupFailure)
                    when (startupFailure is IOException or UnauthorizedAccessException or Win32Exception or InvalidDataException) { }
            }
            return 1;
        }
    }

    /// <summary>
    /// The file must be between 1 byte and 1 GiB, and free space must cover its size plus 1 MiB; a
    /// 50 MiB file needs at least 51 MiB free.
    /// </summary>
    internal static void RequireAvailableSpace(long available, long executableBytes)
    {
        if (executableBytes <= 0 || executableBytes > 1024 * 1024 * 1024 ||
            available < executableBytes + 1024 * 1024)
            throw new IOException("Недостаточно места для обновления лаунчера. Освободите место в папке установки.");
    }

    internal static async Task CopyVerifiedReplacementAsync(Stream source, string replacement, LauncherAppFile file)
    {
        LauncherUpdateClient.CheckPath(replacement);
        // CreateNew fails if the file exists, so an earlier replacement is never overwritten.
        var output = new FileStream(replacement, FileMode.CreateNew, FileAccess.ReadWrite,
            FileShare.None, 64 * 1024, FileOptions.Asynchronous);
        try
        {
            await using (output)
            {
                await source.CopyToAsync(output);
                await output.FlushAsync();
                // Flushing to disk before hashing means the bytes that pass verification are
                // durable before the swap.
                output.Flush(flushToDisk: true);
                output.Position = 0;
                // ToHexString yields uppercase, so the release hash is compared ignoring case.
                if (output.Length != file.Size || !Convert.ToHexString(
                    await SHA256.HashDataAsync(output)).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Копия обновления повреждена.");
            }
        }
        catch
        {
            // Any failure, including a size or hash mismatch, deletes the partial copy before
            // rethrowing.
            LauncherUpdateClient.CheckPath(replacement);
            File.Delete(replacement);
            throw;
        }
    }

    static UpdateJob ReadJob(string path)
    {
        path = Path.GetFullPath(path);
        var dir = Path.GetDirectoryName(path)!;
        var jobsRoot = Path.Combine(UpdateRoot, "jobs");
        // The path must be exactly jobs/<directory>/job.json under UpdateRoot, one level deep.
        if (Path.GetFileName(path) != "job.json" ||
            !Path.GetDirectoryName(dir)!.Equals(jobsRoot, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Неизвестное задание обновления.");
        var job = JsonSerializer.Deserialize<UpdateJob>(LauncherUpdateClient.ReadLocal(path, 16384), Json)
            ?? throw new InvalidDataException("Повреждено задание обновления.");
        // Rejects any job whose token or old hash is not 64 hex characters, whose token differs
        // from its directory name, whose parent fields are not positive, or whose paths fall
        // outside the expected locations.
        if (job.Format != 1 || job.Token is not { Length: 64 } token || !token.All(Uri.IsHexDigit)
            || Path.GetFileName(dir) != token || job.OldHash is not { Length: 64 } oldHash ||
            !oldHash.All(Uri.IsHexDigit) || job.ParentId <= 0 || job.ParentStartTicks <= 0 ||
            !Path.IsPathFullyQualified(job.Executable) || Path.GetFileName(job.Executable) !=
            "VelmeTix.exe" ||
            !Path.IsPathFullyQualified(job.StagedDirectory) ||
            !Path.GetDirectoryName(job.StagedDirectory)!.Equals(UpdateRoot, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Недопустимое задание обновления.");
        // The parsed value is discarded; the call serves as a check of CurrentVersion.
        LauncherUpdateClient.ParseVersion(job.CurrentVersion);
        LauncherUpdateClient.CheckPath(job.Executable);
        LauncherUpdateClient.CheckPath(job.StagedDirectory);
        return job;
    }

    /// <summary>
    /// A missing process (ArgumentException) or different start ticks means the recorded parent
    /// already exited, so there is nothing to wait for.
    /// </summary>
    static async Task WaitParentAsync(UpdateJob job, TimeSpan limit)
    {
        Process parent;
        try { parent = Process.GetProcessById(job.ParentId); }
        catch (ArgumentException) { return; }
        using (parent)
        {
            if (parent.StartTime.ToUniversalTime().Ticks != job.ParentStartTicks) return;
            using var timeout = new CancellationTokenSource(limit);
            try { await parent.WaitForExitAsync(timeout.Token); }
            catch (OperationCanceledException) { throw new IOException("Лаунчер ещё работает; обновление отложено."); }
        }
    }

    /// <summary>
    /// Uses the same identity rule as WaitParentAsync: the ID alone is not enough, the start ticks
    /// must match too.
    /// </summary>
    static bool ParentRunning(UpdateJob job)
    {
        try
        {
            using var process = Process.GetProcessById(job.ParentId);
            return !process.HasExited && process.StartTime.ToUniversalTime().Ticks == job.ParentStartTicks;
        }
        catch (ArgumentException) { return false; }
    }

    /// <summary>
    /// Returns uppercase hex, so ordinal comparison against OldHash works because it comes from
    /// this same method.
    /// </summary>
    static string Hash(string path)
    {
        LauncherUpdateClient.CheckPath(path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexString(SHA256.HashData(stream));
    }
    /// <summary>
    /// The worker runs windowless in its job directory; inherited recovery variables are cleared so
    /// only PendingRecovery can set them.
    /// </summary>
    static ProcessStartInfo WorkerStart(string worker, string jobPath)
    {
        var start = new ProcessStartInfo(worker) { UseShellExecute = false, CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(worker)! };
        start.Environment.Remove(RecoveryParentId);
        start.Environment.Remove(RecoveryParentTicks);
        start.ArgumentList.Add("--apply-launcher-update");
        start.ArgumentList.Add(Path.GetFullPath(jobPath));
        return start;
    }

    static ProcessStartInfo AppStart(string executable)
    {
        var start = new ProcessStartInfo(executable) { UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(executable)! };
        // A confirmed launcher is an ordinary shell and must not propagate helper-only recovery.
        start.Environment.Remove(RecoveryParentId);
        start.Environment.Remove(RecoveryParentTicks);
        start.ArgumentList.Add("--app");
        return start;
    }

    /// <summary>
    /// The handle is disposed at once; the caller does not wait for the app.
    /// </summary>
    static void StartApp(string executable) => Process.Start(AppStart(executable))?.Dispose();

    /// <summary>
    /// Settles an interrupted swap: a committed journal keeps the new executable and removes
    /// leftovers, while any other state restores the old executable and receipt.
    /// </summary>
    static void Restore(UpdateJob job, string root, string backup, string receiptBackup, string journalPath)
    {
        var journal = JsonSerializer.Deserialize<Journal>(
            LauncherUpdateClient.ReadLocal(journalPath, 16384), Json) ?? throw new InvalidDataException("Повреждено состояние обновления.");
        if (journal.NewHash is not { Length: 64 } || !journal.NewHash.All(Uri.IsHexDigit) ||
            journal.Phase is not ("prepared" or "awaiting-startup" or "complete"))
            throw new InvalidDataException("Неизвестное состояние обновления.");

        // The executable must match either the old or the new hash before anything is restored.
        var current = Hash(job.Executable);
        // If the executable matches neither hash, something else replaced it, and restoring would
        // overwrite unknown content.
        if (current != job.OldHash && !current.Equals(journal.NewHash, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Лаунчер изменён после прерванного обновления; восстановление остановлено.");
        var replacement = Path.Combine(root, ".dormezo-launcher.update-copy");
        LauncherUpdateClient.CheckPath(replacement);
        if (File.Exists(replacement)) File.Delete(replacement);
        // In `awaiting-startup` the update counts as committed only if the per-job token was acknowledged.
        var committed = journal.Phase == "complete";
        // The acknowledgement is consulted only when the new executable is actually in place.
        if (!committed && journal.Phase == "awaiting-startup" &&
            current.Equals(journal.NewHash, StringComparison.OrdinalIgnoreCase) &&
            Path.IsPathFullyQualified(journal.JobPath))
        {
            var ackedJob = ReadJob(journal.JobPath);
            if (ackedJob.Token != job.Token || ackedJob.Executable != job.Executable)
                throw new InvalidDataException("Подтверждение принадлежит другой операции.");
            var acknowledgement = Path.Combine(Path.GetDirectoryName(journal.JobPath)!, "startup.ack");
            LauncherUpdateClient.CheckPath(acknowledgement);
            committed = File.Exists(acknowledgement) &&
                Encoding.UTF8.GetString(LauncherUpdateClient.ReadLocal(acknowledgement, 256)) == job.Token;
        }
        // On commit the backup must still be the old build before it is deleted, and then the
        // leftovers and the journal are removed.
        if (committed)
        {
            if (!LauncherInstaller.IsInstalledExecutable(job.Executable))
                throw new InvalidDataException("Запись подтверждённого обновления повреждена.");
            if (File.Exists(backup))
            {
                if (Hash(backup) != job.OldHash)
                    throw new InvalidDataException("Резервная копия изменена.");
                File.Delete(backup);
            }
            if (File.Exists(receiptBackup)) File.Delete(receiptBackup);
            File.Delete(journalPath);
            return;
        }

        // Rollback: the verified backup overwrites the new executable.
        if (File.Exists(backup))
        {
            if (Hash(backup) != job.OldHash) throw new InvalidDataException("Резервная копия лаунчера повреждена.");
            File.Move(backup, job.Executable, overwrite: true);
        }
        // If a crash came before File.Replace there is no backup, and the executable still has the
        // old hash, so this check passes.
        if (Hash(job.Executable) != job.OldHash)
            throw new InvalidDataException("Не удалось восстановить прежний лаунчер.");
        // Without a receipt backup, written just before the swap, the existing install record must
        // still accept the executable.
        if (File.Exists(receiptBackup))
        {
            LauncherInstaller.RestoreSelfUpdateReceipt(job.Executable,
                LauncherUpdateClient.ReadLocal(receiptBackup, 16384));
            File.Delete(receiptBackup);
        }
        else if (!LauncherInstaller.IsInstalledExecutable(job.Executable))
            throw new InvalidDataException("Запись установки недоступна для восстановления.");
        // The journal is deleted last, so an interrupted Restore can run again from the same
        // state.
        File.Delete(journalPath);
    }
}
