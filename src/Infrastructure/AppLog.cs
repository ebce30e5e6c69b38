using System.IO;

namespace DayZLink.Infrastructure;

/// <summary>
/// Appends timestamped lines to launcher.log in LocalApplicationData\DayZLink, beside the WebView2
/// profile and the updates. A failed write is dropped, so logging never throws into its caller.
/// </summary>
public static class AppLog
{
    private static readonly object WriteLock = new();

    public static void Info(string message) => Write("INFO", message);

    public static void Error(string message, Exception exception) => Write("ERROR", $"{message} {exception}");

    private static void Write(string level, string text)
    {
        try
        {
            var directory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DayZLink");
            Directory.CreateDirectory(directory);
            lock (WriteLock)
            {
                File.AppendAllText(
                    Path.Combine(directory, "launcher.log"),
                    $"{DateTimeOffset.Now:O} {level} {text}{Environment.NewLine}");
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
