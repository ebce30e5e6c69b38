namespace DayZLink.Models;

/// <summary>
/// Available is false when the status could not be fetched; Error then says why.
/// </summary>
public sealed class ServerStatusState
{
    public bool Available { get; init; }
    public bool Online { get; init; }
    public string? Name { get; init; }
    public string? Map { get; init; }
    public string? Version { get; init; }
    public int Players { get; init; }
    public int MaxPlayers { get; init; }
    public long? LatencyMilliseconds { get; init; }
    public string? Error { get; init; }
    public DateTimeOffset CheckedAt { get; init; }

    public static ServerStatusState Unavailable(string message) => new()
    {
        Available = false,
        Error = message,
        CheckedAt = DateTimeOffset.Now
    };
}
