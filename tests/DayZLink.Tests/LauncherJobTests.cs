/*
 * Each test sets up a Sandbox with, as it needs, a Steam root, the game, Workshop folders, a
 * manifest and settings, then runs one LauncherController job over its base directory. Where the
 * web API matters, ApiServer serves the JSON files that WriteApi puts in its folder, reading them
 * afresh on each request, so answers can change between calls. Results are checked in the returned
 * state or, for jobs that start programs, in the command lines WaitForCalls returns. Disposal runs
 * in reverse order of declaration, so the controller goes before the server and the sandbox.
 */
using System.Security.Cryptography;
using DayZLink.Models;
using DayZLink.Stubs;

namespace DayZLink.Tests;

/// <summary>
/// Each launcher job through LauncherController, as MainWindow calls it.
/// </summary>
public sealed class LauncherJobTests
{
    /// <summary>
    /// Body for v1/server/status; its names are ServerStatusState's properties in camel case, and
    /// checkedAt is fixed once, when the class is first used.
    /// </summary>
    private static readonly object OnlineStatus = new
    {
        online = true, name = "Test Server", map = "chernarusplus", players = 5, maxPlayers = 60,
        latencyMilliseconds = 40, checkedAt = DateTimeOffset.Now
    };

    [Fact]
    public async Task Check_with_shipped_config_finds_steam_and_game_and_reports_api_not_configured()
    {
        using var sandbox = new Sandbox();
        sandbox.InstallGame(sandbox.SteamRoot);
        // No WriteSettings here, so the controller runs on the shipped config, which leaves the
        // API address unset.
        using var controller = new LauncherController(sandbox.BaseDirectory);

        var state = await controller.RefreshAsync();

        Assert.Equal("DayZ Server", state.Manifest.Branding.Name);
        Assert.Equal(Path.Combine(sandbox.BaseDirectory, "config", "launcher.manifest.json"), state.ManifestSource);
        Assert.True(state.Environment.SteamFound);
        Assert.True(state.Environment.DayZFound);
        Assert.Equal(sandbox.SteamRoot, state.Environment.SteamPath);
        Assert.Equal(Sandbox.GameDirectory(sandbox.SteamRoot), state.Environment.DayZPath);
        Assert.False(state.ServerStatus.Available);
        // A missing API address does not fail the refresh; only ServerStatus reports it, through
        // Error.
        Assert.Equal("Адрес API не настроен.", state.ServerStatus.Error);
    }

    [Fact]
    public async Task Check_reports_each_mod_state_the_api_and_a_game_in_a_second_library()
    {
        using var sandbox = new Sandbox();
        // The game goes into a library apart from SteamRoot; the DayZPath check expects it to be
        // found there.
        var library = Path.Combine(sandbox.Root, "library");
        sandbox.InstallGame(library);
        // Each tuple is an id with two manifest values: equal ones give Ready (1000001), 21
        // against 22 gives NeedsUpdate, a null first value gives Queued, and 1000004, written by
        // no tuple, is Missing.
        Sandbox.WriteWorkshop(library, ("1000001", "11", "11"), ("1000002", "21", "22"), ("1000003", null, "31"));
        sandbox.WriteManifest(Sandbox.Manifest(
        [
            Sandbox.Mod("1000001", "Ready", true), Sandbox.Mod("1000002", "Outdated", true),
            Sandbox.Mod("1000003", "Queued", false), Sandbox.Mod("1000004", "Missing", false)
        ]));
        sandbox.WriteApi("v1/server/status", OnlineStatus);
        sandbox.WriteApi("v1/launcher/release", new { updateAvailable = true, release = Release("1.2.3", "https://127.0.0.1/p.zip", new string('a', 64), 10, false) });
        sandbox.WriteApi("v1/news", new[] { new { title = "Вайп", summary = "Скоро", url = "https://example.com/n", publishedAt = DateTimeOffset.Now } });
        // The server listens on port 0, so its URL exists only after start and WriteSettings must
        // come after it.
        await using var api = await ApiServer.StartAsync(sandbox.ApiFolder);
        sandbox.WriteSettings(api.HttpUrl);
        using var controller = new LauncherController(sandbox.BaseDirectory);

        var state = await controller.RefreshAsync();

        // Statuses come back in the manifest's mod order.
        Assert.Equal(
            [ModStatus.Ready, ModStatus.NeedsUpdate, ModStatus.Queued, ModStatus.Missing],
            state.Mods.Select(mod => mod.Status));
        Assert.Equal(100, state.Mods[0].SizeBytes);
        Assert.Equal(Sandbox.ModDirectory(library, "1000001"), state.Mods[0].InstallPath);
        Assert.Equal(Sandbox.GameDirectory(library), state.Environment.DayZPath);
        Assert.True(state.ServerStatus is { Available: true, Online: true, Players: 5, MaxPlayers: 60, Map: "chernarusplus" });
        // mandatory is false in the release, so an available update does not block play.
        Assert.True(state.Update is { CheckAvailable: true, UpdateAvailable: true, BlocksPlay: false });
        Assert.Equal("1.2.3", state.Update.Release!.Version);
        Assert.Equal("Вайп", Assert.Single(state.News).Title);
    }

    [Fact]
    public async Task Check_uses_a_served_manifest_and_falls_back_to_the_local_one_when_it_is_invalid()
    {
        using var sandbox = new Sandbox();
        await using var api = await ApiServer.StartAsync(sandbox.ApiFolder);
        sandbox.WriteApi("manifest.json", Sandbox.Manifest(name: "Remote"));
        // Only schemaVersion is set, so every other section defaults to empty and validation
        // fails.
        sandbox.WriteApi("broken.json", new { schemaVersion = 2 });
        using var controller = new LauncherController(sandbox.BaseDirectory);

        // The same controller re-reads settings on each refresh, so switching the manifest URL
        // between calls changes the result.
        sandbox.WriteSettings(null, api.HttpUrl + "manifest.json");
        var remote = await controller.RefreshAsync();
        sandbox.WriteSettings(null, api.HttpUrl + "broken.json");
        var fallback = await controller.RefreshAsync();

        Assert.Equal("Remote", remote.Manifest.Branding.Name);
        Assert.Equal(api.HttpUrl + "manifest.json", remote.ManifestSource);
        // The invalid remote manifest is dropped for the shipped local one rather than failing the
        // refresh.
        Assert.Equal("DayZ Server", fallback.Manifest.Branding.Name);
        Assert.Equal(Path.Combine(sandbox.BaseDirectory, "config", "launcher.manifest.json"), fallback.ManifestSource);
    }

    [Fact]
    public async Task Play_starts_steam_and_the_battleye_client_with_connect_and_mod_arguments()
    {
        using var sandbox = new Sandbox();
        sandbox.InstallGame(sandbox.SteamRoot);
        Sandbox.WriteWorkshop(sandbox.SteamRoot, ("1000001", "11", "11"), ("1000002", "21", "21"), ("1000003", null, "31"));
        // A bundled mod folder holding one pbo, which the manifest names by its path relative to
        // the base directory.
        var bundled = Path.Combine(sandbox.BaseDirectory, "mods", "@Local");
        Directory.CreateDirectory(Path.Combine(bundled, "Addons"));
        File.WriteAllText(Path.Combine(bundled, "Addons", "local.pbo"), "pbo");
        sandbox.WriteManifest(Sandbox.Manifest(
            [Sandbox.Mod("1000003", "Queued", false), Sandbox.Mod("1000002", "Second", true), Sandbox.Mod("1000001", "First", false)],
            [new { name = "Local", relativePath = "mods/@Local", required = true }]));
        using var controller = new LauncherController(sandbox.BaseDirectory);

        // No API address is set, so status and update are unavailable, yet play still goes ahead.
        var launch = await controller.PlayAsync();

        var calls = sandbox.WaitForCalls(2);
        // Contains on a list needs an exact element, so Steam's recorded call has nothing after
        // its name.
        Assert.Contains("steam.exe ", calls);
        // Expected -mod value: 1000002 then 1000001 in manifest order, then the bundled mod,
        // joined by ';'; 1000003 is Queued and optional, so it is left out.
        var mods = string.Join(';', Sandbox.ModDirectory(sandbox.SteamRoot, "1000002"), Sandbox.ModDirectory(sandbox.SteamRoot, "1000001"), bundled);
        Assert.Contains($"DayZ_BE.exe -nolauncher -connect=play.example.com -port=2302 -mod={mods} -noSplash -skipIntro", calls);
        Assert.True(launch.ProcessId > 0);
        // WriteManifest replaced the shipped manifest, whose name is DayZ Server.
        Assert.Equal("Test Server", launch.Manifest.Branding.Name);
    }

    [Fact]
    public async Task Play_refuses_a_mandatory_update_an_offline_server_and_a_required_mod_that_is_not_ready()
    {
        using var sandbox = new Sandbox();
        sandbox.InstallGame(sandbox.SteamRoot);
        Sandbox.WriteWorkshop(sandbox.SteamRoot, ("1000003", null, "31"));
        sandbox.WriteManifest(Sandbox.Manifest([Sandbox.Mod("1000003", "Queued mod", true)]));
        await using var api = await ApiServer.StartAsync(sandbox.ApiFolder);
        sandbox.WriteSettings(api.HttpUrl);
        using var controller = new LauncherController(sandbox.BaseDirectory);

        // Preconditions are lifted one by one on the same controller; first a mandatory release
        // makes BlocksPlay true while the status endpoint has no file yet.
        sandbox.WriteApi("v1/launcher/release", new { updateAvailable = true, release = Release("9.9.9", "https://127.0.0.1/p.zip", new string('a', 64), 10, true) });
        var update = await Assert.ThrowsAsync<InvalidOperationException>(() => controller.PlayAsync());
        sandbox.WriteApi("v1/launcher/release", new { updateAvailable = false });
        sandbox.WriteApi("v1/server/status", new { online = false, checkedAt = DateTimeOffset.Now });
        // The mod is still Queued here, so the offline refusal shows the server is checked before
        // the mods.
        var offline = await Assert.ThrowsAsync<InvalidOperationException>(() => controller.PlayAsync());
        sandbox.WriteApi("v1/server/status", OnlineStatus);
        var mod = await Assert.ThrowsAsync<InvalidOperationException>(() => controller.PlayAsync());

        Assert.Equal("Перед запуском установите обязательное обновление 9.9.9.", update.Message);
        Assert.Equal("DayZ-сервер сейчас не в сети.", offline.Message);
        Assert.Equal("Не готовы обязательные моды: Queued mod", mod.Message);
        Assert.False(File.Exists(Path.Combine(sandbox.Root, "calls.log")));
    }

    [Fact]
    public async Task Sync_mods_starts_steam_and_opens_the_missing_mods_page_and_the_downloads_page()
    {
        using var sandbox = new Sandbox();
        sandbox.InstallGame(sandbox.SteamRoot);
        Sandbox.WriteWorkshop(sandbox.SteamRoot, ("1000002", "21", "22"));
        sandbox.WriteManifest(Sandbox.Manifest([Sandbox.Mod("1000002", "Outdated", true), Sandbox.Mod("1000004", "Missing", true)]));
        using var controller = new LauncherController(sandbox.BaseDirectory);

        await controller.RequestModSyncAsync();

        // Three calls: Steam, the page of the Missing mod only, with the outdated 1000002 getting
        // none, and the downloads view.
        var calls = sandbox.WaitForCalls(3);
        Assert.Contains("steam.exe ", calls);
        Assert.Contains("xdg-open https://steamcommunity.com/sharedfiles/filedetails/?id=1000004", calls);
        Assert.Contains("xdg-open steam://open/downloads", calls);
    }

    [Fact]
    public void Open_workshop_item_opens_its_page_and_refuses_an_id_that_is_not_digits()
    {
        using var sandbox = new Sandbox();
        using var controller = new LauncherController(sandbox.BaseDirectory);

        controller.OpenWorkshopItem("1000001");

        Assert.Equal(["xdg-open https://steamcommunity.com/sharedfiles/filedetails/?id=1000001"], sandbox.WaitForCalls(1));
        // An id with anything but digits throws ArgumentException, keeping characters such as '&'
        // out of the page URL.
        Assert.Throws<ArgumentException>(() => controller.OpenWorkshopItem("12&ab"));
    }

    [Fact]
    public async Task Install_update_downloads_over_https_checks_the_package_and_starts_powershell()
    {
        using var sandbox = new Sandbox();
        var package = "launcher package"u8.ToArray();
        // Convert.ToHexString gives upper-case hex, the form the release's sha256 field carries
        // here.
        var sha256 = Convert.ToHexString(SHA256.HashData(package));
        Directory.CreateDirectory(Path.Combine(sandbox.ApiFolder, "files"));
        File.WriteAllBytes(Path.Combine(sandbox.ApiFolder, "files", "package.zip"), package);
        await using var api = await ApiServer.StartAsync(sandbox.ApiFolder);
        sandbox.WriteSettings(api.HttpUrl);
        using var controller = new LauncherController(sandbox.BaseDirectory);
        var progress = new ProgressLog();

        // The package URL uses HttpsUrl, whose self-signed certificate ApiServer added to the
        // user's Root store, so the download runs over HTTPS.
        sandbox.WriteApi("v1/launcher/release", new { updateAvailable = true, release = Release("2.0.0", api.HttpsUrl + "files/package.zip", sha256, package.Length, false) });
        await controller.InstallUpdateAsync(progress);

        // Updates are kept per version under the DayZLink data folder, which here resolves beneath
        // the sandbox's DataHome.
        var updateDirectory = Path.Combine(sandbox.DataHome, "DayZLink", "updates", "2.0.0");
        Assert.Equal(package.Length, progress.Reports[^1].ReceivedBytes);
        // The 16-byte package gives 16 * 100 / 16 = 100 in the final report.
        Assert.Equal(100, progress.Reports[^1].Percentage);
        Assert.Equal(package, File.ReadAllBytes(Path.Combine(updateDirectory, "package.zip")));
        Assert.True(File.Exists(Path.Combine(updateDirectory, "apply-update.ps1")));
        var call = Assert.Single(sandbox.WaitForCalls(1));
        Assert.StartsWith("powershell.exe ", call);
        Assert.Contains($" -File {Path.Combine(updateDirectory, "apply-update.ps1")} ", call);
        Assert.Contains($" -PackagePath {Path.Combine(updateDirectory, "package.zip")} ", call);
        Assert.EndsWith($" -ExpectedSha256 {sha256}", call);

        var wrongSha256 = Convert.ToHexString(SHA256.HashData("other"u8.ToArray()));
        sandbox.WriteApi("v1/launcher/release", new { updateAvailable = true, release = Release("2.0.1", api.HttpsUrl + "files/package.zip", wrongSha256, package.Length, false) });
        // A digest of other bytes makes the install fail with InvalidDataException; the progress
        // argument is optional here.
        await Assert.ThrowsAsync<InvalidDataException>(() => controller.InstallUpdateAsync());
        // A package that failed its digest check is not left in the version folder.
        Assert.False(File.Exists(Path.Combine(sandbox.DataHome, "DayZLink", "updates", "2.0.1", "package.zip")));
    }

    /// <summary>
    /// Release JSON; its names are ReleaseInfo's properties in camel case.
    /// </summary>
    private static object Release(string version, string downloadUrl, string sha256, long sizeBytes, bool mandatory) =>
        new { version, downloadUrl, sha256, sizeBytes, mandatory };

    /// <summary>
    /// Records reports as they are made; Progress&lt;T&gt; would post them later.
    /// </summary>
    private sealed class ProgressLog : IProgress<UpdateDownloadProgress>
    {
        public List<UpdateDownloadProgress> Reports { get; } = [];

        public void Report(UpdateDownloadProgress value) => Reports.Add(value);
    }
}
