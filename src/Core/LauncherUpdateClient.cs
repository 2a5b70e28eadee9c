using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using CyroZo.Desktop;

namespace CyroZo.Core;

public sealed record LauncherAppFile(string Url, long Size, string Sha256);

public sealed record LauncherAppRelease(string Version, string Notes, bool Mandatory, LauncherAppFile File);

public sealed record StagedLauncherUpdate(string Directory, string ExecutablePath, LauncherAppRelease Release);

/// <summary>
/// Checks the launcher's own feed, stages a verified executable under root and verifies a staged
/// folder again before the worker swaps it in. Without a key nothing is trusted.
/// </summary>
internal sealed class LauncherUpdateClient : IDisposable
{
    private const string ReleaseName = "release.json", ExecutableName = "VelmeTix.exe";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { MaxDepth = 8 };
    private readonly HttpClient http = LauncherConfig.CreateHttpClient();
    private readonly Uri feed;
    private readonly string? publicKeyPem;
    private readonly string root;
    private (LauncherAppRelease Release, byte[] Document)? checkedRelease;

    internal LauncherUpdateClient(Uri feed, string? publicKeyPem, string root)
    {
        this.feed = feed;
        this.publicKeyPem = publicKeyPem;
        this.root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
    }

    public void Dispose() => http.Dispose();

    /// <summary>Returns the signed release when it is newer than currentVersion, else null.</summary>
    internal async Task<LauncherAppRelease?> CheckAsync(string currentVersion, CancellationToken token)
    {
        var (document, payload) = await SignedFeed.FetchAsync(http, new Uri(feed, ReleaseName), publicKeyPem, 64 * 1024, token);
        var release = ParseRelease(payload);
        if (ParseVersion(release.Version) <= ParseVersion(currentVersion)) return null;
        checkedRelease = (release, document);
        return release;
    }

    /// <summary>Stages the release's executable, with its signed document, in a new folder directly under root.</summary>
    internal async Task<StagedLauncherUpdate> DownloadAsync(LauncherAppRelease release, IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (checkedRelease is not { } known || !ReferenceEquals(known.Release, release))
            throw new InvalidOperationException("Сначала проверьте обновление лаунчера.");
        var directory = Path.Combine(root, Convert.ToHexString(RandomNumberGenerator.GetBytes(16)));
        CheckPath(directory);
        Directory.CreateDirectory(directory);
        try
        {
            WriteDurable(Path.Combine(directory, ReleaseName), known.Document);
            var executable = Path.Combine(directory, ExecutableName);
            long received = 0;
            await SignedFeed.DownloadFileAsync(http, new Uri(feed, release.File.Url), executable + ".part", executable,
                release.File.Size, release.File.Sha256,
                read => progress?.Report((double)(received += read) / Math.Max(1, release.File.Size)), cancellationToken);
            return new StagedLauncherUpdate(directory, executable, release);
        }
        catch
        {
            Directory.Delete(directory, recursive: true);
            throw;
        }
    }

    /// <summary>
    /// The worker's check before the swap: a folder directly under root whose stored document is
    /// signed, newer than currentVersion, and whose executable has the signed size and hash.
    /// </summary>
    internal async Task<StagedLauncherUpdate> VerifyStagedAsync(string stagedDirectory, string currentVersion)
    {
        var directory = Path.GetFullPath(stagedDirectory).TrimEnd(Path.DirectorySeparatorChar);
        if (!string.Equals(Path.GetDirectoryName(directory), root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Неизвестная папка обновления.");
        CheckPath(directory);
        var release = ParseRelease(SignedFeed.Verify(ReadLocal(Path.Combine(directory, ReleaseName), 64 * 1024), publicKeyPem));
        if (ParseVersion(release.Version) <= ParseVersion(currentVersion))
            throw new InvalidDataException("Подготовленное обновление не новее установленного лаунчера.");
        var executable = Path.Combine(directory, ExecutableName);
        CheckPath(executable);
        if (!File.Exists(executable) || new FileInfo(executable).Length != release.File.Size ||
            !(await SignedFeed.HashFileAsync(executable, CancellationToken.None)).Equals(release.File.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Файл обновления лаунчера изменён.");
        return new StagedLauncherUpdate(directory, executable, release);
    }

    internal static void CheckPath(string path) => LauncherStorage.CheckPath(path);

    /// <summary>Writes beside path, flushes to disk and moves over it, so readers see the old or the new bytes.</summary>
    internal static void WriteDurable(string path, byte[] bytes)
    {
        CheckPath(path);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        CheckPath(temporary);
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes);
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporary, path, overwrite: true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>Reads a local file of at most maxBytes; a larger one is refused unread.</summary>
    internal static byte[] ReadLocal(string path, int maxBytes)
    {
        CheckPath(path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > maxBytes) throw new InvalidDataException("Служебный файл лаунчера слишком велик.");
        var bytes = new byte[stream.Length];
        stream.ReadExactly(bytes);
        return bytes;
    }

    /// <summary>Exactly three numeric parts, such as 1.2.3.</summary>
    internal static Version ParseVersion(string text)
    {
        var match = Regex.Match(text ?? "", @"\A([0-9]{1,9})\.([0-9]{1,9})\.([0-9]{1,9})\z");
        if (!match.Success) throw new InvalidDataException("Недопустимая версия лаунчера.");
        return new Version(int.Parse(match.Groups[1].Value), int.Parse(match.Groups[2].Value), int.Parse(match.Groups[3].Value));
    }

    private static LauncherAppRelease ParseRelease(byte[] payload)
    {
        LauncherAppRelease? release;
        try { release = JsonSerializer.Deserialize<LauncherAppRelease>(payload, Json); }
        catch (JsonException) { throw new InvalidDataException("Повреждено описание обновления лаунчера."); }
        if (release?.Version is null || release.File?.Url is null || release.File.Size is <= 0 or > 1024L * 1024 * 1024 ||
            !SignedFeed.IsSha256(release.File.Sha256))
            throw new InvalidDataException("Неполное описание обновления лаунчера.");
        ParseVersion(release.Version);
        return release with { Notes = release.Notes ?? "" };
    }
}
