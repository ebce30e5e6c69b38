/*
 * Finds a Steam installation and the library that holds the game, and returns the paths needed for
 * launching and for workshop content. Candidate Steam roots come from registry values and the
 * default Program Files folder. Each root that contains steam.exe is searched through its own
 * folder plus the libraries listed in its libraryfolders.vdf. The first library whose app manifest
 * parses and whose install folder exists is the result. Read failures are logged and skipped, so a
 * broken manifest in one library does not stop the search in the others.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using DayZLink.Infrastructure;
using Microsoft.Win32;

namespace DayZLink.Steam;

/// <summary>
/// All six paths are set together by TryLocate from one matching root and library.
/// </summary>
public sealed class SteamInstallInfo
{
    public required string SteamExecutable { get; init; }
    public required string SteamRoot { get; init; }
    public required string LibraryRoot { get; init; }
    public required string GameDirectory { get; init; }
    public required string WorkshopContentDirectory { get; init; }
    public required string WorkshopManifestPath { get; init; }
}

public sealed class SteamLocator
{
    /// <summary>
    /// Steam app id of the game; it also names the app and workshop manifests.
    /// </summary>
    private const string DayZAppId = "221100";

    /// <summary>
    /// Returns the first match while iterating roots, then each root's libraries, or null when no
    /// combination has a manifest and an existing game folder.
    /// </summary>
    public SteamInstallInfo? TryLocate()
    {
        foreach (var root in FindSteamRoots())
        {
            var steamExecutable = Path.Combine(root, "steam.exe");
            if (!File.Exists(steamExecutable))
            {
                continue;
            }

            foreach (var library in FindLibraryRoots(root))
            {
                var manifest = Path.Combine(library, "steamapps", $"appmanifest_{DayZAppId}.acf");
                if (!File.Exists(manifest))
                {
                    continue;
                }

                try
                {
                    var state = VdfParser.ParseFile(manifest).GetObject("AppState");
                    // When the manifest lacks AppState or installdir, a fixed folder name is used
                    // instead.
                    var installDir = state?.GetString("installdir") ?? "DayZ";
                    var game = Path.Combine(library, "steamapps", "common", installDir);
                    // A manifest whose install folder is missing is skipped, and the search goes
                    // on to the next library.
                    if (!Directory.Exists(game))
                    {
                        continue;
                    }

                    return new SteamInstallInfo
                    {
                        SteamExecutable = steamExecutable,
                        SteamRoot = root,
                        LibraryRoot = library,
                        GameDirectory = game,
                        WorkshopContentDirectory = Path.Combine(
                            library,
                            "steamapps",
                            "workshop",
                            "content",
                            DayZAppId),
                        WorkshopManifestPath = Path.Combine(
                            library,
                            "steamapps",
                            "workshop",
                            $"appworkshop_{DayZAppId}.acf")
                    };
                }
                catch (System.Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
                {
                    AppLog.Error($"Не удалось прочитать {manifest}", exception);
                }
            }
        }

        return null;
    }

    public bool IsSteamRunning()
    {
        // The Count predicate disposes each Process handle and always returns true, so the result
        // is whether at least one process named steam exists.
        return Process
            .GetProcessesByName("steam")
            .Count(process =>
            {
                process.Dispose();
                return true;
            }) > 0;
    }

    private static System.Collections.Generic.IEnumerable<string> FindSteamRoots()
    {
        // Candidates are checked in this order: current-user SteamPath, the 32-bit and native
        // machine InstallPath values, then the default Program Files (x86) folder.
        var candidates = new System.Collections.Generic.List<string?>
        {
            ReadRegistry(Registry.CurrentUser, "Software\\Valve\\Steam", "SteamPath"),
            ReadRegistry(Registry.LocalMachine, "SOFTWARE\\WOW6432Node\\Valve\\Steam", "InstallPath"),
            ReadRegistry(Registry.LocalMachine, "SOFTWARE\\Valve\\Steam", "InstallPath"),
            Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFilesX86), "Steam")
        };

        // Lazy pipeline: blank values and missing folders are dropped, paths are normalized with
        // GetFullPath, and duplicates are removed ignoring case, so a registry path with forward
        // slashes collapses onto the same default folder.
        return candidates
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => Path.GetFullPath(path!))
            .Where(Directory.Exists)
            .Distinct(StringComparer.OrdinalIgnoreCase);
    }

    private static System.Collections.Generic.IEnumerable<string> FindLibraryRoots(string steamRoot)
    {
        // The case-insensitive set always holds the Steam root itself, so a listed library equal
        // to the root is not searched twice.
        var roots = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            Path.GetFullPath(steamRoot)
        };

        var libraryFile = Path.Combine(steamRoot, "steamapps", "libraryfolders.vdf");
        if (!File.Exists(libraryFile))
        {
            return roots;
        }

        try
        {
            var folders = VdfParser.ParseFile(libraryFile).GetObject("libraryfolders");
            if (folders is null)
            {
                return roots;
            }

            foreach (var (_, value) in folders)
            {
                // Library entries may be objects with a path field or plain strings; any other
                // value is ignored.
                var path = value switch
                {
                    VdfObject obj => obj.GetString("path"),
                    string raw => raw,
                    _ => null
                };

                // Listed folders that no longer exist are skipped.
                if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
                {
                    roots.Add(Path.GetFullPath(path));
                }
            }
        }
        catch (System.Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            AppLog.Error("Не удалось прочитать libraryfolders.vdf", exception);
        }

        return roots;
    }

    /// <summary>
    /// Returns the value only when it is a string; returns null for a missing key or value, another
    /// value type, or denied access.
    /// </summary>
    private static string? ReadRegistry(RegistryKey root, string keyPath, string valueName)
    {
        try
        {
            using var key = root.OpenSubKey(keyPath);
            return key?.GetValue(valueName) as string;
        }
        catch (System.Exception exception) when (exception is System.Security.SecurityException or UnauthorizedAccessException)
        {
            AppLog.Error($"Нет доступа к реестру {keyPath}", exception);
            return null;
        }
    }
}
