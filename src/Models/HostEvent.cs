namespace DayZLink.Models;

/// <summary>
/// A message posted to the page, read there as { type, data }.
/// </summary>
public sealed class HostEvent<T>
{
    public required string Type { get; init; }
    public required T Data { get; init; }
}
