using DayZLink.Configuration;

namespace DayZLink.Models;

/// <summary>
/// Source is the remote manifest's URL or the local file's full path.
/// </summary>
public sealed record ManifestLoadResult(LauncherManifest Manifest, string Source, LauncherSettings Settings);
