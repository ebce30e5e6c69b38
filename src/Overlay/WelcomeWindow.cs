using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using DayZLink.Models;

namespace DayZLink.Overlay;

/// <summary>
/// Shown over the game after a launch: the server's name, each session status that
/// DayZSessionMonitor publishes, and the news titles. Closing the window stops the monitor.
/// </summary>
public partial class WelcomeWindow : Window
{
    private readonly DayZSessionMonitor _monitor;
    private readonly CancellationTokenSource _watchCancellation = new();

    public WelcomeWindow(LauncherManifest manifest, IReadOnlyList<ProjectNewsItem> news, DateTimeOffset launchedAt)
    {
        InitializeComponent();
        ServerName.Text = manifest.Branding.Name;
        ServerName.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(manifest.Branding.Accent));
        NewsList.ItemsSource = news.Select(item => item.Title).ToArray();
        // The monitor drops its own first publish, which equals its starting status, so the
        // window shows that status itself.
        ShowStatus(DayZSessionStatus.GameWindowDetected);

        // ManifestValidator rejects a manifest without SessionIntegration.
        _monitor = new DayZSessionMonitor(
            launchedAt,
            TimeSpan.FromSeconds(manifest.SessionIntegration!.PlayerReadyTimeoutSeconds));
        // StatusChanged is raised on a pool thread.
        _monitor.StatusChanged += (_, status) => Dispatcher.InvokeAsync(() => ShowStatus(status));
        Closed += (_, _) => _watchCancellation.Cancel();
    }

    /// <summary>
    /// Shows the window owned by the game's window and completes when the watch ends or the window
    /// is closed.
    /// </summary>
    public async Task ShowForGameAsync(GameWindowInfo gameWindow)
    {
        new WindowInteropHelper(this).Owner = gameWindow.Handle;
        Show();
        try
        {
            await _monitor.WatchAsync(gameWindow.ProcessId, _watchCancellation.Token);
        }
        catch (OperationCanceledException)
        {
            // Окно закрыто до конца наблюдения.
        }
    }

    /// <summary>
    /// After PlayerReady the window closes itself a few seconds later; after a failure it stays
    /// until the player closes it.
    /// </summary>
    private async void ShowStatus(DayZSessionStatus status)
    {
        StatusTitle.Text = status.Title;
        StatusDetail.Text = status.Detail;
        StatusCode.Text = status.Code ?? string.Empty;
        if (status != DayZSessionStatus.PlayerReady)
        {
            return;
        }

        try
        {
            await Task.Delay(TimeSpan.FromSeconds(5), _watchCancellation.Token);
            Close();
        }
        catch (OperationCanceledException)
        {
            // Окно уже закрыто.
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
