namespace DayZLink.Models;

/// <summary>
/// A launcher release as the API describes it; Sha256 is the package's hex digest.
/// </summary>
public sealed class ReleaseInfo
{
    public string Version { get; init; } = string.Empty;
    public string DownloadUrl { get; init; } = string.Empty;
    public string Sha256 { get; init; } = string.Empty;
    public long SizeBytes { get; init; }
    public bool Mandatory { get; init; }
}
