/*
 * Exercises the launcher's update client and installer end to end against a local signed feed from
 * Support.cs. The update test publishes a signed release record and a random executable. It then
 * checks that an equal current version gets no release, downloads into the client's root, and
 * verifies the staged copy against both the running version and its bytes. The key test shows that
 * a client built without a public key rejects even a signed feed. The install test tracks the
 * executable's hash through a self-update receipt cycle and uninstalls only with the matching
 * hash, leaving unrelated files.
 */
using System.Security.Cryptography;
using CyroZo.Core;
using CyroZo.Desktop;
using Xunit;

namespace VelmeTix.Tests;

public class LauncherTests
{
    [Fact]
    public async Task ChecksDownloadsAndVerifiesALauncherRelease()
    {
        // Each test starts its own feed on a fresh loopback port, so no served files are shared
        // between tests.
        using var feed = new Feed();
        var exe = RandomNumberGenerator.GetBytes(50_000);
        feed.Put("builds/VelmeTix.exe", exe);
        // The payload carries the executable's size and uppercase hex SHA-256 from Support.Sha,
        // which the client compares against what it downloads.
        feed.PutSigned("release.json", new { version = "0.3.0", notes = "Исправления", mandatory = true,
            file = new { url = "builds/VelmeTix.exe", size = exe.Length, sha256 = Support.Sha(exe) } });
        var root = Support.TempDir();
        using var client = new LauncherUpdateClient(feed.Uri, feed.PublicKey, root);

        // A null result means a current version of "0.3.0" is not older than the release's
        // "0.3.0".
        Assert.Null(await client.CheckAsync("0.3.0", CancellationToken.None));
        var release = await client.CheckAsync("0.2.0", CancellationToken.None);
        var fractions = new List<double>();
        var staged = await client.DownloadAsync(release!, new SyncProgress(fractions.Add));
        // Verification is given the running version "0.2.0"; the call below with "0.3.0", the
        // release's own version, throws instead.
        var verified = await client.VerifyStagedAsync(staged.Directory, "0.2.0");

        Assert.True(release!.Mandatory);
        Assert.Equal(root, Path.GetDirectoryName(staged.Directory));
        Assert.Equal(exe, File.ReadAllBytes(verified.ExecutablePath));
        // The final progress report is exactly 1.0 once the download completes.
        Assert.Equal(1.0, fractions[^1]);
        await Assert.ThrowsAsync<InvalidDataException>(() => client.VerifyStagedAsync(staged.Directory, "0.3.0"));
        // Overwriting the staged executable with other random bytes breaks the hash match, so the
        // call that passed above now throws.
        File.WriteAllBytes(staged.ExecutablePath, RandomNumberGenerator.GetBytes(50_000));
        await Assert.ThrowsAsync<InvalidDataException>(() => client.VerifyStagedAsync(staged.Directory, "0.2.0"));
    }

    [Fact]
    public async Task TrustsNothingWithoutAKey()
    {
        using var feed = new Feed();
        // Signed with the feed's own key, yet the client below gets null for the key and has
        // nothing to check the signature against.
        feed.PutSigned("release.json", new { version = "9.0.0", file = new { url = "x", size = 1, sha256 = Support.Sha([1]) } });
        using var client = new LauncherUpdateClient(feed.Uri, null, Support.TempDir());

        await Assert.ThrowsAsync<InvalidDataException>(() => client.CheckAsync("0.2.0", CancellationToken.None));
        // ParseVersion rejects a two-part string; every version used here has three parts.
        Assert.Throws<InvalidDataException>(() => LauncherUpdateClient.ParseVersion("1.2"));
    }

    [Fact]
    public async Task InstallsRecognisesAndUninstallsTheLauncher()
    {
        var source = Path.Combine(Support.TempDir(), "setup.exe");
        File.WriteAllBytes(source, RandomNumberGenerator.GetBytes(4096));
        var target = Support.TempDir();
        var executable = Path.Combine(target, "VelmeTix.exe");

        var result = await new LauncherInstaller().InstallAsync(source, target, new(false, false, false, false));

        Assert.Equal(executable, result.Executable);
        Assert.True(LauncherInstaller.IsInstalledExecutable(executable));
        Assert.False(LauncherInstaller.IsInstalledExecutable(source));
        // Install leaves this lock file in the target folder beside the executable.
        Assert.True(File.Exists(Path.Combine(target, ".dormezo-launcher.lock")));

        // A self-update swaps the file and commits its hash; a rollback puts both back.
        var receipt = LauncherInstaller.CaptureSelfUpdateReceipt(executable);
        var original = File.ReadAllBytes(executable);
        var update = RandomNumberGenerator.GetBytes(4096);
        File.WriteAllBytes(executable, update);
        Assert.False(LauncherInstaller.IsInstalledExecutable(executable));
        // The committed hash is lowercased, while Support.Sha yields uppercase hex.
        LauncherInstaller.CommitSelfUpdateReceipt(executable, Support.Sha(update).ToLowerInvariant());
        Assert.True(LauncherInstaller.IsInstalledExecutable(executable));
        File.WriteAllBytes(executable, original);
        LauncherInstaller.RestoreSelfUpdateReceipt(executable, receipt);
        Assert.True(LauncherInstaller.IsInstalledExecutable(executable));

        // Uninstalling with the update's hash throws, because the restored receipt holds the
        // original install hash.
        await Assert.ThrowsAsync<InvalidDataException>(() => new LauncherInstaller().UninstallAsync(target, Support.Sha(update), CancellationToken.None));
        Directory.CreateDirectory(Path.Combine(target, "Servers"));
        File.WriteAllText(Path.Combine(target, "Servers", "mod.pak"), "kept");
        await new LauncherInstaller().UninstallAsync(target, result.Sha256, CancellationToken.None);

        Assert.False(File.Exists(executable));
        // Directories are filtered out by File.Exists, so only the unrelated Servers/mod.pak is
        // left among files.
        Assert.Equal(["mod.pak"], Directory.GetFileSystemEntries(target, "*", SearchOption.AllDirectories)
            .Where(File.Exists).Select(Path.GetFileName));
    }

    /// <summary>
    /// Reports synchronously into the callback, unlike Progress&lt;T&gt;, which may post to a
    /// captured context; so fractions is complete when DownloadAsync returns.
    /// </summary>
    private sealed class SyncProgress(Action<double> report) : IProgress<double> { public void Report(double value) => report(value); }
}
