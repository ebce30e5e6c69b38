using System.ComponentModel;
using System.Diagnostics;

namespace DayZLink.Overlay;

/// <summary>
/// ProcessId is the game client's own process, which may differ from the one the launcher started
/// (DayZ_BE.exe starts the client itself).
/// </summary>
public sealed record GameWindowInfo(int ProcessId, nint Handle);

/// <summary>
/// Finds the game's window through its process; uses no WPF types.
/// </summary>
public static class GameWindowService
{
    private static readonly string[] GameProcessNames = ["DayZ_x64", "DayZDiag_x64"];

    /// <summary>
    /// Polls for a game process started at or after launchedAt that has a main window. Returns null
    /// after the timeout; cancellation throws OperationCanceledException.
    /// </summary>
    public static async Task<GameWindowInfo?> WaitForDayZAsync(
        DateTimeOffset launchedAt,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        var deadline = DateTimeOffset.Now + timeout;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var gameWindow = FindGameWindow(launchedAt);
            if (gameWindow is not null)
            {
                return gameWindow;
            }

            if (DateTimeOffset.Now >= deadline)
            {
                return null;
            }

            await Task.Delay(500, cancellationToken);
        }
    }

    public static bool IsProcessRunning(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            return !process.HasExited;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            // ArgumentException: no process has this id.
            return false;
        }
    }

    private static GameWindowInfo? FindGameWindow(DateTimeOffset launchedAt)
    {
        GameWindowInfo? found = null;
        foreach (var process in GameProcessNames.SelectMany(Process.GetProcessesByName))
        {
            using (process)
            {
                try
                {
                    if (found is null &&
                        new DateTimeOffset(process.StartTime) >= launchedAt &&
                        process.MainWindowHandle != 0)
                    {
                        found = new GameWindowInfo(process.Id, process.MainWindowHandle);
                    }
                }
                catch (Exception exception) when (exception is InvalidOperationException or Win32Exception)
                {
                    // The process exited or denies access; it is skipped.
                }
            }
        }

        return found;
    }
}
