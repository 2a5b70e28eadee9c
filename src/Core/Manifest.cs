using System.Text.Json;
using System.Text.RegularExpressions;

namespace CyroZo.Core;

/// <summary>One signed release of a feed; Files hold '/'-separated relative paths.</summary>
internal sealed record Manifest(
    string ServerId, string EntryAddonId, string Version, string ContentVersion, long Sequence,
    string EngineVersion, string MinimumLauncherVersion, IReadOnlyList<ManifestFile> Files)
{
    internal const string ReceiptName = ".dormezo-state.json";
    private const int MaxFiles = 100_000;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { MaxDepth = 8 };
    private sealed record FileData(string? Path, long Size, string? Sha256, string? Url);
    private sealed record Data(string? ServerId, string? EntryAddonId, string? Version, string? ContentVersion, long Sequence,
        string? EngineVersion, string? MinimumLauncherVersion, List<FileData>? Files);

    /// <summary>
    /// Parses a verified payload; each file's address (its url, else its path) is resolved against
    /// the feed URI, so the feed can name another content host.
    /// </summary>
    internal static Manifest Parse(byte[] payload, Uri feedUri)
    {
        Data data;
        try { data = JsonSerializer.Deserialize<Data>(payload, Json) ?? throw new InvalidDataException(); }
        catch (JsonException) { throw new InvalidDataException("Повреждён манифест выпуска."); }
        if (data.ServerId is null || data.Version is null || data.Sequence <= 0 || data.Files is null || data.Files.Count > MaxFiles)
            throw new InvalidDataException("Неполный манифест выпуска.");
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var files = new List<ManifestFile>(data.Files.Count);
        foreach (var file in data.Files)
        {
            if (file?.Path is not { } path || !SafePath(path) || !seen.Add(path))
                throw new InvalidDataException("Манифест содержит недопустимый путь.");
            if (file.Size < 0 || !SignedFeed.IsSha256(file.Sha256))
                throw new InvalidDataException("Манифест содержит недопустимый размер или хеш.");
            Uri source;
            try { source = new Uri(feedUri, file.Url ?? string.Join('/', path.Split('/').Select(Uri.EscapeDataString))); }
            catch (UriFormatException) { throw new InvalidDataException("Манифест содержит недопустимый адрес."); }
            if (source.Scheme != Uri.UriSchemeHttps && source.Scheme != Uri.UriSchemeHttp)
                throw new InvalidDataException("Манифест содержит недопустимый адрес.");
            files.Add(new ManifestFile(path, file.Size, file.Sha256!.ToUpperInvariant(), source));
        }
        return new Manifest(data.ServerId, data.EntryAddonId ?? "", data.Version, data.ContentVersion ?? "", data.Sequence,
            data.EngineVersion ?? "", data.MinimumLauncherVersion ?? "", files);
    }

    /// <summary>
    /// A relative path of plain segments: not rooted, no drive or stream colon, no backslash, no
    /// empty, "." or ".." segment, and never the receipt itself.
    /// </summary>
    private static bool SafePath(string path) =>
        path.Length is > 0 and <= 1024 && !path.StartsWith('/') && !path.Contains('\\') && !path.Contains(':') &&
        !path.Any(char.IsControl) && !Path.IsPathRooted(path) &&
        path.Split('/').All(segment => segment is not ("" or "." or "..")) &&
        !path.Equals(ReceiptName, StringComparison.OrdinalIgnoreCase) && !Regex.IsMatch(path, @"[\s.]/|[\s.]\z");
}

internal sealed record ManifestFile(string Path, long Size, string Sha256, Uri Source);

/// <summary>Progress of an install; NetworkBytes counts only bytes read from the network.</summary>
internal sealed record InstallProgress
{
    public string Stage { get; init; } = "";
    public long CompletedBytes { get; init; }
    public long TotalBytes { get; init; }
    public long NetworkBytes { get; init; }
}

internal sealed record InstallResult(int Files, int Downloaded, int Reused, long NetworkBytes);
