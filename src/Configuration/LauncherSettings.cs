/*
 * Launcher settings loaded from JSON; an unset local manifest path falls back to the config
 * default.
 */
namespace DayZLink.Configuration;

public sealed class LauncherSettings
{
    public string ManifestUrl { get; init; }
    public string ApiBaseUrl { get; init; }
    public string LocalManifest { get; init; } = "config/launcher.manifest.json";
}
