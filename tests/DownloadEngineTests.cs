/*
 * Tests DownloadEngine. It fetches a signed manifest from the local Feed, installs the manifest's
 * files into a target folder using a store folder, and leaves a receipt that later shows whether
 * the install is complete. Each test gets its own store and target folders and builds engines with
 * the feed's public key and the store name "prototype". The cases cover the signature and sequence
 * checks, the path rules, reuse of unchanged or seeded files, cancellation in the middle of a
 * download, and removal of files from the previous release while the user's own files are kept.
 * They also cover receipts that carry a newer sequence or belong to another store name.
 */
using System.Security.Cryptography;
using System.Text;
using CyroZo;
using CyroZo.Core;
using Xunit;

namespace VelmeTix.Tests;

public class DownloadEngineTests : IDisposable
{
    private readonly Feed feed = new();
    private readonly HttpClient client = LauncherConfig.CreateHttpClient();
    /// <summary>
    /// Fresh temporary folders for each test instance, so receipts and remembered sequences do not
    /// carry over between tests.
    /// </summary>
    private readonly string store = Support.TempDir(), target = Support.TempDir();

    /// <summary>
    /// A new engine on each call, over the same store. The last argument is the store name that a
    /// receipt is tied to.
    /// </summary>
    private DownloadEngine Engine() => new(client, feed.Uri, feed.PublicKey, store, "prototype");

    /// <summary>
    /// b.bin is 200,000 random bytes. That is large enough for a cancel after 1,000 network bytes
    /// to land mid-file, and random, so two calls never give the same content.
    /// </summary>
    private static Dictionary<string, byte[]> Files(string tag) => new()
    {
        ["a.txt"] = Encoding.UTF8.GetBytes("alpha " + tag),
        ["sub/b.bin"] = RandomNumberGenerator.GetBytes(200_000),
    };

    [Fact]
    public async Task InstallsTheFeedAndItsReceiptVouchesForIt()
    {
        var files = Files("1");
        feed.PutManifest(3, files);
        var engine = Engine();
        var manifest = await engine.FetchManifestAsync(CancellationToken.None);

        var result = await engine.InstallAsync(manifest, target, null, CancellationToken.None);

        // A first install into an empty target, counting both files and their combined byte size.
        Assert.Equal(new InstallResult(2, 2, 0, files.Sum(f => f.Value.LongLength)), result);
        Assert.Equal(files["sub/b.bin"], File.ReadAllBytes(Path.Combine(target, "sub", "b.bin")));
        Assert.True(await engine.HasCompleteReceiptAsync(manifest, target, CancellationToken.None));
        // Installing the same manifest again downloads nothing, and the feed has served a.txt only
        // once.
        var again = await engine.InstallAsync(manifest, target, null, CancellationToken.None);
        Assert.Equal(0, again.Downloaded);
        Assert.Equal(1, feed.Count("a.txt"));
    }

    [Fact]
    public async Task RefusesAForeignSignatureAndALowerSequence()
    {
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Sequence 9, but signed with a key the engine does not hold, so the manifest is rejected.
        feed.PutSigned("manifest.json", new { serverId = "velmetix", version = "1", sequence = 9, files = Array.Empty<object>() }, other);
        await Assert.ThrowsAsync<InvalidDataException>(() => Engine().FetchManifestAsync(CancellationToken.None));

        feed.PutManifest(5, Files("5"));
        // A new engine over the same store accepts sequence 5 and then refuses 4, so the highest
        // sequence seen is kept across engine instances.
        await Engine().FetchManifestAsync(CancellationToken.None);
        feed.PutManifest(4, Files("4"));
        await Assert.ThrowsAsync<InvalidDataException>(() => Engine().FetchManifestAsync(CancellationToken.None));
    }

    [Fact]
    public async Task RefusesUnsafePaths()
    {
        // Parent escape, absolute path, backslash, the engine's own state file name and a drive
        // letter are each refused at fetch time.
        foreach (var path in new[] { "../evil.txt", "/etc/x", "a\\b", ".dormezo-state.json", "C:/x" })
        {
            feed.PutManifest(1, new() { [path] = [1] });
            await Assert.ThrowsAsync<InvalidDataException>(() => Engine().FetchManifestAsync(CancellationToken.None));
        }
        // Names that differ only in case would be the same file on a case-insensitive file system,
        // so they are refused as well.
        feed.PutManifest(1, new() { ["A.txt"] = [1], ["a.TXT"] = [2] });
        await Assert.ThrowsAsync<InvalidDataException>(() => Engine().FetchManifestAsync(CancellationToken.None));
    }

    [Fact]
    public async Task CopiesAMatchingSeedFileWithoutDownloadingIt()
    {
        var files = Files("seed");
        feed.PutManifest(1, files);
        var seed = Support.TempDir();
        Directory.CreateDirectory(Path.Combine(seed, "sub"));
        File.WriteAllBytes(Path.Combine(seed, "sub", "b.bin"), files["sub/b.bin"]);
        var engine = Engine();

        var result = await engine.InstallAsync(await engine.FetchManifestAsync(CancellationToken.None), target, null,
            CancellationToken.None, seed);

        // b.bin is copied from the seed folder and only a.txt is downloaded. The feed never served
        // b.bin.
        Assert.Equal((1, 1), (result.Downloaded, result.Reused));
        Assert.Equal(0, feed.Count("sub/b.bin"));
        Assert.Equal(files["sub/b.bin"], File.ReadAllBytes(Path.Combine(target, "sub", "b.bin")));
    }

    [Fact]
    public async Task CancelsAfterTheNetworkBytesThatInstallAllows()
    {
        feed.PutManifest(1, Files("cancel"));
        var engine = Engine();
        var manifest = await engine.FetchManifestAsync(CancellationToken.None);
        using var cancel = new CancellationTokenSource();
        var seen = 0L;

        // The local Progress reports synchronously, so the cancel takes effect once at least 1,000
        // network bytes have been reported.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => engine.InstallAsync(manifest, target,
            new Progress(p => { seen = p.NetworkBytes; if (p.NetworkBytes >= 1000) cancel.Cancel(); }), cancel.Token));

        // The last report is at least 1,000 bytes and short of the 200,000-byte file, so the
        // install stopped mid-download.
        Assert.InRange(seen, 1000, 199_999);
        // A cancelled install leaves no complete receipt.
        Assert.False(await engine.HasCompleteReceiptAsync(manifest, target, CancellationToken.None));
    }

    [Fact]
    public async Task ReplacesTheOldReleaseAndKeepsForeignFiles()
    {
        feed.PutManifest(1, new() { ["old.txt"] = [1], ["kept.txt"] = [2] });
        var engine = Engine();
        await engine.InstallAsync(await engine.FetchManifestAsync(CancellationToken.None), target, null, CancellationToken.None);
        File.WriteAllText(Path.Combine(target, "mine.txt"), "user file");
        feed.PutManifest(2, new() { ["kept.txt"] = [2], ["new.txt"] = [3] });

        // Release 2 drops old.txt, keeps kept.txt and adds new.txt. mine.txt was never in a
        // manifest, so it is left alone.
        await engine.InstallAsync(await engine.FetchManifestAsync(CancellationToken.None), target, null, CancellationToken.None);

        Assert.False(File.Exists(Path.Combine(target, "old.txt")));
        Assert.True(File.Exists(Path.Combine(target, "new.txt")));
        Assert.True(File.Exists(Path.Combine(target, "mine.txt")));
    }

    [Fact]
    public async Task AnUpdateInterruptedOnceStillRemovesTheOldReleaseWhenItCompletes()
    {
        feed.PutManifest(5, new() { ["c/old.txt"] = [1], ["a.txt"] = [2] });
        var engine = Engine();
        await engine.InstallAsync(await engine.FetchManifestAsync(CancellationToken.None), target, null, CancellationToken.None);
        File.WriteAllText(Path.Combine(target, "mine.txt"), "user file");
        feed.PutManifest(6, Files("6"));
        var manifest = await engine.FetchManifestAsync(CancellationToken.None);
        using var cancel = new CancellationTokenSource();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => engine.InstallAsync(manifest, target,
            new Progress(p => { if (p.NetworkBytes >= 1000) cancel.Cancel(); }), cancel.Token));

        // Rerunning the same manifest after the cancel completes the update.
        await engine.InstallAsync(manifest, target, null, CancellationToken.None);

        // Only the sequence 6 files, the state file and the user's file remain. c/old.txt from
        // sequence 5 is gone even though the first attempt was cancelled. Ordinal order puts the
        // dot file first.
        Assert.Equal([".dormezo-state.json", "a.txt", "mine.txt", "sub/b.bin"], Directory
            .GetFiles(target, "*", SearchOption.AllDirectories)
            .Select(path => Path.GetRelativePath(target, path).Replace('\\', '/')).Order(StringComparer.Ordinal));
    }

    [Fact]
    public async Task AReceiptAboveTheOfferedSequenceIsRefused()
    {
        feed.PutManifest(7, Files("7"));
        var engine = Engine();
        await engine.InstallAsync(await engine.FetchManifestAsync(CancellationToken.None), target, null, CancellationToken.None);
        feed.PutManifest(6, Files("6"));
        // An engine over an empty store accepts sequence 6, because that store has seen nothing
        // higher.
        var fresh = new DownloadEngine(client, feed.Uri, feed.PublicKey, Support.TempDir(), "prototype");
        var older = await fresh.FetchManifestAsync(CancellationToken.None);

        // The target's receipt is for sequence 7, above the offered 6, so the check throws instead
        // of returning false.
        await Assert.ThrowsAsync<InvalidDataException>(() => fresh.HasCompleteReceiptAsync(older, target, CancellationToken.None));
        // The same store folder with the name "client-game" also refuses the receipt that was
        // written under "prototype".
        var otherStore = new DownloadEngine(client, feed.Uri, feed.PublicKey, store, "client-game");
        await Assert.ThrowsAsync<InvalidDataException>(() => otherStore.HasCompleteReceiptAsync(older, target, CancellationToken.None));
    }

    /// <summary>
    /// Calls the callback directly on the reporting thread, unlike Progress&lt;T&gt;, which posts
    /// it. That lets the tests cancel before the engine reads further.
    /// </summary>
    private sealed class Progress(Action<InstallProgress> report) : IProgress<InstallProgress>
    {
        public void Report(InstallProgress value) => report(value);
    }

    public void Dispose() { feed.Dispose(); client.Dispose(); }
}
