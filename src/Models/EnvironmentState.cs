/*
 * Whether Steam and DayZ were found and Steam runs, with paths; sent within LauncherState.
 */
namespace DayZLink.Models;

public sealed class EnvironmentState
{
    public bool SteamFound { get; init; }
    public bool SteamRunning { get; init; }
    public bool DayZFound { get; init; }
    public string? SteamPath { get; init; }
    public string? DayZPath { get; init; }
}
