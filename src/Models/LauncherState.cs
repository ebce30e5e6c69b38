using System.Text.Json.Serialization;
using DayZLink.Steam;

namespace DayZLink.Models;

/// <summary>
/// Everything one refresh found; sent to the page as the "state" message.
/// </summary>
public sealed class LauncherState
{
    public required LauncherManifest Manifest { get; init; }
    public required string ManifestSource { get; init; }
    public required IReadOnlyList<ModState> Mods { get; init; }
    public required ServerStatusState ServerStatus { get; init; }
    public required LauncherUpdateState Update { get; init; }
    public required IReadOnlyList<ProjectNewsItem> News { get; init; }
    public required EnvironmentState Environment { get; init; }
    /// <summary>
    /// The install this refresh found, kept with the mods inspected in it; not sent to the page.
    /// </summary>
    [JsonIgnore]
    public SteamInstallInfo? Install { get; init; }
}
