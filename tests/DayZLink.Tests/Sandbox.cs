using System.Text.Json;
using Microsoft.Win32;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DayZLink.Tests;

/// <summary>
/// One test's world: a launcher folder holding the shipped config, a Steam folder registered in the
/// registry stand-in, XDG_DATA_HOME (LocalApplicationData), a folder for the API stand-in, and
/// stubs/bin first on PATH, its programs recording to one file. Tests run one at a time, since
/// these are process-wide.
/// </summary>
internal sealed class Sandbox : IDisposable
{
    private static readonly string RepositoryRoot = FindRepositoryRoot();
    private static readonly string StubBin = Path.Combine(RepositoryRoot, "stubs", "bin");
    private static readonly string OriginalPath = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public Sandbox()
    {
        Directory.CreateDirectory(DataHome);
        Directory.CreateDirectory(ApiFolder);
        Directory.CreateDirectory(Path.Combine(SteamRoot, "steamapps"));
        File.CreateSymbolicLink(Path.Combine(SteamRoot, "steam.exe"), Path.Combine(StubBin, "steam.exe"));
        CopyDirectory(Path.Combine(RepositoryRoot, "src", "config"), Path.Combine(BaseDirectory, "config"));
        Registry.CurrentUser.CreateSubKey("Software\\Valve\\Steam").SetValue("SteamPath", SteamRoot);
        Environment.SetEnvironmentVariable("PATH", StubBin + Path.PathSeparator + OriginalPath);
        Environment.SetEnvironmentVariable("DAYZLINK_STUB_LOG", CallLog);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
    }

    public string Root { get; } = Directory.CreateTempSubdirectory("dayzlink-").FullName;
    public string BaseDirectory => Path.Combine(Root, "app");
    public string SteamRoot => Path.Combine(Root, "steam");
    public string DataHome => Path.Combine(Root, "data");
    public string ApiFolder => Path.Combine(Root, "api");
    private string CallLog => Path.Combine(Root, "calls.log");

    public static string GameDirectory(string library) => Path.Combine(library, "steamapps", "common", "DayZ");

    public static string ModDirectory(string library, string id) =>
        Path.Combine(library, "steamapps", "workshop", "content", "221100", id);

    /// <summary>
    /// A manifest that passes ManifestValidator, with the given mods and bundled mods.
    /// </summary>
    public static object Manifest(object[]? mods = null, object[]? bundledMods = null, string name = "Test Server") => new
    {
        schemaVersion = 1,
        branding = new { name, accent = "#112233" },
        server = new { address = "play.example.com", port = 2302, website = "https://example.com" },
        sessionIntegration = new { playerReadyTimeoutSeconds = 60 },
        mods = mods ?? [],
        bundledMods = bundledMods ?? [],
        launch = new { useBattlEye = true, noSplash = true, skipIntro = true }
    };

    public static object Mod(string id, string name, bool required) => new { workshopId = id, name, required };

    /// <summary>
    /// Installs the game (its appmanifest and both executables, linked to the stand-in) in a
    /// library; a library other than the Steam folder is listed in libraryfolders.vdf.
    /// </summary>
    public void InstallGame(string library)
    {
        Directory.CreateDirectory(GameDirectory(library));
        File.WriteAllText(
            Path.Combine(library, "steamapps", "appmanifest_221100.acf"),
            "\"AppState\"\n{\n\t\"appid\"\t\"221100\"\n\t\"installdir\"\t\"DayZ\"\n}\n");
        foreach (var executable in new[] { "DayZ_x64.exe", "DayZ_BE.exe" })
        {
            File.CreateSymbolicLink(Path.Combine(GameDirectory(library), executable), Path.Combine(StubBin, executable));
        }
        if (library != SteamRoot)
        {
            File.WriteAllText(
                Path.Combine(SteamRoot, "steamapps", "libraryfolders.vdf"),
                $"\"libraryfolders\"\n{{\n\t\"0\"\n\t{{\n\t\t\"path\"\t\"{SteamRoot}\"\n\t}}\n\t\"1\"\n\t{{\n\t\t\"path\"\t\"{library}\"\n\t}}\n}}\n");
        }
    }

    /// <summary>
    /// Writes the library's Workshop manifest, NeedsDownload set. An item with an installed
    /// manifest gets its folder and an installed entry; one with a latest manifest gets a details
    /// entry.
    /// </summary>
    public static void WriteWorkshop(string library, params (string Id, string? Installed, string? Latest)[] items)
    {
        var installed = string.Concat(items.Where(item => item.Installed is not null).Select(item =>
            $"\"{item.Id}\" {{ \"size\" \"100\" \"manifest\" \"{item.Installed}\" }}\n"));
        var details = string.Concat(items.Where(item => item.Latest is not null).Select(item =>
            $"\"{item.Id}\" {{ \"latest_manifest\" \"{item.Latest}\" }}\n"));
        Directory.CreateDirectory(Path.Combine(library, "steamapps", "workshop"));
        foreach (var item in items.Where(item => item.Installed is not null))
        {
            Directory.CreateDirectory(ModDirectory(library, item.Id));
        }
        File.WriteAllText(
            Path.Combine(library, "steamapps", "workshop", "appworkshop_221100.acf"),
            $"\"AppWorkshop\"\n{{\n\"NeedsDownload\" \"1\"\n\"WorkshopItemsInstalled\"\n{{\n{installed}}}\n\"WorkshopItemDetails\"\n{{\n{details}}}\n}}\n");
    }

    public void WriteManifest(object manifest) => WriteJson(Path.Combine(BaseDirectory, "config", "launcher.manifest.json"), manifest);

    public void WriteSettings(string? apiBaseUrl, string? manifestUrl = null) => WriteJson(
        Path.Combine(BaseDirectory, "config", "launcher.settings.json"),
        new { manifestUrl, apiBaseUrl, localManifest = "config/launcher.manifest.json" });

    /// <summary>
    /// Puts a file for the API stand-in at its URL path, for example "v1/news".
    /// </summary>
    public void WriteApi(string path, object value) => WriteJson(Path.Combine(ApiFolder, path), value);

    /// <summary>
    /// The lines recorded by the program stand-ins, once there are at least <paramref name="count"/>
    /// (they run as separate processes); fails after ten seconds.
    /// </summary>
    public string[] WaitForCalls(int count)
    {
        for (var attempt = 0; attempt < 100; attempt++)
        {
            var lines = File.Exists(CallLog) ? File.ReadAllLines(CallLog) : [];
            if (lines.Length >= count)
            {
                return lines;
            }
            Thread.Sleep(100);
        }
        throw new TimeoutException($"Expected {count} recorded calls in {CallLog}.");
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PATH", OriginalPath);
        Directory.Delete(Root, true);
    }

    private static void WriteJson(string path, object value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(value, Json));
    }

    private static void CopyDirectory(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (var file in Directory.GetFiles(source))
        {
            File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
        }
    }

    private static string FindRepositoryRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(directory.FullName, "stubs")))
        {
            directory = directory.Parent ?? throw new DirectoryNotFoundException("stubs/ not found above the tests.");
        }
        return directory.FullName;
    }
}
