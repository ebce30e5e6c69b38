/*
 * Works out the Steam Workshop state of each configured mod and asks the Steam client to fetch
 * what is lacking. Inspect reads the Workshop manifest once, then classifies each mod definition
 * by its content folder, its installed entry and its latest manifest id. RequestSteamSync takes
 * those results, starts Steam when no steam process is found, and opens Workshop pages or the
 * downloads view through the shell.
 */
using System.Diagnostics;
using System.IO;
using DayZLink.Infrastructure;
using DayZLink.Models;

namespace DayZLink.Steam;

public sealed class WorkshopService
{
    /// <summary>
    /// Results follow the order of definitions. A manifest that is absent or unreadable is logged
    /// and treated as empty, so every mod then comes out Missing.
    /// </summary>
    public IReadOnlyList<ModState> Inspect(
        SteamInstallInfo? install,
        IReadOnlyList<WorkshopModDefinition> definitions)
    {
        if (install is null)
        {
            return definitions.Select(Missing).ToArray();
        }

        VdfObject? manifest = null;
        try
        {
            if (File.Exists(install.WorkshopManifestPath))
            {
                manifest = VdfParser.ParseFile(install.WorkshopManifestPath).GetObject("AppWorkshop");
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            AppLog.Error("Не удалось прочитать манифест Workshop.", exception);
        }

        VdfObject? installedItems = manifest?.GetObject("WorkshopItemsInstalled");
        VdfObject? itemDetails = manifest?.GetObject("WorkshopItemDetails");
        string? needsDownload = manifest?.GetString("NeedsDownload");
        // Any NeedsDownload value other than "0" means downloads are pending; an absent key counts
        // as none.
        bool workshopHasPendingDownloads = needsDownload is not null and not "0";

        return definitions.Select(definition =>
        {
            string path = Path.Combine(install.WorkshopContentDirectory, definition.WorkshopId);
            VdfObject? installedItem = installedItems?.GetObject(definition.WorkshopId);
            VdfObject? itemDetail = itemDetails?.GetObject(definition.WorkshopId);
            string? installedManifest = installedItem?.GetString("manifest");
            // latest_manifest is preferred, with the details entry's manifest as fallback.
            string? latestManifest = itemDetail?.GetString("latest_manifest") ?? itemDetail?.GetString("manifest");
            // A missing or non-numeric size reads as 0.
            long size = long.TryParse(installedItem?.GetString("size"), out long parsedSize) ? parsedSize : 0;

            ModStatus status;
            // A folder without an installed entry also counts as absent. With NeedsDownload "1"
            // and a details entry, such a mod is Queued; with "0" it is Missing.
            if (!Directory.Exists(path) || installedItem is null)
            {
                status = workshopHasPendingDownloads && itemDetail is not null
                    ? ModStatus.Queued
                    : ModStatus.Missing;
            }
            else if (!string.IsNullOrWhiteSpace(latestManifest) &&
                     !string.Equals(installedManifest, latestManifest, StringComparison.Ordinal))
            {
                // Flagged only when a latest manifest is known and differs from the installed one;
                // without one, an installed mod is Ready.
                status = ModStatus.NeedsUpdate;
            }
            else
            {
                status = ModStatus.Ready;
            }

            // InstallPath is set whenever the folder exists, even for a mod reported Missing
            // because Steam lists no installed entry for it.
            return new ModState
            {
                WorkshopId = definition.WorkshopId,
                Name = definition.Name,
                Required = definition.Required,
                Status = status,
                SizeBytes = size,
                InstallPath = Directory.Exists(path) ? path : null,
                InstalledManifest = installedManifest,
                LatestManifest = latestManifest,
            };
        }).ToArray();
    }

    /// <summary>
    /// Each Missing mod gets its own Workshop page; NeedsUpdate and Queued mods share a single
    /// downloads view, opened at most once.
    /// </summary>
    public void RequestSteamSync(SteamInstallInfo install, IEnumerable<ModState> mods)
    {
        EnsureSteamRunning(install);
        foreach (ModState mod in mods.Where(mod => mod.Status == ModStatus.Missing).ToArray())
        {
            OpenWorkshopItem(mod.WorkshopId);
        }

        if (mods.Any(mod => mod.Status is ModStatus.NeedsUpdate or ModStatus.Queued))
        {
            OpenUri("steam://open/downloads");
        }
    }

    public void OpenWorkshopItem(string workshopId)
    {
        // Restricting the id to digits keeps any other character out of the URL built below.
        if (!workshopId.All(char.IsDigit))
        {
            throw new ArgumentException("Некорректный Workshop ID.", nameof(workshopId));
        }

        OpenUri(
            $"https://steamcommunity.com/sharedfiles/filedetails/?id={workshopId}");
    }

    public void EnsureSteamRunning(SteamInstallInfo install)
    {
        // Any process named steam counts as running; otherwise the client is started through the
        // shell.
        if (Process.GetProcessesByName("steam").Length > 0)
        {
            return;
        }

        Process.Start(new ProcessStartInfo
        {
            FileName = install.SteamExecutable,
            UseShellExecute = true,
        });
    }

    /// <summary>
    /// Used when no Steam install is known; size and paths stay unset.
    /// </summary>
    private static ModState Missing(WorkshopModDefinition definition) => new()
    {
        WorkshopId = definition.WorkshopId,
        Name = definition.Name,
        Required = definition.Required,
        Status = ModStatus.Missing,
    };

    private static void OpenUri(string uri) => Process.Start(new ProcessStartInfo
    {
        FileName = uri,
        UseShellExecute = true,
    });
}
