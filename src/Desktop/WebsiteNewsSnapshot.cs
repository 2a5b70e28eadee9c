/*
 * Holds fetched news entries, image bytes keyed by string, and fetch time.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;

namespace CyroZo.Desktop;

public sealed record WebsiteNewsSnapshot(
    IReadOnlyList<NewsEntry> News,
    IReadOnlyDictionary<string, byte[]> Images,
    DateTimeOffset FetchedAt);
