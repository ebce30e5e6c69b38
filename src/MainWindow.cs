/*
 * Hosts a page served from the local Web folder under a virtual https host in WebView2 and bridges
 * it to LauncherController. The page posts JSON messages, which OnWebMessageReceived deserializes
 * and dispatches by type. Results go back through Send as typed events such as state, busy, notice
 * and error. OnLoaded initializes the browser once, and ConfigureBrowser keeps top-level
 * navigation on the virtual host. After play, the window minimizes and a background task waits for
 * the game window so it can show a welcome overlay. Closing the window cancels that task through
 * the shared cancellation source and disposes the controller.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using DayZLink.Configuration;
using DayZLink.Infrastructure;
using DayZLink.Models;
using DayZLink.Overlay;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace DayZLink;

public partial class MainWindow : System.Windows.Window
{
    /// <summary>
    /// Virtual host name mapped to the Web folder; IsInternalUri compares navigation targets
    /// against it to decide which pages stay inside the WebView.
    /// </summary>
    private const string AppHost = "app.dayzlink.local";

    /// <summary>
    /// Shared by inbound deserialization and outbound Send, so both directions use camelCase
    /// property names and enums as camelCase strings; case-insensitive reading also accepts other
    /// casings from the page.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };

    private readonly LauncherController _controller;
    /// <summary>
    /// Cancelled when the window closes, which ends a pending update download and the wait for the
    /// game window started after play.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCancellation = new();
    /// <summary>
    /// Guards OnLoaded so that a second Loaded event does not recreate the browser environment.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// The overlay currently shown, if any: a new launch closes the old one, window close closes
    /// it, and its own Closed handler resets this to null.
    /// </summary>
    private WelcomeWindow? _welcomeWindow;

    public MainWindow()
    {
        InitializeComponent();
        _controller = new LauncherController(AppContext.BaseDirectory);
        Loaded += OnLoaded;
        // Cancellation comes before disposal so background work sees the cancelled token before
        // the controller and the token source are released.
        Closed += (_, _) =>
        {
            _lifetimeCancellation.Cancel();
            _welcomeWindow?.Close();
            _controller.Dispose();
            _lifetimeCancellation.Dispose();
        };
    }

    /// <summary>
    /// async void because it is an event handler, so every exception is caught here and ends in
    /// Close; nothing else would observe it.
    /// </summary>
    private async void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_initialized)
        {
            return;
        }

        _initialized = true;
        try
        {
            // Browser profile data is kept per user under LocalApplicationData, separate from the
            // application folder.
            var userData = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "DayZLink", "WebView2");
            Directory.CreateDirectory(userData);
            // Creation properties only take effect if set before the CoreWebView2 is created,
            // which is why this precedes EnsureCoreWebView2Async.
            Browser.CreationProperties = new CoreWebView2CreationProperties { UserDataFolder = userData };

            await Browser.EnsureCoreWebView2Async();
            // Runs before Source is set so the navigation guard and message handler are already in
            // place for the first page load.
            ConfigureBrowser();

            var webRoot = Path.Combine(AppContext.BaseDirectory, "Web");
            // DenyCors serves the folder's files to pages on the mapped host but refuses
            // cross-origin requests for them.
            Browser.CoreWebView2.SetVirtualHostNameToFolderMapping(
                AppHost,
                webRoot,
                CoreWebView2HostResourceAccessKind.DenyCors);

            Browser.Source = new System.Uri($"https://{AppHost}/index.html");
        }
        catch (WebView2RuntimeNotFoundException exception)
        {
            AppLog.Error("WebView2 Runtime не найден.", exception);
            var answer = System.Windows.MessageBox.Show(
                "Для DayZ Link требуется Microsoft Edge WebView2 Runtime. Открыть страницу установки?",
                "DayZ Link",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning);

            if (answer == System.Windows.MessageBoxResult.Yes)
            {
                OpenExternal("https://developer.microsoft.com/microsoft-edge/webview2/");
            }

            Close();
        }
        catch (System.Exception exception)
        {
            AppLog.Error("Не удалось инициализировать интерфейс.", exception);
            System.Windows.MessageBox.Show(
                $"Не удалось открыть интерфейс лаунчера: {exception.Message}",
                "DayZ Link",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
            Close();
        }
    }

    /// <summary>
    /// Turns off context menus, accelerator keys, dev tools, status bar and zoom, subscribes the
    /// message bridge, and keeps top-level navigation on the app host.
    /// </summary>
    private void ConfigureBrowser()
    {
        var core = Browser.CoreWebView2!;
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.AreBrowserAcceleratorKeysEnabled = false;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.IsZoomControlEnabled = false;
        core.WebMessageReceived += OnWebMessageReceived;

        core.NavigationStarting += (_, args) =>
        {
            // A target on any other host, or on the app host over plain http, is cancelled here
            // and handed to the system browser.
            if (!IsInternalUri(args.Uri))
            {
                args.Cancel = true;
                OpenExternalOrReport(args.Uri);
            }
        };

        // The WebView never opens popups; every new-window request goes to OpenExternal.
        core.NewWindowRequested += (_, args) =>
        {
            args.Handled = true;
            OpenExternalOrReport(args.Uri);
        };

        // These handlers run outside the message bridge, so a link that OpenExternal refuses
        // (anything that is not https) is reported to the page here instead of crashing the window.
        void OpenExternalOrReport(string uri)
        {
            try
            {
                OpenExternal(uri);
            }
            catch (System.Exception exception)
            {
                Send("error", new { message = exception.Message });
            }
        }
    }

    /// <summary>
    /// Malformed JSON is logged and dropped without a reply, a JSON null is ignored, and unknown
    /// types fall through the switch with no effect. A failure inside any command is logged and
    /// reported as an error event, followed by busy=false so the page can leave its busy state.
    /// </summary>
    private async void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        BridgeMessage? message;
        try
        {
            message = JsonSerializer.Deserialize<BridgeMessage>(e.WebMessageAsJson, _jsonOptions);
        }
        catch (JsonException exception)
        {
            AppLog.Error("Получено некорректное сообщение от интерфейса.", exception);
            return;
        }

        if (message is null)
        {
            return;
        }

        try
        {
            switch (message.Type)
            {
                // The page's initial ready message and later refresh requests both trigger a full
                // state refresh.
                case "ready":
                case "refresh":
                    await RunBusyAsync("Проверяем Steam и моды", RefreshAndSendAsync);
                    break;

                case "play":
                    await RunBusyAsync("Запускаем DayZ", async () =>
                    {
                        // Taken before PlayAsync, so the search for the game window is bounded by
                        // the moment the launch started.
                        var launchedAt = DateTimeOffset.Now;
                        var launch = await _controller.PlayAsync();
                        Send("launched", new { processId = launch.ProcessId });
                        WindowState = System.Windows.WindowState.Minimized;

                        // Discarded task: the wait can last up to 90 seconds and must not hold the
                        // busy indicator, so ShowWelcomeOverlayAsync handles its own exceptions.
                        _ = ShowWelcomeOverlayAsync(
                            launchedAt,
                            launch.Manifest,
                            launch.News,
                            _lifetimeCancellation.Token);
                    });
                    break;

                case "installUpdate":
                    // Not wrapped in RunBusyAsync because success ends in Shutdown; on failure the
                    // outer catch sends busy=false.
                    Send("busy", new { isBusy = true, message = "Загружаем обновление" });
                    // Progress is constructed on the UI thread, so reports are posted back to it
                    // and Send can use the WebView from the callback.
                    var progress = new System.Progress<UpdateDownloadProgress>(value =>
                    {
                        Send("updateProgress", new
                        {
                            percentage = value.Percentage,
                            receivedBytes = value.ReceivedBytes,
                            totalBytes = value.TotalBytes
                        });
                    });

                    await _controller.InstallUpdateAsync(progress, _lifetimeCancellation.Token);
                    Send("notice", new { message = "Обновление проверено. Перезапускаем лаунчер.", tone = "info" });
                    // The short delay gives the page time to show the notice before the
                    // application shuts down.
                    await Task.Delay(350);
                    System.Windows.Application.Current.Shutdown();
                    break;

                case "syncMods":
                    await RunBusyAsync("Передаём загрузки Steam", async () =>
                    {
                        await _controller.RequestModSyncAsync();
                        Send("notice", new
                        {
                            message = "Steam открыт. Для отсутствующих модов подтвердите подписку, затем нажмите «Проверить».",
                            tone = "info"
                        });
                        // Gives Steam a moment before the state is refreshed; the refresh runs
                        // inside the same busy span.
                        await Task.Delay(600);
                        await RefreshAndSendAsync();
                    });
                    break;

                case "openWorkshop":
                    // ReadPayloadString throws on a missing or blank field, and the outer catch
                    // reports that to the page.
                    var workshopId = ReadPayloadString(message.Payload, "workshopId");
                    _controller.OpenWorkshopItem(workshopId);
                    break;

                case "openExternal":
                    // Non-https targets make OpenExternal throw, which surfaces as an error event.
                    OpenExternal(ReadPayloadString(message.Payload, "url"));
                    break;

                case "window":
                    HandleWindowAction(message.Action);
                    break;
            }
        }
        catch (System.Exception exception)
        {
            AppLog.Error($"Ошибка команды интерфейса: {message.Type}", exception);
            Send("error", new { message = exception.Message });
            Send("busy", new { isBusy = false, message = string.Empty });
        }
    }

    /// <summary>
    /// Waits up to 90 seconds for the game window. On timeout it restores and activates the
    /// launcher and reports an error. Cancellation from closing the launcher ends quietly. Other
    /// failures are logged and reported instead of rethrown, because the caller discards this task.
    /// </summary>
    private async Task ShowWelcomeOverlayAsync(
        DateTimeOffset launchedAt,
        LauncherManifest manifest,
        System.Collections.Generic.IReadOnlyList<ProjectNewsItem> news,
        CancellationToken cancellationToken)
    {
        try
        {
            var gameWindow = await GameWindowService.WaitForDayZAsync(
                launchedAt,
                System.TimeSpan.FromSeconds(90),
                cancellationToken);

            if (gameWindow is null)
            {
                WindowState = System.Windows.WindowState.Normal;
                Activate();
                Send("error", new { message = "Окно DayZ не появилось в течение 90 секунд." });
                return;
            }

            // Keeps a single overlay: any previous one is closed before it is replaced.
            _welcomeWindow?.Close();
            _welcomeWindow = new WelcomeWindow(manifest, news, launchedAt);
            _welcomeWindow.Closed += (_, _) => _welcomeWindow = null;
            await _welcomeWindow.ShowForGameAsync(gameWindow);
        }
        catch (System.OperationCanceledException)
        {
            // Окно лаунчера закрыто до появления DayZ.
        }
        catch (System.Exception exception)
        {
            AppLog.Error("Не удалось показать приветствие поверх DayZ.", exception);
            Send("error", new { message = "Не удалось показать внутриигровое приветствие." });
        }
    }

    /// <summary>
    /// Pushes the controller's complete state to the page as one state event.
    /// </summary>
    private async Task RefreshAndSendAsync()
    {
        var state = await _controller.RefreshAsync();
        Send("state", state);
    }

    /// <summary>
    /// Brackets the operation with busy=true and busy=false events; the finally releases the page
    /// even when the operation throws, and the exception still reaches the caller's catch.
    /// </summary>
    private async Task RunBusyAsync(string message, System.Func<Task> operation)
    {
        Send("busy", new { isBusy = true, message });
        try
        {
            await operation();
        }
        finally
        {
            Send("busy", new { isBusy = false, message = string.Empty });
        }
    }

    /// <summary>
    /// Wraps data in a HostEvent envelope with the given type and posts it as JSON. It does nothing
    /// when the browser core has not been created, for example after a failed initialization.
    /// </summary>
    private void Send<T>(string type, T data)
    {
        if (Browser.CoreWebView2 is null)
        {
            return;
        }

        var envelope = new HostEvent<T> { Type = type, Data = data };
        var json = JsonSerializer.Serialize(envelope, _jsonOptions);
        Browser.CoreWebView2.PostWebMessageAsJson(json);
    }

    /// <summary>
    /// Lets the page act as the title bar: maximize toggles between Maximized and Normal, and
    /// unknown actions are ignored.
    /// </summary>
    private void HandleWindowAction(string action)
    {
        switch (action)
        {
            case "close":
                Close();
                break;
            case "minimize":
                WindowState = System.Windows.WindowState.Minimized;
                break;
            case "maximize":
                WindowState = WindowState == System.Windows.WindowState.Maximized
                    ? System.Windows.WindowState.Normal
                    : System.Windows.WindowState.Maximized;
                break;
            case "drag":
                try
                {
                    // DragMove throws when the left mouse button is no longer down by the time the
                    // page's drag message arrives.
                    DragMove();
                }
                catch (System.InvalidOperationException)
                {
                    // Некорректное ожидание movement/button всегда можно безопасно игнорировать.
                }
                break;
        }
    }

    /// <summary>
    /// Returns the named string property of an object payload. It throws InvalidDataException when
    /// the payload is not an object or when the property is missing, not a string, or empty or
    /// whitespace.
    /// </summary>
    private static string ReadPayloadString(JsonElement payload, string property)
    {
        if (payload.ValueKind != JsonValueKind.Object ||
            !payload.TryGetProperty(property, out var value) ||
            value.ValueKind != JsonValueKind.String ||
            string.IsNullOrWhiteSpace(value.GetString()))
        {
            throw new InvalidDataException($"В сообщении отсутствует поле {property}.");
        }

        return value.GetString()!;
    }

    private static bool IsInternalUri(string value)
    {
        // True only for absolute https URIs whose host equals AppHost ignoring case; relative
        // strings, other schemes and other hosts count as external.
        return System.Uri.TryCreate(value, System.UriKind.Absolute, out var uri) &&
               uri.Scheme == System.Uri.UriSchemeHttps &&
               uri.Host.Equals(AppHost, System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Hands absolute https URIs to the shell so the default browser opens them; anything else
    /// throws InvalidOperationException, which callers report to the page as an error event.
    /// </summary>
    private static void OpenExternal(string value)
    {
        if (!System.Uri.TryCreate(value, System.UriKind.Absolute, out var uri) ||
            uri.Scheme != System.Uri.UriSchemeHttps)
        {
            throw new System.InvalidOperationException("Лаунчер открывает только безопасные HTTPS-ссылки.");
        }

        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = uri.ToString(),
            UseShellExecute = true
        });
    }
}
