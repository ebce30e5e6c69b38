namespace DayZLink.Models;

/// <summary>
/// Url is optional and opened through openExternal, so only https links open.
/// </summary>
public sealed class ProjectNewsItem
{
    public string Title { get; init; } = string.Empty;
    public string Summary { get; init; } = string.Empty;
    public string? Url { get; init; }
    public DateTimeOffset PublishedAt { get; init; }
}
