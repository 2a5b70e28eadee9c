/*
 * Covers the window's jobs that can run without a UI: news fetched from a website API and cached,
 * saved preferences, the game runtime record and its result file, and the presence check before
 * play. The class joins the "DataRoot" collection, so xUnit runs it serially with any other
 * classes in that collection that share LauncherStorage.DataRoot, which the module initializer
 * points at a temporary folder. News is driven through the in-process Handler and an injected
 * clock, so the tests control cache age exactly.
 */
using System.Net;
using CyroZo.Desktop;
using Xunit;

namespace VelmeTix.Tests;

/// <summary>The parts of the window's jobs that run here: news, preferences, the runtime record and Steam presence.</summary>
[Collection("DataRoot")]
public class WindowJobsTests
{
    [Fact]
    public async Task FetchesTextArticlesAndReadsThemBackFromTheCache()
    {
        // A fixed clock lets later readers age the cache by adding whole days.
        var now = new DateTimeOffset(2026, 12, 14, 9, 0, 0, TimeSpan.Zero);
        var redirect = false;
        // While redirect is false, the handler returns one published post and one draft. Once it
        // is set, every request gets a 302 to another host.
        var handler = new Handler((request, _) => redirect
            ? new HttpResponseMessage(HttpStatusCode.Found) { Headers = { Location = new Uri("https://elsewhere.example/") } }
            : Handler.Json(new
            {
                docs = new object[]
                {
                    new { id = 7, _status = "published", title = "Открытие сервера", publishedAt = "2026-12-01T10:00:00Z", category = "Анонс",
                        body = new { root = new { type = "root", children = new[] { new { type = "paragraph", children = new[] { new { type = "text", text = "Ждём всех." } } } } } } },
                    new { id = 8, _status = "draft", title = "Черновик", publishedAt = "2026-12-02T10:00:00Z" },
                },
            }));
        var cache = Path.Combine(Support.TempDir(), "news.json");
        using var news = new WebsiteNews(cache, handler, () => now);

        var fetched = await news.FetchAsync(CancellationToken.None);
        redirect = true;
        // The redirect is not followed and the fetch throws; the cache written by the first fetch
        // is still read below.
        await Assert.ThrowsAsync<HttpRequestException>(() => news.FetchAsync(CancellationToken.None));
        using var reader = new WebsiteNews(cache, handler, () => now.AddDays(1));
        var cached = await reader.ReadCacheAsync(CancellationToken.None);

        // The client asks for published posts only, newest first, at most six. The URI is
        // unescaped so the brackets compare as written.
        Assert.Equal("https://portal.example/api/posts/?where[_status][equals]=published&sort=-publishedAt&limit=6&depth=1",
            Uri.UnescapeDataString(handler.Seen[0].Request.RequestUri!.AbsoluteUri));
        // The draft is dropped even though the handler returned it, leaving a single entry.
        var entry = Assert.Single(cached!.News);
        // The id gets a "website-" prefix, the timestamp is cut to its date, and the paragraph's
        // text node becomes the first body line.
        Assert.Equal(("website-7", "Открытие сервера", "2026-12-01", "Ждём всех."), (entry.Id, entry.Title, entry.Date, entry.Body[0]));
        Assert.Equal(fetched.News[0].Id, entry.Id);
        // A cache one day old is still read, but at 31 days ReadCacheAsync returns null.
        Assert.Null(await new WebsiteNews(cache, handler, () => now.AddDays(31)).ReadCacheAsync(CancellationToken.None));
    }

    [Fact]
    public void KeepsTheChosenServerAndGameFolder()
    {
        var game = Support.TempDir();

        // Entries[0] has id "velmetix", as the assertion below shows.
        LauncherStorage.SaveSelectedServer(ServerCatalog.Entries[0].Id);
        LauncherStorage.SaveGamePath(game);

        Assert.Equal("velmetix", LauncherStorage.LoadSelectedServer());
        Assert.Equal(game, LauncherStorage.LoadGamePath());
        // A catalog entry's status is "unknown" until something sets it.
        Assert.Equal("unknown", ServerCatalog.Entries[0].Status);
    }

    [Fact]
    public void SelectsSavesAndLoadsTheGameRuntime()
    {
        var record = Path.Combine(LauncherStorage.DataRoot, "client-runtime.json");
        // The shared data root may hold a record from another test, so it is deleted first.
        if (File.Exists(record)) File.Delete(record);
        var game = Support.TempDir();
        var addons = Support.TempDir();

        // Without the game executable in the folder, selection throws FileNotFoundException with
        // the Russian message checked below.
        var missing = Assert.Throws<FileNotFoundException>(() => ClientRuntime.SelectSource(game, addons, null));
        // A file holding just the two bytes "MZ" is enough for SelectSource to accept the folder.
        File.WriteAllText(Path.Combine(game, "ArmaReforgerSteam.exe"), "MZ");
        var runtime = ClientRuntime.SelectSource(game, addons, null);
        runtime.SaveSource(null);
        // other differs from runtime only in its addons folder.
        var other = ClientRuntime.SelectSource(game, Support.TempDir(), null);

        Assert.StartsWith("Не найден Arma Reforger", missing.Message);
        Assert.Equal(runtime, ClientRuntime.Load());
        // The profile folder lies under DataRoot, not under the game folder.
        Assert.Equal(Path.Combine(LauncherStorage.DataRoot, "GameProfile"), runtime.ProfileDirectory);
        // A save replaces only the record its caller read.
        Assert.Throws<IOException>(() => other.SaveSource(null));
    }

    [Fact]
    public void ReadsTheGamesConnectionResult()
    {
        var game = Support.TempDir();
        File.WriteAllText(Path.Combine(game, "ArmaReforgerSteam.exe"), "MZ");
        // Built directly, bypassing SelectSource and the saved record.
        var runtime = new ClientRuntime(1, game, Support.TempDir(), Support.TempDir(), "E943AD814DC547BC");
        // The result's folder is created first so that ReadResult sees only a missing file, which
        // gives null.
        Directory.CreateDirectory(Path.GetDirectoryName(runtime.ResultPath)!);

        Assert.Null(runtime.ReadResult());
        File.WriteAllText(runtime.ResultPath, """{"status":"authenticated"}""");
        // A result without a message gets an empty string.
        Assert.Equal(new ClientResult("authenticated", ""), runtime.ReadResult());
        File.WriteAllText(runtime.ResultPath, """{"status":"failed","message":" "}""");
        // A blank message is replaced by a default Russian rejection text.
        Assert.Equal(new ClientResult("failed", "Сервер отклонил подключение."), runtime.ReadResult());
        File.WriteAllText(runtime.ResultPath, """{"status":"maybe"}""");
        // An unknown status throws instead of returning null.
        Assert.Throws<InvalidDataException>(() => runtime.ReadResult());
        runtime.ClearResult();
        // After ClearResult the file reads as absent again.
        Assert.Null(runtime.ReadResult());
    }

    [Fact]
    public void PlayNeedsSteamRunningInThisSession()
    {
        // ValidatePresence returns the first value, 42, when the third value is null.
        Assert.Equal(42u, LocalSteamIdentity.ValidatePresence(new SteamPresence(42, 1, null, [(10, 2), (11, 1)])));
        // It throws when the third value is 10, a value that also appears in the list.
        Assert.Throws<InvalidOperationException>(() => LocalSteamIdentity.ValidatePresence(new SteamPresence(42, 1, 10, [(10, 2)])));
        // It also throws when the first value is 0.
        Assert.Throws<InvalidOperationException>(() => LocalSteamIdentity.ValidatePresence(new SteamPresence(0, 1, null, [(11, 1)])));
    }
}
