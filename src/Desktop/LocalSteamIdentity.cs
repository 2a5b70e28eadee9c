/*
 * Ties play to the Steam account signed in on this machine and keeps one local signing key per
 * account. The active account id comes from the current user's Steam registry key. It is accepted
 * only when a steam process runs in the launcher's own Windows session, which ValidatePresence
 * checks over a SteamPresence snapshot. LoadOrCreateKey returns an ECDSA key stored in the data
 * folder, encrypted with DPAPI for the current Windows user. Loads and creations go through an
 * exclusive lock file, so concurrent launchers end up with the same key. Stored keys are never
 * deleted or replaced here; an unreadable one is reported as an error.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace CyroZo.Desktop;

internal static class LocalSteamIdentity
{
    private const string SteamKey = @"Software\Valve\Steam\ActiveProcess";

    internal static uint KnownAccountId()
    {
        using var key = Registry.CurrentUser.OpenSubKey(SteamKey);
        // The registry value is a DWORD read back as int, so a value above int.MaxValue arrives
        // negative and the unchecked cast restores it. Zero, a missing value or a missing key
        // throws.
        return key?.GetValue("ActiveUser") is int id and not 0
            ? unchecked((uint)id)
            : throw new InvalidOperationException("Запустите Steam и войдите в свой аккаунт перед игрой.");
    }

    internal static uint ActiveAccountId()
    {
        var expected = KnownAccountId();
        using var key = Registry.CurrentUser.OpenSubKey(SteamKey);
        var processes = Process.GetProcessesByName("steam");
        try
        {
            using var current = Process.GetCurrentProcess();
            var steam = new List<(int Id, int Session)>();
            // Processes that exit or deny access while their ids are read are skipped rather than
            // failing the whole check.
            foreach (var process in processes)
                try { steam.Add((process.Id, process.SessionId)); }
                catch (Exception exception) when (exception is Win32Exception or InvalidOperationException) { }
            var pidValue = key?.GetValue("pid");
            int? registryPid = pidValue is int pid ? pid : null;
            // PID reuse alone is not Steam identity. A running steam root still controls the active account.
            return ValidatePresence(new(expected, current.SessionId, registryPid, steam));
        }
        finally { foreach (var process in processes) process.Dispose(); }
    }

    internal static uint ValidatePresence(SteamPresence snapshot)
    {
        // With current session 1, processes [(4120, 0)] throw while [(4120, 0), (5300, 1)] return
        // ActiveUser; an empty process list always throws.
        if (snapshot.ActiveUser == 0 || !snapshot.SteamProcesses.Any(process => process.Session == snapshot.CurrentSessionId))
            throw new InvalidOperationException("Запустите Steam и войдите в свой аккаунт перед игрой.");
        return snapshot.ActiveUser;
    }

    /// <summary>
    /// There is one key file per account id, so switching Steam accounts switches keys.
    /// </summary>
    private static string KeyPath(uint accountId) =>
        Path.Combine(LauncherStorage.DataRoot, $"republic-local-key-{accountId}.dpapi");

    internal static ECDsa LoadOrCreateKey(uint accountId)
    {
        if (accountId == 0)
            throw new InvalidDataException("Steam не сообщил локальный аккаунт.");
        var path = KeyPath(accountId);
        LauncherStorage.CheckPath(LauncherStorage.DataRoot);
        LauncherStorage.CheckPath(path);
        Directory.CreateDirectory(LauncherStorage.DataRoot);
        // Two starts must never mint competing identities from sibling launchers.
        using var keyLock = AcquireKeyLock(path);
        // The lock stream is released when this method returns, after the key has been loaded or
        // created.
        return LoadOrCreateKeyLocked(path);
    }

    private static FileStream AcquireKeyLock(string path)
    {
        var lockPath = path + ".lock";
        LauncherStorage.CheckPath(lockPath);
        // Sharing and lock violations are retried every 20 ms for up to 10 seconds; after that the
        // filter is false and the IOException propagates. The lock file stays on disk, and only
        // the exclusive handle matters.
        var deadline = Stopwatch.StartNew();
        while (true)
            try { return new(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException exception) when ((exception.HResult & 0xFFFF) is 32 or 33 && deadline.Elapsed < TimeSpan.FromSeconds(10))
            {
                // ERROR_SHARING_VIOLATION/LOCK_VIOLATION are transient; other I/O faults are not.
                Thread.Sleep(20);
            }
    }

    private static ECDsa LoadExistingKey(string path)
    {
        // Files over 8 KiB are refused before decrypting, and this size error is not translated
        // below.
        if (new FileInfo(path).Length > 8 * 1024)
            throw new InvalidDataException("Повреждён локальный ключ Republic. Не удаляйте его: обратитесь в поддержку.");
        try
        {
            var pkcs8 = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
            var ecdsa = ECDsa.Create();
            try
            {
                ecdsa.ImportPkcs8PrivateKey(pkcs8, out var consumed);
                // Accepts only an import that consumed every decrypted byte and produced a 256-bit
                // key on a fixed curve OID. Anything else is treated like a decryption failure.
                if (consumed != pkcs8.Length || ecdsa.KeySize != 256 || ecdsa.ExportParameters(false).Curve.Oid.Value != "1.2.840.10045.3.1.7")
                    throw new CryptographicException();
                return ecdsa;
            }
            catch { ecdsa.Dispose(); throw; }
            finally { CryptographicOperations.ZeroMemory(pkcs8); }
        }
        catch (CryptographicException)
        {
            // Only CryptographicException is translated; I/O errors from reading the file
            // propagate unchanged.
            throw new InvalidDataException("Не удалось открыть локальный ключ Republic. Не удаляйте его: обратитесь в поддержку.");
        }
    }

    private static ECDsa LoadOrCreateKeyLocked(string path)
    {
        // Runs while holding the lock, so the existence check and creation do not race another
        // launcher that uses the same lock; the no-clobber move still guards the final step.
        if (File.Exists(path)) return LoadExistingKey(path);
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var pkcs8 = ecdsa.ExportPkcs8PrivateKey();
        try
        {
            var protectedKey = ProtectedData.Protect(pkcs8, null, DataProtectionScope.CurrentUser);
            // A random suffix and CreateNew keep two writers from ever sharing one temporary file.
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            LauncherStorage.CheckPath(temporary);
            using (var temporaryFile = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                temporaryFile.Write(protectedKey);
            ClientAccess.RestrictFile(temporary);
            // File.Move(overwrite:false) is an atomic no-clobber rename.
            try { File.Move(temporary, path); }
            catch (IOException)
            {
                // If the move failed because a key appeared in the meantime, that key is loaded
                // and the new one is discarded; otherwise the error is rethrown.
                File.Delete(temporary);
                if (File.Exists(path)) return LoadExistingKey(path);
                throw;
            }
            // A fresh instance is built from the same bytes because the generating instance is
            // disposed when the method returns; the caller owns the returned key.
            var loaded = ECDsa.Create();
            loaded.ImportPkcs8PrivateKey(pkcs8, out _);
            return loaded;
        }
        finally { CryptographicOperations.ZeroMemory(pkcs8); }
    }
}

/// <summary>
/// A plain value snapshot, so ValidatePresence depends only on what it is given and not on the live
/// registry or process list.
/// </summary>
internal sealed record SteamPresence(
    uint ActiveUser,
    int CurrentSessionId,
    int? RegistryPid,
    IReadOnlyList<(int Id, int Session)> SteamProcesses);
