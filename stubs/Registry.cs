// Stand-in for the Windows registry (Microsoft.Win32.Registry and RegistryKey), which Linux lacks:
// an in-memory tree of keys and values, compiled into the tests in place of the framework's types.
// It holds only the members that SteamLocator and the tests call.
namespace Microsoft.Win32;

public static class Registry
{
    public static readonly RegistryKey CurrentUser = new();
    public static readonly RegistryKey LocalMachine = new();
}

/// <summary>
/// Key and value names ignore case, as in Windows; a path's parts are separated by '\'.
/// </summary>
public sealed class RegistryKey : IDisposable
{
    private readonly Dictionary<string, RegistryKey> _subKeys = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, object> _values = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Null when any key on the path is missing.
    /// </summary>
    public RegistryKey? OpenSubKey(string name)
    {
        RegistryKey? key = this;
        foreach (var part in name.Split('\\', StringSplitOptions.RemoveEmptyEntries))
        {
            if (key is null || !key._subKeys.TryGetValue(part, out key))
            {
                return null;
            }
        }
        return key;
    }

    /// <summary>
    /// Opens the key, creating each missing key on the path.
    /// </summary>
    public RegistryKey CreateSubKey(string name)
    {
        var key = this;
        foreach (var part in name.Split('\\', StringSplitOptions.RemoveEmptyEntries))
        {
            if (!key._subKeys.TryGetValue(part, out var child))
            {
                child = new RegistryKey();
                key._subKeys[part] = child;
            }
            key = child;
        }
        return key;
    }

    public object? GetValue(string name) => _values.GetValueOrDefault(name);

    public void SetValue(string name, object value) => _values[name] = value;

    public void Dispose()
    {
    }
}
