/*
 * Starts the DayZ client connected to the manifest's server after checking that no DayZ process is
 * running, every required Workshop mod is Ready, Steam is ensured and the game executable exists.
 * The -mod list holds Workshop content folders first, then bundled mods under the launcher folder
 * that contain PBO files. BuildArguments turns the server, the mods and the launch flags into
 * separate arguments.
 */
using System.Diagnostics;
using System.IO;
using DayZLink.Infrastructure;
using DayZLink.Models;
using DayZLink.Steam;

namespace DayZLink.DayZ;

public sealed class DayZProcessLauncher
{
    private readonly WorkshopService _workshopService;
    private readonly string _baseDirectory;

    public DayZProcessLauncher(WorkshopService workshopService, string baseDirectory)
    {
        _workshopService = workshopService;
        _baseDirectory = baseDirectory;
    }

    public Process Launch(SteamInstallInfo install, LauncherManifest manifest, IReadOnlyList<ModState> mods)
    {
        // Process names are matched without the .exe extension; a running client, BattlEye or
        // diagnostic instance blocks a new launch.
        if (Process.GetProcessesByName("DayZ_x64").Length != 0 ||
            Process.GetProcessesByName("DayZ_BE").Length != 0 ||
            Process.GetProcessesByName("DayZDiag_x64").Length != 0)
        {
            throw new InvalidOperationException("DayZ уже запущен. Закройте игру перед новым подключением.");
        }

        var requiredMods = manifest.Mods.Where(mod => mod.Required).ToArray();
        // Keyed by exact WorkshopId, so duplicate ids in mods make ToDictionary throw
        // ArgumentException; a required mod with no state entry counts as not ready.
        var statesById = mods.ToDictionary(mod => mod.WorkshopId, StringComparer.Ordinal);
        var notReady = requiredMods
            .Where(mod => !statesById.TryGetValue(mod.WorkshopId, out var state) || state.Status != ModStatus.Ready)
            .Select(mod => mod.Name)
            .ToArray();
        if (notReady.Length != 0)
        {
            throw new InvalidOperationException("Не готовы обязательные моды: " + string.Join(", ", notReady));
        }

        // Called before the executable check, so it runs even when the launch then fails on a
        // missing file.
        _workshopService.EnsureSteamRunning(install);

        var executableName = manifest.Launch.UseBattlEye ? "DayZ_BE.exe" : "DayZ_x64.exe";
        var executablePath = Path.Combine(install.GameDirectory, executableName);
        if (!File.Exists(executablePath))
        {
            throw new FileNotFoundException("Не найден " + executableName + ". Проверьте файлы игры в Steam.", executablePath);
        }

        // Keeps manifest order: required mods, already confirmed Ready, plus optional ones whose
        // state is Ready, each mapped to WorkshopContentDirectory\id.
        var preparedModPaths = manifest.Mods
            .Where(mod => mod.Required || statesById.GetValueOrDefault(mod.WorkshopId)?.Status == ModStatus.Ready)
            .Select(mod => Path.Combine(install.WorkshopContentDirectory, mod.WorkshopId))
            .ToArray();
        var bundledPaths = ResolveBundledMods(manifest.BundledMods);
        // Bundled paths follow Workshop paths in -mod.
        var modPaths = preparedModPaths.Concat(bundledPaths).ToArray();
        var startInfo = new ProcessStartInfo
        {
            FileName = executablePath,
            WorkingDirectory = install.GameDirectory,
            UseShellExecute = false
        };
        foreach (var argument in BuildArguments(manifest, modPaths))
        {
            startInfo.ArgumentList.Add(argument);
        }

        AppLog.Info($"Запуск {executableName} для {manifest.Server.Address}:{manifest.Server.Port}");
        // The started process is returned to the caller, which owns it.
        return Process.Start(startInfo) ?? throw new InvalidOperationException("Windows не смог запустить DayZ.");
    }

    /// <summary>
    /// Each relative path must resolve strictly inside the launcher folder, and a mod counts as
    /// ready only when its Addons folder holds at least one .pbo at the top level. A required mod
    /// that is not ready throws; an optional one is skipped.
    /// </summary>
    private IReadOnlyList<string> ResolveBundledMods(IReadOnlyList<BundledModDefinition> definitions)
    {
        var baseDirectory = Path.GetFullPath(_baseDirectory);
        var basePrefix = baseDirectory.EndsWith(Path.DirectorySeparatorChar)
            ? baseDirectory
            : baseDirectory + Path.DirectorySeparatorChar;
        var paths = new List<string>();
        foreach (var definition in definitions)
        {
            var modPath = Path.GetFullPath(Path.Combine(baseDirectory, definition.RelativePath));
            if (!modPath.StartsWith(basePrefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Локальный мод выходит за пределы папки лаунчера: " + definition.Name);
            }

            var addonsPath = Path.Combine(modPath, "Addons");
            var ready = Directory.Exists(addonsPath) && Directory.EnumerateFiles(addonsPath, "*.pbo").Any();
            if (!ready)
            {
                if (definition.Required)
                {
                    throw new InvalidOperationException(
                        $"Не готов локальный мод {definition.Name}. Ожидается папка {definition.RelativePath}\\Addons с PBO.");
                }
                continue;
            }

            paths.Add(modPath);
        }
        return paths;
    }

    /// <summary>
    /// Server X on port 2302 with paths A and B yields -nolauncher, -connect=X, -port=2302,
    /// -mod=A;B, then -noSplash and -skipIntro when enabled; an empty path list omits -mod.
    /// </summary>
    public static IReadOnlyList<string> BuildArguments(LauncherManifest manifest, IReadOnlyList<string> modPaths)
    {
        var arguments = new List<string>
        {
            "-nolauncher",
            "-connect=" + manifest.Server.Address,
            $"-port={manifest.Server.Port}"
        };
        if (modPaths.Count > 0)
        {
            arguments.Add("-mod=" + string.Join(';', modPaths));
        }
        if (manifest.Launch.NoSplash)
        {
            arguments.Add("-noSplash");
        }
        if (manifest.Launch.SkipIntro)
        {
            arguments.Add("-skipIntro");
        }
        return arguments;
    }
}
