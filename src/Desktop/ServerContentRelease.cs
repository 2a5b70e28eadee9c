/*
 * Holds the versions, sequence, entry addon, install flag and total size of a server content
 * release.
 */
namespace CyroZo.Desktop;

internal sealed record ServerContentRelease(
    string Version, string ContentVersion, long Sequence, string EngineVersion,
    string MinimumLauncherVersion, string EntryAddonId, bool Installed, long TotalBytes);
