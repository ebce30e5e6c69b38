namespace DayZLink.Models;

public sealed record UpdateDownloadProgress(long ReceivedBytes, long TotalBytes)
{
    /// <summary>
    /// Whole percent from 0 to 100; 0 while the total is unknown.
    /// </summary>
    public int Percentage => TotalBytes <= 0 ? 0 : (int)Math.Clamp(ReceivedBytes * 100 / TotalBytes, 0, 100);
}
