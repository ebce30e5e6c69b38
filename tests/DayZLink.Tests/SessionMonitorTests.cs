/*
 * Drives DayZSessionMonitor against log files written into a fresh Sandbox's XDG_DATA_HOME/DayZ
 * folder and records every status it raises through StatusChanged. The WatchAsync helper writes an
 * RPT file and a script log, then moves the script log's write time one second ahead. It watches
 * with a one-second timeout under a ten-second cancellation. The tests check the forward sequence
 * up to player ready, a marker line completed between polls, the three ways a watch ends, and that
 * statuses never step back.
 */
using System.Diagnostics;
using DayZLink.Overlay;

namespace DayZLink.Tests;

/// <summary>
/// The in-game welcome's part that runs here: DayZSessionMonitor following the game's logs.
/// </summary>
public sealed class SessionMonitorTests
{
    [Fact]
    public async Task Watch_follows_the_logs_from_loading_to_player_ready()
    {
        // The RPT lines carry the connect arguments and the landscape load, and the script log
        // carries the two markers; the four statuses must come in this order.
        var published = await WatchAsync(
            [" -connect=play.example.com -port=2302", "Loading landscape chernarusplus"],
            ["[DAYZLINK] MISSION_STARTED", "[DAYZLINK] PLAYER_READY"]);

        Assert.Equal(
        [
            DayZSessionStatus.ClientLoading, DayZSessionStatus.WorldLoading,
            DayZSessionStatus.PlayerSynchronizing, DayZSessionStatus.PlayerReady
        ], published);

        // The game is midway through the marker line at the first poll, which runs before
        // WatchAsync first yields; the line is finished before the next poll.
        using var sandbox = new Sandbox();
        var log = Path.Combine(sandbox.DataHome, "DayZ", "script_2026-12-13_12-00-00.log");
        Directory.CreateDirectory(Path.GetDirectoryName(log)!);
        File.WriteAllText(log, "[DAYZLINK] PLAY");
        // With a ten-second deadline, the completed marker line ends the watch well before any
        // timeout.
        var monitor = new DayZSessionMonitor(DateTimeOffset.Now, TimeSpan.FromSeconds(10));
        var split = new List<DayZSessionStatus>();
        monitor.StatusChanged += (_, status) => split.Add(status);
        // Not awaited yet, so the append below runs after the first poll; passing this test
        // process's id keeps the game counted as running.
        var watch = monitor.WatchAsync(Environment.ProcessId, CancellationToken.None);
        File.AppendAllText(log, "ER_READY\n");
        await watch;
        // A single PlayerReady shows that the half-written line produced no status of its own.
        Assert.Equal([DayZSessionStatus.PlayerReady], split);
    }

    [Fact]
    public async Task Watch_ends_on_a_connection_error_an_exited_game_or_the_deadline_and_never_goes_back()
    {
        // An error line alone publishes one terminal status, and its Code comes back upper-cased.
        var error = Assert.Single(await WatchAsync(["Error thrown: 0x00020016 (Mods mismatch)"], []));
        Assert.True(error.IsTerminal);
        Assert.Equal("0X00020016", error.Code);
        Assert.StartsWith("Набор модов клиента не совпадает с набором модов сервера.", error.Detail);

        // The true command exits at once, which leaves an id whose process is no longer running.
        using var exited = Process.Start("true");
        await exited.WaitForExitAsync();
        var closed = Assert.Single(await WatchAsync([], [], processId: exited.Id));
        Assert.Equal("Клиент DayZ закрыт", closed.Title);

        // Launched a minute ago with a one-second timeout, the deadline has already passed, so the
        // only status is TimedOut carrying that one second.
        var late = await WatchAsync([], [], launchedAt: DateTimeOffset.Now.AddMinutes(-1));
        Assert.Equal([DayZSessionStatus.TimedOut(TimeSpan.FromSeconds(1))], late);

        var backwards = await WatchAsync(["Loading landscape", "[Inputs] Loading"], []);
        // After WorldLoading, the next line publishes nothing, and the watch runs on until the
        // timeout.
        Assert.Equal([DayZSessionStatus.WorldLoading, DayZSessionStatus.TimedOut(TimeSpan.FromSeconds(1))], backwards);
    }

    /// <summary>
    /// Writes an RPT and then a script log under XDG_DATA_HOME/DayZ, and watches with a one-second
    /// timeout (when no line ends the watch first).
    /// </summary>
    private static async Task<List<DayZSessionStatus>> WatchAsync(
        string[] rptLines,
        string[] scriptLines,
        int? processId = null,
        DateTimeOffset? launchedAt = null)
    {
        using var sandbox = new Sandbox();
        var profile = Path.Combine(sandbox.DataHome, "DayZ");
        Directory.CreateDirectory(profile);
        var start = launchedAt ?? DateTimeOffset.Now;
        File.WriteAllLines(Path.Combine(profile, "DayZ_x64_2026-12-13_12-00-00.RPT"), rptLines);
        File.WriteAllLines(Path.Combine(profile, "script_2026-12-13_12-00-00.log"), scriptLines);
        // Pushes the script log's write time one second past now, which is later than the default
        // start.
        File.SetLastWriteTimeUtc(Path.Combine(profile, "script_2026-12-13_12-00-00.log"), DateTime.UtcNow.AddSeconds(1));

        var monitor = new DayZSessionMonitor(start, TimeSpan.FromSeconds(1));
        var published = new List<DayZSessionStatus>();
        monitor.StatusChanged += (_, status) => published.Add(status);
        // The ten-second cancellation keeps a watch that never ends from stalling the tests.
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        await monitor.WatchAsync(processId ?? Environment.ProcessId, cancellation.Token);
        return published;
    }
}
