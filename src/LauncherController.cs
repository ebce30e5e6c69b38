/*
 * Coordinates the launcher's actions around one snapshot of its state. Each refresh loads the
 * manifest, starts the remote project load, locates Steam and inspects the manifest's mods. It
 * then combines the results into a LauncherState, which it caches and returns. Play, update
 * install and mod sync each refresh first and then check that snapshot. If a check fails, they
 * throw InvalidOperationException.
 */
using System.IO;
using DayZLink.Configuration;
using DayZLink.DayZ;
using DayZLink.Models;
using DayZLink.Steam;

namespace DayZLink;

public sealed class LauncherController : IDisposable
{
    private readonly ManifestProvider _manifestProvider;
    private readonly RemoteProjectClient _remoteProjectClient = new();
    private readonly LauncherUpdateService _updateService;
    private readonly SteamLocator _steamLocator = new();
    private readonly WorkshopService _workshopService = new();
    private readonly string _baseDirectory;
    /// <summary>
    /// A single slot, so only one refresh runs at a time and concurrent callers can't interleave
    /// their writes to _install and _state.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private SteamInstallInfo? _install;
    private LauncherState? _state;

    public LauncherController(string baseDirectory)
    {
        // Made absolute once, so the manifest provider, the update service and every process
        // launcher share the same directory even if the working directory changes later.
        _baseDirectory = Path.GetFullPath(baseDirectory);
        _manifestProvider = new ManifestProvider(_baseDirectory);
        _updateService = new LauncherUpdateService(_baseDirectory);
    }

    public async Task<LauncherState> RefreshAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var manifestResult = await _manifestProvider.LoadAsync(cancellationToken);
            // Started without awaiting, so the network load overlaps the local Steam lookup and
            // mod inspection. It is awaited only after they finish.
            var remoteSnapshotTask = _remoteProjectClient.LoadAsync(
                manifestResult.Settings.ApiBaseUrl,
                cancellationToken);
            // Null when no Steam install is found. That null is passed on to Inspect and into the
            // state.
            _install = _steamLocator.TryLocate();
            var mods = _workshopService.Inspect(_install, manifestResult.Manifest.Mods);
            var remoteSnapshot = await remoteSnapshotTask;
            // DayZFound needs both an install and DayZ_x64.exe in its game directory, so
            // SteamFound can be true while DayZFound is false.
            _state = new LauncherState
            {
                Manifest = manifestResult.Manifest,
                ManifestSource = manifestResult.Source,
                Mods = mods,
                ServerStatus = remoteSnapshot.ServerStatus,
                Update = remoteSnapshot.Update,
                News = remoteSnapshot.News,
                Environment = new EnvironmentState
                {
                    SteamFound = _install is not null,
                    SteamRunning = _steamLocator.IsSteamRunning(),
                    DayZFound = _install is not null && File.Exists(Path.Combine(
                        _install.GameDirectory,
                        "DayZ_x64.exe")),
                    SteamPath = _install?.SteamRoot,
                    DayZPath = _install?.GameDirectory
                },
                Install = _install
            };
            return _state;
        }
        finally
        {
            // Released in finally, so a failed or cancelled load doesn't block later calls. A
            // cancelled WaitAsync throws before try and never takes the slot.
            _gate.Release();
        }
    }

    public async Task<LaunchResult> PlayAsync(CancellationToken cancellationToken = default)
    {
        var state = await RefreshAsync(cancellationToken);
        // Uses the install found by the refresh above, so another refresh finishing in between
        // can't replace it.
        if (state.Install is null)
        {
            throw new InvalidOperationException("Steam или DayZ не найдены на компьютере.");
        }
        if (state.Update.BlocksPlay)
        {
            throw new InvalidOperationException(
                $"Перед запуском установите обязательное обновление {state.Update.Release?.Version}.");
        }
        // Blocks only when a status was actually obtained. An unavailable status doesn't prevent
        // play.
        if (state.ServerStatus.Available && !state.ServerStatus.Online)
        {
            throw new InvalidOperationException("DayZ-сервер сейчас не в сети.");
        }

        var launcher = new DayZProcessLauncher(_workshopService, _baseDirectory);
        // Disposing releases only the process handle; the returned result keeps just its Id.
        using var process = launcher.Launch(state.Install, state.Manifest, state.Mods);
        return new LaunchResult(process.Id, state.Manifest, state.News);
    }

    public async Task InstallUpdateAsync(
        IProgress<UpdateDownloadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var state = await RefreshAsync(cancellationToken);
        // Both checks are needed because the Release object is what gets passed to the installer
        // download.
        if (!state.Update.UpdateAvailable || state.Update.Release is null)
        {
            throw new InvalidOperationException("Новая версия лаунчера не найдена.");
        }
        await _updateService.DownloadAndLaunchInstallerAsync(
            state.Update.Release,
            progress,
            cancellationToken);
    }

    public async Task RequestModSyncAsync(CancellationToken cancellationToken = default)
    {
        var state = await RefreshAsync(cancellationToken);
        if (state.Install is null)
        {
            throw new InvalidOperationException("Steam или DayZ не найдены на компьютере.");
        }
        _workshopService.RequestSteamSync(state.Install, state.Mods);
    }

    /// <summary>
    /// Skips the refresh and the gate, and uses no snapshot state.
    /// </summary>
    public void OpenWorkshopItem(string workshopId) => _workshopService.OpenWorkshopItem(workshopId);

    public void Dispose()
    {
        _manifestProvider.Dispose();
        _remoteProjectClient.Dispose();
        _updateService.Dispose();
        _gate.Dispose();
    }
}
