/*
 * Fetches a published news feed over HTTP, turns up to six articles into NewsEntry records with
 * plain-text body blocks and an optional re-encoded JPEG cover, and saves the result as a JSON
 * disk cache. FetchAsync drives the flow: GetAsync downloads with size caps through
 * ReadBoundedAsync, ExtractBlocks and ExtractText flatten the rich-text tree, EncodeImage shrinks
 * covers, and WriteCacheAsync replaces the cache file through a temporary file. ReadCacheAsync
 * reloads that file and rechecks every field, key and image, returning null on bad data. The
 * in-memory imageCache lets later fetches reuse covers that are already encoded.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace CyroZo.Desktop;
public sealed class WebsiteNews : IDisposable
{
    internal const string FeedUrl = "https://portal.example/api/posts/?where[_status][equals]=published&sort=-publishedAt&limit=6&depth=1";
    /// <summary>
    /// Byte caps: the feed body, each raw cover download, each re-encoded cover, and the whole
    /// serialized cache file.
    /// </summary>
    private const int FeedLimit = 512 * 1024, ImageLimit = 4 * 1024 * 1024, JpegLimit = 256 * 1024, CacheLimit = 3 * 1024 * 1024;
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { MaxDepth = 32, PropertyNameCaseInsensitive = false };
    private readonly HttpClient client;
    /// <summary>
    /// Keyed by media URL plus the cover's updatedAt text, so a changed cover gets a new key and is
    /// downloaded again. FetchAsync replaces the whole map after each fetch.
    /// </summary>
    private readonly Dictionary<string, (byte[] Bytes, DateTimeOffset VerifiedAt)> imageCache = new(StringComparer.Ordinal);
    private readonly string cachePath;
    private readonly Func<DateTimeOffset> clock;
    private readonly TimeSpan mediaBudget;
    /// <summary>
    /// The HttpClient timeout is turned off because GetAsync applies its own 10-second limit per
    /// request through a linked token.
    /// </summary>
    internal WebsiteNews(string cachePath, HttpMessageHandler handler, Func<DateTimeOffset> clock, TimeSpan? mediaBudget = null) { this.cachePath = Path.GetFullPath(cachePath); this.clock = clock; this.mediaBudget = mediaBudget ?? TimeSpan.FromSeconds(20); client = new(handler) { Timeout = Timeout.InfiniteTimeSpan }; }
    internal int CachedImageCount => imageCache.Count;
    public void Dispose() => client.Dispose();
    public async Task<WebsiteNewsSnapshot?> ReadCacheAsync(CancellationToken cancellationToken)
    {
        try
        {
            // CheckPath runs before the open, so a cache path whose file or any parent directory
            // is a reparse point is rejected as invalid data.
            CheckPath(cachePath); await using FileStream file = new(cachePath, FileMode.Open, FileAccess.Read, FileShare.Read, 8192, true);
            DiskCache cache = JsonSerializer.Deserialize<DiskCache>(await ReadBoundedAsync(file, CacheLimit, cancellationToken).ConfigureAwait(false), JsonOptions) ?? throw new InvalidDataException();
            DateTimeOffset now = clock();
            // The fetch time must fall between 30 days ago and 5 minutes ahead of the clock. A
            // file stamped 31 days ago, or one stamped 10 minutes in the future, is rejected.
            if (cache.Schema != 1 || cache.FetchedAt > now.AddMinutes(5) || cache.FetchedAt < now.AddDays(-30) || cache.News == null || cache.Images == null || cache.News.Count > 6 || cache.Images.Count > 6) throw new InvalidDataException();
            HashSet<string> ids = new(StringComparer.Ordinal);
            // Ids must be unique, and each non-empty Image must name an entry in the image map.
            foreach (NewsEntry entry in cache.News) { if (!ValidEntry(entry) || !ids.Add(entry.Id) || (entry.Image != "" && !cache.Images.ContainsKey(entry.Image))) throw new InvalidDataException(); }
            // Each stored image must be used by at least one entry, and its key must equal the
            // SHA-256 name of its bytes, so a tampered or orphaned image fails the whole cache.
            foreach (var pair in cache.Images) { if (!cache.News.Any(n => n.Image == pair.Key) || pair.Value == null || pair.Value.Length > JpegLimit || pair.Key != ImageKey(pair.Value) || !ValidCachedJpeg(pair.Value)) throw new InvalidDataException(); }
            return new WebsiteNewsSnapshot(cache.News.AsReadOnly(), cache.Images, cache.FetchedAt);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException or JsonException or ArgumentException or NotSupportedException) { return null; }
    }
    /// <summary>
    /// A media failure only drops that article's cover. Feed failures, an article-free non-empty
    /// feed and caller cancellation throw instead.
    /// </summary>
    public async Task<WebsiteNewsSnapshot> FetchAsync(CancellationToken cancellationToken)
    {
        byte[] feed = await GetAsync(new Uri(FeedUrl), FeedLimit, cancellationToken).ConfigureAwait(false);
        using CancellationTokenSource mediaTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The media budget covers all cover downloads in this fetch together, on top of the
        // 10-second limit for each request.
        mediaTimeout.CancelAfter(mediaBudget);
        using JsonDocument document = JsonDocument.Parse(feed, new JsonDocumentOptions { MaxDepth = 32 });
        JsonElement root = document.RootElement;
        if (!root.TryGetProperty("docs", out JsonElement docs) || docs.ValueKind != JsonValueKind.Array || docs.GetArrayLength() > 100) throw new InvalidDataException("Invalid published news feed.");
        List<NewsEntry> news = new();
        Dictionary<string, (byte[] Bytes, DateTimeOffset VerifiedAt)> stagedMedia = new(StringComparer.Ordinal);
        Dictionary<string, byte[]> images = new(StringComparer.Ordinal);
        HashSet<string> ids = new(StringComparer.Ordinal);
        foreach (JsonElement doc in docs.EnumerateArray())
        {
            // Only the first six accepted articles are kept, matching the cap that ReadCacheAsync
            // enforces.
            if (news.Count == 6) break;
            if (doc.ValueKind != JsonValueKind.Object || Text(doc, "_status", 16) != "published") continue;
            // A numeric id is kept as its raw JSON text, so 42 becomes "42". Duplicate ids after
            // that step are skipped.
            string id = doc.TryGetProperty("id", out JsonElement idElement) && idElement.ValueKind == JsonValueKind.Number ? idElement.GetRawText() : Text(doc, "id", 128), title = Text(doc, "title", 256);
            if (id.Length == 0 || title.Length == 0 || !DateTimeOffset.TryParse(Text(doc, "publishedAt", 64), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out DateTimeOffset publishedAt) || !ids.Add(id)) continue;
            List<string> blocks = new(); int nodeCount = 0;
            if (doc.TryGetProperty("body", out JsonElement body) && body.ValueKind == JsonValueKind.Object && body.TryGetProperty("root", out JsonElement bodyRoot)) ExtractBlocks(bodyRoot, blocks, ref nodeCount, 0);
            string summary = Text(doc, "short", 2048);
            // The body falls back to the summary, then the title, so every entry has at least one
            // block, as ValidEntry requires.
            if (blocks.Count == 0) blocks.Add(summary.Length > 0 ? summary : title);
            NewsEntry entry = new(){ Id = "website-" + id, ServerId = "velmetix", Title = title, Summary = summary, Category = Text(doc, "category", 64), Date = publishedAt.ToString("yyyy-MM-dd"), Body = blocks.ToArray() };
            if (doc.TryGetProperty("cover", out JsonElement cover) && cover.ValueKind == JsonValueKind.Object)
            {
                Uri? mediaUri = TrustedMedia(Text(cover, "url", 512));
                // A cover is used only when visibility is missing or "public" and archived is
                // missing or false.
                if (mediaUri != null && (!cover.TryGetProperty("visibility", out JsonElement visibility) || Text(cover, "visibility", 16) == "public") && (!cover.TryGetProperty("archived", out JsonElement archived) || archived.ValueKind == JsonValueKind.False))
                {
                    string mediaVersion = mediaUri.AbsoluteUri + "|" + Text(cover, "updatedAt", 64);
                    try
                    {
                        byte[] jpeg;
                        // Covers already encoded earlier in this fetch, or kept from the previous
                        // fetch, are reused without a download.
                        if (stagedMedia.TryGetValue(mediaVersion, out var staged) || imageCache.TryGetValue(mediaVersion, out staged)) jpeg = staged.Bytes;
                        else
                        {
                            // Once the media budget has run out, remaining articles are added
                            // without a cover. The continue skips the later Add, so the entry is
                            // added only once.
                            if (mediaTimeout.IsCancellationRequested) { cancellationToken.ThrowIfCancellationRequested(); news.Add(entry); continue; }
                            jpeg = EncodeImage(await GetAsync(mediaUri, ImageLimit, mediaTimeout.Token).ConfigureAwait(false));
                        }
                        // The image key is a hash of the JPEG bytes, so articles whose covers
                        // re-encode to identical bytes share one key in the image map.
                        stagedMedia[mediaVersion] = (jpeg, clock()); string key = ImageKey(jpeg); images[key] = jpeg; entry = entry with { Image = key };
                    }
                    catch (Exception ex) when (ex is HttpRequestException or InvalidDataException or IOException or FormatException or ArgumentException or NotSupportedException or InvalidOperationException or OperationCanceledException) { cancellationToken.ThrowIfCancellationRequested(); }
                }
            }
            news.Add(entry);
        }
        // An empty feed gives an empty snapshot, but a non-empty feed where every document was
        // skipped is an error.
        if (docs.GetArrayLength() > 0 && news.Count == 0) throw new InvalidDataException("Published feed contains no valid articles.");
        cancellationToken.ThrowIfCancellationRequested();
        WebsiteNewsSnapshot snapshot = new(news.AsReadOnly(), images, clock());
        // The write swallows its own IO errors, so imageCache is replaced after any write attempt
        // unless the caller cancelled. Rebuilding it from stagedMedia drops covers this fetch did
        // not use.
        await WriteCacheAsync(snapshot, cancellationToken).ConfigureAwait(false); cancellationToken.ThrowIfCancellationRequested(); imageCache.Clear();
        foreach (var pair in stagedMedia) imageCache.Add(pair.Key, pair.Value);
        return snapshot;
    }
    private async Task<byte[]> GetAsync(Uri uri, int limit, CancellationToken token)
    {
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token); timeout.CancelAfter(TimeSpan.FromSeconds(10));
        using HttpRequestMessage request = new(HttpMethod.Get, uri); using HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
        // Any response other than a plain 200 is rejected, including one carrying a Location
        // header.
        if (response.StatusCode != HttpStatusCode.OK || response.Headers.Location != null) throw new HttpRequestException("Public news request failed.");
        // The declared length is checked early. ReadBoundedAsync still enforces the limit because
        // the header may be absent or wrong.
        if (response.Content.Headers.ContentLength > limit) throw new InvalidDataException("Public news response too large.");
        await using Stream stream = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
        return await ReadBoundedAsync(stream, limit, timeout.Token).ConfigureAwait(false);
    }
    private static async Task<byte[]> ReadBoundedAsync(Stream source, int limit, CancellationToken token)
    {
        using MemoryStream output = new(); byte[] buffer = new byte[8192]; int read;
        // Throws once the total would pass the limit. With the 512 KiB feed limit, a body of
        // exactly 524288 bytes passes and one more byte fails.
        while ((read = await source.ReadAsync(buffer, token).ConfigureAwait(false)) > 0) { if (output.Length + read > limit) throw new InvalidDataException("Response limit exceeded."); output.Write(buffer, 0, read); }
        return output.ToArray();
    }
    private async Task WriteCacheAsync(WebsiteNewsSnapshot snapshot, CancellationToken token)
    {
        // A random suffix gives each write its own temporary file, so concurrent writers do not
        // collide before the final move.
        string temporary = cachePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // The path is checked again after the directory is created, so a link placed during
            // creation is still caught.
            CheckPath(cachePath); Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!); CheckPath(cachePath);
            // Byte arrays serialize as base64, so six 256 KiB covers take about 2 MiB, which fits
            // under the 3 MiB cache limit.
            byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(new DiskCache(1, snapshot.News.ToList(), snapshot.Images.ToDictionary(p => p.Key, p => p.Value), snapshot.FetchedAt), JsonOptions);
            // An oversized cache is not written, and the previous file is kept.
            if (bytes.Length > CacheLimit) return;
            await using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 8192, true)) { await file.WriteAsync(bytes, token).ConfigureAwait(false); await file.FlushAsync(token).ConfigureAwait(false); }
            // The move overwrites the cache file only after the temporary copy is fully written
            // and flushed.
            CheckPath(cachePath); File.Move(temporary, cachePath, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException or NotSupportedException or OperationCanceledException) { return; }
        finally { try { CheckPath(temporary); if (File.Exists(temporary)) File.Delete(temporary); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException) { } }
    }
    /// <summary>
    /// Walks from the path up to the root and throws if any existing part is a reparse point.
    /// </summary>
    private static void CheckPath(string path) { for (string? item = path; item != null; item = Path.GetDirectoryName(item)) if ((File.Exists(item) || Directory.Exists(item)) && (File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("News cache links are forbidden."); }
    /// <summary>
    /// The file name must start with a letter or digit, be at most 161 characters before a png, jpg
    /// or jpeg extension, and the URL must use port 443 with no user info.
    /// </summary>
    internal static Uri? TrustedMedia(string value)
        => value.StartsWith("https://portal.example/api/media/file/", StringComparison.Ordinal) && System.Text.RegularExpressions.Regex.IsMatch(value["https://portal.example/api/media/file/".Length..], "\\A[a-zA-Z0-9][a-zA-Z0-9_-]{0,160}\\.(png|jpg|jpeg)\\z", System.Text.RegularExpressions.RegexOptions.CultureInvariant) && Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) && uri.Port == 443 && uri.UserInfo == "" ? uri : null;
    /// <summary>
    /// Returns "" for a missing, non-string, too-long value, or one with control characters other
    /// than newline, carriage return and tab.
    /// </summary>
    private static string Text(JsonElement value, string name, int max, bool trim = true) { if (value.ValueKind != JsonValueKind.Object || !value.TryGetProperty(name, out JsonElement item) || item.ValueKind != JsonValueKind.String) return ""; string result = item.GetString() ?? ""; if (result.Length > max || result.Any(c => char.IsControl(c) && c is not '\n' and not '\r' and not '\t')) return ""; return trim ? result.Trim() : result; }
    /// <summary>
    /// Shares its node counter with ExtractText through ref, so 2048 nodes is a limit for the whole
    /// body, not for each block. List items get a bullet prefix.
    /// </summary>
    private static void ExtractBlocks(JsonElement node, List<string> blocks, ref int count, int depth) { if (++count > 2048 || depth > 24 || blocks.Count >= 32 || node.ValueKind != JsonValueKind.Object) return; string type = Text(node, "type", 32); if (type is "paragraph" or "heading" or "listitem") { StringBuilder builder = new(); ExtractText(node, builder, ref count, depth); string text = builder.ToString().Trim(); if (text.Length > 0) { blocks.Add(type == "listitem" ? "• " + text : text); return; } } if ((type is "root" or "list" or "quote") && node.TryGetProperty("children", out JsonElement children) && children.ValueKind == JsonValueKind.Array) foreach (JsonElement child in children.EnumerateArray()) ExtractBlocks(child, blocks, ref count, depth + 1); }
    /// <summary>
    /// Text is capped at 8190 characters, so a list item with its two-character bullet still fits
    /// the 8192 limit in ValidEntry.
    /// </summary>
    private static void ExtractText(JsonElement node, StringBuilder output, ref int count, int depth) { if (++count > 2048 || depth > 24 || output.Length >= 8190 || node.ValueKind != JsonValueKind.Object) return; string type = Text(node, "type", 32); if (type == "text") { string text = Text(node, "text", 8192, false); output.Append(text.AsSpan(0, Math.Min(text.Length, 8190 - output.Length))); } else if (type == "linebreak") output.Append('\n'); else if ((type is "paragraph" or "heading" or "listitem" or "link" or "autolink" or "list") && node.TryGetProperty("children", out JsonElement children) && children.ValueKind == JsonValueKind.Array) foreach (JsonElement child in children.EnumerateArray()) ExtractText(child, output, ref count, depth + 1); }
    private static string ImageKey(byte[] jpeg) => "news-media/" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(jpeg)).ToLowerInvariant() + ".jpg";
    /// <summary>
    /// The 136-character id limit is the 8-character "website-" prefix plus the 128-character limit
    /// on the raw id.
    /// </summary>
    private static bool ValidEntry(NewsEntry entry) => entry?.Id is { Length: > 0 and <= 136 } && entry.ServerId == "velmetix" && entry.Title is { Length: > 0 and <= 256 } && entry.Summary is { Length: <= 2048 } && entry.Category is { Length: <= 64 } && entry.Version == "" && DateOnly.TryParseExact(entry.Date, "yyyy-MM-dd", out _) && entry.Body is { Length: > 0 and <= 32 } && entry.Body.All(p => p is { Length: > 0 and <= 8192 }) && (entry.Image == "" || System.Text.RegularExpressions.Regex.IsMatch(entry.Image, "\\Anews-media/[a-f0-9]{64}\\.jpg\\z"));
    /// <summary>
    /// Checks the cover in layers: a scan of the JPEG segments for its size, width at most 960 as
    /// EncodeImage produces, the two required trailing bytes, then a full decode that must be a
    /// single JPEG frame of the scanned size.
    /// </summary>
    private static bool ValidCachedJpeg(byte[] bytes) { if (!TryDimensions(bytes, out int width, out int height, true) || width > 960 || bytes.Length < 4 || bytes[^2] != 255 || bytes[^1] != 217) return false; try { using MemoryStream stream = new(bytes, false); var decoder = System.Windows.Media.Imaging.BitmapDecoder.Create(stream, System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreColorProfile, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad); return decoder is System.Windows.Media.Imaging.JpegBitmapDecoder && decoder.Frames.Count == 1 && decoder.Frames[0].PixelWidth == width && decoder.Frames[0].PixelHeight == height; } catch (Exception ex) when (ex is ArgumentException or NotSupportedException or InvalidOperationException or IOException) { return false; } }
    private static byte[] EncodeImage(byte[] bytes)
    {
        // The header scan must succeed first, and the decoder must then agree with it, so a file
        // whose header and real frame differ is rejected.
        if (!TryDimensions(bytes, out int width, out int height)) throw new InvalidDataException("Unsupported news image.");
        using MemoryStream stream = new(bytes, false);
        var decoder = System.Windows.Media.Imaging.BitmapDecoder.Create(stream, System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreColorProfile, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
        if (decoder.Frames.Count != 1 || decoder.Frames[0].PixelWidth != width || decoder.Frames[0].PixelHeight != height) throw new InvalidDataException("Invalid news image dimensions.");
        // Starts at no more than 960 pixels wide and shrinks by a quarter each time. A
        // 2000-pixel-wide image tries 960, 720, 540 and then 405 before giving up.
        var source = decoder.Frames[0]; int target = Math.Min(width, 960);
        for (int attempt = 0; attempt < 4; attempt++)
        {
            // Width and height use the same factor, so the aspect ratio is kept.
            System.Windows.Media.Imaging.BitmapSource image = target == width ? source : new System.Windows.Media.Imaging.TransformedBitmap(source, new System.Windows.Media.ScaleTransform((double)target / width, (double)target / width));
            var encoder = new System.Windows.Media.Imaging.JpegBitmapEncoder { QualityLevel = 85 }; encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(image));
            using MemoryStream output = new(); encoder.Save(output); if (output.Length <= JpegLimit) return output.ToArray(); target = target * 3 / 4;
        }
        // Reached only when all four attempts stay over the 256 KiB JPEG limit.
        throw new InvalidDataException("News JPEG too large.");
    }
    internal static bool TryDimensions(byte[] data, out int width, out int height, bool jpegOnly = false)
    {
        width = height = 0;
        // Reads big-endian 32-bit width and height at offsets 16 and 20 once the 8-byte signature
        // and IHDR tag match. The jpegOnly flag skips this branch.
        if (!jpegOnly && data.Length >= 24 && data.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }) && data.AsSpan(12, 4).SequenceEqual("IHDR"u8)) { width = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16, 4)); height = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20, 4)); }
        else if (data.Length >= 4 && data[0] == 255 && data[1] == 216)
        {
            int index = 2;
            while (index + 4 <= data.Length)
            {
                // Each segment must start with 255. Extra 255 fill bytes before the marker are
                // skipped.
                if (data[index++] != 255) return false; while (index < data.Length && data[index] == 255) index++; if (index >= data.Length) return false;
                int marker = data[index++];
                // Markers 217–218 end the scan. Markers 208–215 and 1 carry no length field, so
                // scanning moves straight to the next marker.
                if (marker is >= 217 and <= 218) break; if (marker >= 208 && marker <= 215 || marker == 1) continue;
                // The length counts its own two bytes, so a value under 2, or one reaching past
                // the data, makes the scan fail.
                if (index + 2 > data.Length) return false; int length = data[index] << 8 | data[index + 1]; if (length < 2 || index + length > data.Length) return false;
                // Markers 192–195 carry height at index+3 and width at index+5, both big-endian
                // 16-bit values.
                if (marker is >= 192 and <= 195) { if (length < 8) return false; height = data[index + 3] << 8 | data[index + 4]; width = data[index + 5] << 8 | data[index + 6]; break; }
                index += length;
            }
        }
        // Sizes outside 1–4096 fail even when parsed, as does a marker walk that never found a
        // size.
        return width is > 0 and <= 4096 && height is > 0 and <= 4096;
    }
    /// <summary>
    /// Schema 1 is the only version ReadCacheAsync accepts. Images maps a hash key to JPEG bytes.
    /// </summary>
    private sealed record DiskCache(int Schema, List<NewsEntry> News, Dictionary<string, byte[]> Images, DateTimeOffset FetchedAt);
}
