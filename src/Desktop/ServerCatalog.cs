/*
 * Defines immutable records for a game server and a news item, with every string defaulting to
 * empty (Status to "unknown") so partly built records hold no null strings. ServerCatalog exposes
 * a fixed one-entry list built from them.
 */
using System;
using System.Net.Http;
using System.Text.Json;

namespace CyroZo.Desktop;

/// <summary>
/// Players, Capacity and CheckedAt stay null unless an initializer sets them.
/// </summary>
public sealed record ServerEntry
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Number { get; init; } = "";
    public string World { get; init; } = "";
    public string Mode { get; init; } = "";
    public string Description { get; init; } = "";
    public string Status { get; init; } = "unknown";
    public int? Players { get; init; }
    public int? Capacity { get; init; }
    public DateTimeOffset? CheckedAt { get; init; }
}

/// <summary>
/// Body defaults to an empty array rather than null, so it can be enumerated without a null check.
/// </summary>
public sealed record NewsEntry
{
    public string Id { get; init; } = "";
    public string ServerId { get; init; } = "";
    public string Title { get; init; } = "";
    public string Summary { get; init; } = "";
    public string Date { get; init; } = "";
    public string Category { get; init; } = "";
    public string Version { get; init; } = "";
    public string Image { get; init; } = "";
    public string[] Body { get; init; } = Array.Empty<string>();
}

/// <summary>
/// The servers the launcher knows: only "velmetix", which LauncherConfig.ServerUpdateUri,
/// ClientAccess and ServerContentUpdates support. Nothing reports a status, so it stays "unknown".
/// </summary>
internal static class ServerCatalog
{
    /// <summary>
    /// Only Id, Name, Number and Mode are set, so every other field keeps its default.
    /// </summary>
    internal static IReadOnlyList<ServerEntry> Entries { get; } =
        [new ServerEntry { Id = "velmetix", Name = "VelmeTix", Number = "1", Mode = "Roleplay" }];
}
