namespace DayZLink.Models;

/// <summary>
/// One Workshop mod of the manifest as found on disk; SizeBytes is 0 when unknown.
/// </summary>
public sealed class ModState
{
    public required string WorkshopId { get; init; }
    public required string Name { get; init; }
    public bool Required { get; init; }
    public ModStatus Status { get; init; }
    public long SizeBytes { get; init; }
    public string? InstallPath { get; init; }
    public string? InstalledManifest { get; init; }
    public string? LatestManifest { get; init; }
}
