/*
 * Checks a deserialized launcher manifest against fixed limits and throws InvalidDataException
 * with a user-facing message at the first rule it breaks, returning normally only when every check
 * passes. Validate works through the sections in a fixed order: schema version, branding, server
 * (via ValidateServer), session timeout, Workshop mods, then bundled mods. The reported error is
 * therefore the earliest failing check. Format checks use three source-generated regular
 * expressions, and duplicate detection uses hash sets created per call, so the class keeps no
 * state between calls.
 */
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using DayZLink.Models;

namespace DayZLink.Configuration;

public static partial class ManifestValidator
{
    public static void Validate(LauncherManifest manifest)
    {
        if (manifest.SchemaVersion != 1)
        {
            throw new InvalidDataException("Поддерживается только schemaVersion=1.");
        }

        if (string.IsNullOrWhiteSpace(manifest.Branding.Name) || manifest.Branding.Name.Length > 48)
        {
            throw new InvalidDataException("Некорректное название лаунчера.");
        }

        if (!HexColorRegex().IsMatch(manifest.Branding.Accent))
        {
            throw new InvalidDataException("Цвет accent должен иметь формат #RRGGBB.");
        }

        ValidateServer(manifest.Server);
        // A missing session section fails here as well. The range is inclusive, so 30 and 900 pass
        // while 29 or 901 throw.
        if (manifest.SessionIntegration is null ||
            manifest.SessionIntegration.PlayerReadyTimeoutSeconds is < 30 or > 900)
        {
            throw new InvalidDataException(
                "Таймаут сигнала PLAYER_READY должен находиться в диапазоне 30-900 секунд.");
        }

        if (manifest.Mods.Count > 128)
        {
            throw new InvalidDataException("В манифесте не может быть больше 128 модов.");
        }

        // Workshop IDs are digit strings, so ordinal comparison is enough; a repeated ID throws on
        // its second occurrence.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var mod in manifest.Mods)
        {
            if (!WorkshopIdRegex().IsMatch(mod.WorkshopId))
            {
                throw new InvalidDataException($"Некорректный Workshop ID: {mod.WorkshopId}");
            }

            if (!ids.Add(mod.WorkshopId))
            {
                throw new InvalidDataException($"Workshop ID повторяется: {mod.WorkshopId}");
            }

            if (string.IsNullOrWhiteSpace(mod.Name) || mod.Name.Length > 96)
            {
                throw new InvalidDataException($"Некорректное название мода {mod.WorkshopId}.");
            }
        }

        if (manifest.BundledMods is null || manifest.BundledMods.Count > 32)
        {
            throw new InvalidDataException("В манифесте не может быть больше 32 локальных модов.");
        }

        // Paths compare case-insensitively, so "Mods/A" and "mods/a" count as the same path.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var mod in manifest.BundledMods)
        {
            if (string.IsNullOrWhiteSpace(mod.Name) || mod.Name.Length > 96)
            {
                throw new InvalidDataException("Некорректное название локального мода.");
            }

            // Splits on both separator kinds and drops empty pieces, so "a//b" yields two
            // segments. The null-coalescing keeps Split from failing before the null check below.
            var segments = (mod.RelativePath ?? string.Empty).Split(
                [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
                StringSplitOptions.RemoveEmptyEntries);
            // Rejects rooted paths, any colon, and any "." or ".." segment, so "../x" and "C:x"
            // both throw while "mods/x" passes.
            if (string.IsNullOrWhiteSpace(mod.RelativePath) ||
                mod.RelativePath.Length > 200 ||
                Path.IsPathFullyQualified(mod.RelativePath) ||
                mod.RelativePath.Contains(':') ||
                segments.Any(segment => segment is "." or ".."))
            {
                throw new InvalidDataException(
                    $"Некорректный относительный путь локального мода: {mod.RelativePath}");
            }

            if (!paths.Add(mod.RelativePath))
            {
                throw new InvalidDataException($"Путь локального мода повторяется: {mod.RelativePath}");
            }
        }
    }

    private static void ValidateServer(ServerDefinition server)
    {
        if (server.Port is < 1 or > 65535)
        {
            throw new InvalidDataException("Порт сервера должен находиться в диапазоне 1-65535.");
        }

        if (string.IsNullOrWhiteSpace(server.Address) || server.Address.Length > 253)
        {
            throw new InvalidDataException("Некорректный адрес сервера.");
        }

        if (!IPAddress.TryParse(server.Address, out _) && !HostnameRegex().IsMatch(server.Address))
        {
            throw new InvalidDataException("Адрес сервера должен быть IP-адресом или DNS-именем.");
        }

        // Website is optional; when present it must be an absolute URI with the https scheme, so a
        // plain http link or a relative path throws.
        if (server.Website is not null &&
            (!Uri.TryCreate(server.Website, UriKind.Absolute, out var uri) ||
             uri.Scheme != Uri.UriSchemeHttps))
        {
            throw new InvalidDataException("Ссылка website должна использовать HTTPS.");
        }
    }

    [GeneratedRegex("^#[0-9a-fA-F]{6}$", RegexOptions.CultureInvariant)]
    private static partial Regex HexColorRegex();

    /// <summary>
    /// A nonzero first digit followed by 5 to 19 digits, giving 6 to 20 digits in total: "123456"
    /// passes, while "012345" and "12345" fail.
    /// </summary>
    [GeneratedRegex("^[1-9][0-9]{5,19}$", RegexOptions.CultureInvariant)]
    private static partial Regex WorkshopIdRegex();

    /// <summary>
    /// Dot-separated labels of 1 to 63 letters, digits or hyphens, each starting and ending
    /// alphanumeric; the lookahead caps the whole name at 253 characters.
    /// </summary>
    [GeneratedRegex(
        "^(?=.{1,253}$)(?:[a-zA-Z0-9](?:[a-zA-Z0-9-]{0,61}[a-zA-Z0-9])?)(?:\\.(?:[a-zA-Z0-9](?:[a-zA-Z0-9-]{0,61}[a-zA-Z0-9])?))*$",
        RegexOptions.CultureInvariant)]
    private static partial Regex HostnameRegex();
}
