namespace DayZLink.Models;

/// <summary>
/// CheckAvailable is false when the release could not be fetched; Error then says why.
/// </summary>
public sealed class LauncherUpdateState
{
    public required string CurrentVersion { get; init; }
    public bool CheckAvailable { get; init; }
    public bool UpdateAvailable { get; init; }
    public ReleaseInfo? Release { get; init; }
    public string? Error { get; init; }

    /// <summary>
    /// A mandatory release that is available must be installed before play.
    /// </summary>
    public bool BlocksPlay => UpdateAvailable && Release is { Mandatory: true };

    public static LauncherUpdateState Unavailable(string currentVersion, string message) => new()
    {
        CurrentVersion = currentVersion,
        CheckAvailable = false,
        Error = message
    };
}
