namespace DayZLink.Models;

/// <summary>
/// The server's manifest. Sections read without a null check default to empty and strings to "",
/// so a missing field fails ManifestValidator's own rule; SessionIntegration and BundledMods stay
/// null when missing, and the validator rejects that.
/// </summary>
public sealed class LauncherManifest
{
    public int SchemaVersion { get; init; }
    public BrandingDefinition Branding { get; init; } = new();
    public ServerDefinition Server { get; init; } = new();
    public SessionIntegrationDefinition? SessionIntegration { get; init; }
    public IReadOnlyList<WorkshopModDefinition> Mods { get; init; } = [];
    public IReadOnlyList<BundledModDefinition>? BundledMods { get; init; }
    public LaunchDefinition Launch { get; init; } = new();
}

public sealed class BrandingDefinition
{
    public string Name { get; init; } = string.Empty;
    /// <summary>
    /// Colour in the form #RRGGBB.
    /// </summary>
    public string Accent { get; init; } = string.Empty;
}

public sealed class ServerDefinition
{
    public string Address { get; init; } = string.Empty;
    public int Port { get; init; }
    public string? Website { get; init; }
}

public sealed class SessionIntegrationDefinition
{
    /// <summary>
    /// How long the in-game welcome waits for the PLAYER_READY marker, counted from the launch.
    /// </summary>
    public int PlayerReadyTimeoutSeconds { get; init; }
}

public sealed class WorkshopModDefinition
{
    public string WorkshopId { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public bool Required { get; init; }
}

/// <summary>
/// A mod shipped beside the launcher; RelativePath is relative to the launcher's folder.
/// </summary>
public sealed class BundledModDefinition
{
    public string Name { get; init; } = string.Empty;
    public string RelativePath { get; init; } = string.Empty;
    public bool Required { get; init; }
}

public sealed class LaunchDefinition
{
    public bool UseBattlEye { get; init; }
    public bool NoSplash { get; init; }
    public bool SkipIntro { get; init; }
}
