using System.Text.Json;

namespace DayZLink.Models;

/// <summary>
/// A message posted by the page: Action is set for "window", Payload for "openWorkshop" and
/// "openExternal".
/// </summary>
public sealed class BridgeMessage
{
    public string Type { get; init; } = string.Empty;
    public string Action { get; init; } = string.Empty;
    public JsonElement Payload { get; init; }
}
