/*
 * Tests the two content update paths. ServerContentUpdates checks and installs a server's content
 * and prepares a private copy of the game client. ClientGameUpdates delivers a whole client into a
 * release folder named after the manifest sequence. Both read signed manifests from a local Feed,
 * and both refuse an executable whose engine version differs from the signed one. The constructor
 * deletes the shared stores folder and the runtime record under DataRoot, so no earlier install
 * makes content look installed. The collection attribute keeps these tests from running alongside
 * other tests that use the same folders.
 */
using System.Diagnostics;
using CyroZo;
using CyroZo.Core;
using CyroZo.Desktop;
using Xunit;

namespace VelmeTix.Tests;

/// <summary>These share the download stores and the runtime record under DataRoot, so they run one at a time.</summary>
[Collection("DataRoot")]
public class ContentUpdatesTests : IDisposable
{
    /// <summary>
    /// Used as the first path segment of the server's files and passed as entryAddonId.
    /// </summary>
    private const string Entry = "E943AD814DC547BC";
    private readonly Feed feed = new();
    private readonly HttpClient client = LauncherConfig.CreateHttpClient();

    public ContentUpdatesTests()
    {
        // Receipts left in these stores by an earlier test would make the content count as
        // installed before the check.
        var stores = Path.Combine(LauncherStorage.DataRoot, "stores");
        if (Directory.Exists(stores)) Directory.Delete(stores, true);
        if (File.Exists(Path.Combine(LauncherStorage.DataRoot, "client-runtime.json"))) File.Delete(Path.Combine(LauncherStorage.DataRoot, "client-runtime.json"));
    }

    /// <summary>A game folder whose executable is a managed assembly, so FileVersionInfo reads its version here.</summary>
    private static (string Directory, string EngineVersion) Game()
    {
        var game = Support.TempDir();
        File.Copy(typeof(ContentUpdatesTests).Assembly.Location, Path.Combine(game, "ArmaReforgerSteam.exe"));
        File.WriteAllText(Path.Combine(game, "game.cfg"), "settings");
        var info = FileVersionInfo.GetVersionInfo(Path.Combine(game, "ArmaReforgerSteam.exe"));
        // The expected engine version is derived from the file and product version strings and the
        // four numeric file parts, with the same helper the updater uses, so the signed manifest
        // matches this executable.
        return (game, ServerContentUpdates.ReadEngineVersion(info.FileVersion, info.ProductVersion,
            new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart)).ToString());
    }

    [Fact]
    public async Task ChecksAndInstallsTheServerContentWithThePrivateClientCopy()
    {
        var (game, engineVersion) = Game();
        // Two files of 3 and 1 bytes, so the check reports a total of 4.
        feed.PutManifest(2, new() { [Entry + "/data.pak"] = [1, 2, 3], ["0123456789ABCDEF/more.pak"] = [4] }, entryAddonId: Entry,
            engineVersion: engineVersion);
        var root = Support.TempDir();
        // gameRunning returns false, so nothing blocks the install.
        var updates = new ServerContentUpdates(client, feed.Uri, feed.PublicKey, dataRoot: root, gameRunning: () => false);

        var before = await updates.CheckAsync("velmetix", new Version(0, 2, 0), CancellationToken.None);
        var runtime = ClientRuntime.SelectSource(game, updates.ContentDirectory, null);
        // This passes because the manifest was signed with the version read from this executable.
        // The next test covers a mismatch.
        updates.CheckRuntimeVersion(runtime, before);
        var installed = await updates.InstallAsync(runtime, "velmetix", new Version(0, 2, 0), null, CancellationToken.None);
        var after = await updates.CheckAsync("velmetix", new Version(0, 2, 0), CancellationToken.None);

        Assert.False(before.Installed);
        Assert.Equal(4, before.TotalBytes);
        Assert.True(after.Installed);
        // The client copy goes to Client under the data root, and the non-executable game.cfg is
        // copied along with it.
        Assert.Equal(Path.Combine(root, "Client"), installed.GameDirectory);
        Assert.True(File.Exists(Path.Combine(root, "Client", "game.cfg")));
        // The runtime returned by InstallAsync is what Load reads back later.
        Assert.Equal(installed, ClientRuntime.Load());
        // Once the copy is removed, it may be prepared again from another game folder.
        Directory.Delete(Path.Combine(root, "Client"), true);
        var installation = new DORMEZO_ClientInstallation(root, () => false);
        // PrepareAsync returns the path of the rebuilt Client folder.
        Assert.Equal(Path.Combine(root, "Client"), await installation.PrepareAsync(Game().Directory, null, CancellationToken.None));
        // A drive root keeps its separator, so the copy does not land in that drive's current folder.
        Assert.Equal(Path.Combine(Path.GetPathRoot(root)!, "Client"), new DORMEZO_ClientInstallation(Path.GetPathRoot(root)!).ClientDirectory);
    }

    [Fact]
    public async Task RefusesAGameOfAnotherEngineVersion()
    {
        var (game, _) = Game();
        feed.PutManifest(3, new() { [Entry + "/data.pak"] = [1] }, entryAddonId: Entry, engineVersion: "9.9.9.9");
        var updates = new ServerContentUpdates(client, feed.Uri, feed.PublicKey, dataRoot: Support.TempDir(), gameRunning: () => false);
        var release = await updates.CheckAsync("velmetix", new Version(0, 2, 0), CancellationToken.None);

        Assert.Throws<InvalidDataException>(() =>
            updates.CheckRuntimeVersion(ClientRuntime.SelectSource(game, updates.ContentDirectory, null), release));
    }

    [Fact]
    public async Task DeliversTheGameClientIntoItsReleaseFolder()
    {
        var content = new Dictionary<string, byte[]> { ["ArmaReforgerSteam.exe"] = [0x4D, 0x5A], ["addons/core.pak"] = [7, 7] };
        feed.PutManifest(4, content);
        var root = Support.TempDir();
        var running = false;
        var updates = new ClientGameUpdates(client, feed.Uri, feed.PublicKey, root, () => running, _ => new Version(1, 2, 3, 4));

        var before = await updates.CheckAsync(new Version(0, 2, 0), CancellationToken.None);
        var folder = await updates.PrepareAsync(new Version(0, 2, 0), new Progress<InstallProgress>(), CancellationToken.None);
        var after = await updates.CheckAsync(new Version(0, 2, 0), CancellationToken.None);
        running = true;

        Assert.False(before.Installed);
        // The release folder is named after the manifest sequence, 4.
        Assert.Equal(Path.Combine(root, "ClientReleases", "4"), folder);
        Assert.True(after.Installed);
        Assert.Equal(content["addons/core.pak"], File.ReadAllBytes(Path.Combine(folder, "addons", "core.pak")));
        // With the game reported as running, preparing again throws IOException instead of
        // touching the release folder.
        await Assert.ThrowsAsync<IOException>(() => updates.PrepareAsync(new Version(0, 2, 0), new Progress<InstallProgress>(), CancellationToken.None));
    }

    [Fact]
    public async Task RefusesAClientThatIsNotTheSignedEngineVersion()
    {
        feed.PutManifest(5, new() { ["ArmaReforgerSteam.exe"] = [0x4D, 0x5A], ["addons/core.pak"] = [7] });
        var updates = new ClientGameUpdates(client, feed.Uri, feed.PublicKey, Support.TempDir(), () => false, _ => new Version(1, 0, 0, 0));

        await Assert.ThrowsAsync<InvalidDataException>(() => updates.PrepareAsync(new Version(0, 2, 0), new Progress<InstallProgress>(), CancellationToken.None));
    }

    public void Dispose() { feed.Dispose(); client.Dispose(); }
}
