namespace DayZLink.Models;

/// <summary>
/// What the in-game welcome needs after a launch.
/// </summary>
public sealed record LaunchResult(int ProcessId, LauncherManifest Manifest, IReadOnlyList<ProjectNewsItem> News);
