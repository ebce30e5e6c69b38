/*
 * Follows a launched DayZ client through startup by polling the game's log files and turning
 * recognised lines into session statuses. WatchAsync loops every 400 ms. Each pass checks that the
 * process still runs, then ScanProfile picks the RPT and script logs written since launch.
 * ScanFile reads only the bytes each file has gained since the last poll and passes every complete
 * line to ParseLine. Matches go through Publish, which holds the current status and raises
 * StatusChanged; watching ends once that status is terminal, the process exits, the deadline
 * passes or the token is cancelled.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using DayZLink.Infrastructure;

namespace DayZLink.Overlay;

/// <summary>
/// launchedAt sets the timeout deadline and also decides which log files belong to this session.
/// </summary>
public sealed class DayZSessionMonitor(DateTimeOffset launchedAt, TimeSpan timeout)
{
    /// <summary>
    /// These three markers are matched ordinally and case-sensitively, unlike the engine lines
    /// ParseLine also recognises.
    /// </summary>
    public const string MissionStartedMarker = "[DAYZLINK] MISSION_STARTED";
    public const string PlayerReadyMarker = "[DAYZLINK] PLAYER_READY";
    public const string MissionFinishedMarker = "[DAYZLINK] MISSION_FINISHED";

    /// <summary>
    /// Captures the hex code and, if present, the text in the parentheses after it; "Error thrown:
    /// 0x00040074 (mod list)" gives "0x00040074" and "mod list".
    /// </summary>
    private static readonly Regex ErrorCodePattern = new(
        @"Error thrown:\s*(0x[0-9A-Fa-f]+)(?:\s*\((.*?)\))?",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Byte offset already consumed for each log path, keyed case-insensitively; it lets each poll
    /// read only newly appended text.
    /// </summary>
    private readonly Dictionary<string, long> _filePositions = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last published status; Publish compares every candidate against it.
    /// </summary>
    private DayZSessionStatus _current = DayZSessionStatus.GameWindowDetected;

    public event EventHandler<DayZSessionStatus>? StatusChanged;

    public async Task WatchAsync(int processId, CancellationToken cancellationToken)
    {
        Publish(_current);
        string profileDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DayZ");
        // The deadline counts from launchedAt, so time spent before WatchAsync was called is part
        // of the timeout.
        DateTimeOffset deadline = launchedAt + timeout;

        while (!cancellationToken.IsCancellationRequested)
        {
            // Checked before scanning, so a closed client is reported as Failed even when its logs
            // hold no terminal line.
            if (!GameWindowService.IsProcessRunning(processId))
            {
                Publish(DayZSessionStatus.Failed("Клиент DayZ закрыт", "Процесс игры завершился до появления персонажа."));
                return;
            }

            ScanProfile(profileDirectory);
            // A log line can already have produced a terminal status (ready, mission finished or a
            // connection error), so the loop ends without waiting for the deadline.
            if (_current.IsTerminal)
            {
                return;
            }

            if (DateTimeOffset.Now >= deadline)
            {
                Publish(DayZSessionStatus.TimedOut(timeout));
                return;
            }

            // Cancellation during this delay throws OperationCanceledException out of WatchAsync
            // instead of leaving the loop quietly.
            await Task.Delay(400, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The checks are ordered: the custom markers win over engine lines, so a line holding both
    /// PLAYER_READY and an error reads as ready. Lines that say nothing about progress give null,
    /// and ScanFile ignores them.
    /// </summary>
    public static DayZSessionStatus? ParseLine(string line)
    {
        if (line.Contains(PlayerReadyMarker, StringComparison.Ordinal))
        {
            return DayZSessionStatus.PlayerReady;
        }

        if (line.Contains(MissionFinishedMarker, StringComparison.Ordinal))
        {
            return DayZSessionStatus.Failed(
                "Сессия завершена",
                "DayZ закрыл игровую миссию до подтверждения готовности персонажа.");
        }

        if (line.Contains(MissionStartedMarker, StringComparison.Ordinal))
        {
            return DayZSessionStatus.PlayerSynchronizing;
        }

        Match errorMatch = ErrorCodePattern.Match(line);
        if (errorMatch.Success)
        {
            // Upper-casing also turns the prefix into "0X", which is the form the keys in
            // CreateConnectionError use.
            string code = errorMatch.Groups[1].Value.ToUpperInvariant();
            // Group 2 is empty when the line has no parenthesised part, so context is then an
            // empty string.
            string context = errorMatch.Groups[2].Value.Trim();
            return CreateConnectionError(code, context);
        }

        if (line.Contains("Loading landscape", StringComparison.OrdinalIgnoreCase))
        {
            return DayZSessionStatus.WorldLoading;
        }

        if (line.Contains("NETWORK", StringComparison.OrdinalIgnoreCase) &&
            line.Contains("Network simulation", StringComparison.OrdinalIgnoreCase))
        {
            return DayZSessionStatus.MissionStarting;
        }

        if (line.Contains("[Inputs] Loading", StringComparison.OrdinalIgnoreCase) ||
            line.Contains(" -connect=", StringComparison.OrdinalIgnoreCase))
        {
            return DayZSessionStatus.ClientLoading;
        }

        return null;
    }

    /// <summary>
    /// A missing profile folder or an enumeration error only skips this poll; the next poll tries
    /// again.
    /// </summary>
    private void ScanProfile(string profileDirectory)
    {
        if (!Directory.Exists(profileDirectory))
        {
            return;
        }

        IEnumerable<string> files;
        try
        {
            files = Directory
                .EnumerateFiles(profileDirectory, "DayZ_x64_*.RPT")
                .Concat(Directory.EnumerateFiles(profileDirectory, "script_*.log"))
                .Where(IsCurrentSessionFile)
                .OrderBy(File.GetLastWriteTimeUtc)
                .ToArray();
        }
        catch (IOException)
        {
            return;
        }
        catch (UnauthorizedAccessException)
        {
            return;
        }

        foreach (string file in files)
        {
            ScanFile(file);
            // Later files in the list are left unread and keep their stored offsets.
            if (_current.IsTerminal)
            {
                return;
            }
        }
    }

    private bool IsCurrentSessionFile(string path)
    {
        try
        {
            // Five seconds of slack admits logs touched just before launch: a file last written 4
            // s before launchedAt counts, one written 6 s before does not.
            return File.GetLastWriteTimeUtc(path) >= launchedAt.UtcDateTime.AddSeconds(-5);
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    private void ScanFile(string path)
    {
        // Sharing read, write and delete lets the game keep writing or replacing the log while it
        // is read. IO and access errors skip the file for this poll and leave its offset
        // unchanged.
        try
        {
            using FileStream stream = new(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            // A path seen for the first time starts at 0, so its existing content is parsed once
            // in full.
            long position = _filePositions.GetValueOrDefault(path);
            // A file shorter than the stored offset has been truncated or replaced, so it is read
            // again from the start.
            if (position > stream.Length)
            {
                position = 0;
            }

            stream.Position = position;
            byte[] appended = new byte[stream.Length - position];
            stream.ReadExactly(appended);
            // A line the game is still writing has no line break yet; it is read on a later poll.
            int complete = Array.LastIndexOf(appended, (byte)'\n') + 1;
            using StreamReader reader = new(new MemoryStream(appended, 0, complete), Encoding.UTF8, true);
            // Reading stops at the first terminal status, yet the offset below still moves past
            // every complete line in the chunk.
            while (reader.ReadLine() is { } line)
            {
                DayZSessionStatus? status = ParseLine(line);
                if (status is not null)
                {
                    Publish(status);
                    if (_current.IsTerminal)
                    {
                        break;
                    }
                }
            }

            // Example: offset 100, length 160, last newline at index 49 of the chunk gives
            // complete 50; the offset becomes 150 and the last 10 bytes are read again next poll.
            _filePositions[path] = position + complete;
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    private void Publish(DayZSessionStatus status)
    {
        // Drops any status ranked below the current one and any repeat of it, so StatusChanged
        // fires only on a change and the status never moves to a lower rank.
        if (status.Rank < _current.Rank || status == _current)
        {
            return;
        }

        _current = status;
        // Raised on the polling thread; because WatchAsync awaits with ConfigureAwait(false), this
        // may be a thread-pool thread rather than the caller's.
        StatusChanged?.Invoke(this, status);
    }

    private static DayZSessionStatus CreateConnectionError(string code, string context)
    {
        // Known codes get a specific explanation and any other code gets a generic one; the raw
        // code is still passed to Failed either way.
        string detail = code switch
        {
            "0X00010001" => "Сервер недоступен. Проверьте, что он запущен и принимает подключения.",
            "0X00010002" => "DayZ уже выполняет другое подключение к серверу.",
            "0X00020016" => "Набор модов клиента не совпадает с набором модов сервера.",
            "0X00040074" => "На клиенте загружен мод, которого нет на сервере.",
            "0X00040077" => "Клиент загрузил PBO, отсутствующий на сервере.",
            "0X0004007E" => "У одного из клиентских PBO отсутствует корректная подпись.",
            "0X0004007F" => "На клиенте отсутствует обязательный серверный PBO.",
            _ => "DayZ отклонил подключение. Подробности можно посмотреть в окне игры.",
        };
        if (!string.IsNullOrWhiteSpace(context))
        {
            // The engine's own bracketed text is appended after the explanation when it has any
            // content.
            detail += $" DayZ: {context}.";
        }

        return DayZSessionStatus.Failed("Подключение прервано", detail, code);
    }
}
