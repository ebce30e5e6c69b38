/*
 * Groups server status, update state and news into one value.
 */
namespace DayZLink.Models;

public sealed record RemoteProjectSnapshot(
    ServerStatusState ServerStatus,
    LauncherUpdateState Update,
    IReadOnlyList<ProjectNewsItem> News);
