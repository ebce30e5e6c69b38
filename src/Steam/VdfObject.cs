/*
 * Parsed VDF node: a case-insensitive dictionary whose values are nested VdfObject nodes or
 * strings, with typed getters that return null on a missing key or a wrong type.
 */
namespace DayZLink.Steam;

public sealed class VdfObject : System.Collections.Generic.Dictionary<string, object>
{
    public VdfObject() : base(System.StringComparer.OrdinalIgnoreCase)
    {
    }

    public VdfObject? GetObject(string key)
    {
        return TryGetValue(key, out var value) ? value as VdfObject : null;
    }

    public string? GetString(string key)
    {
        return TryGetValue(key, out var value) ? value as string : null;
    }
}
