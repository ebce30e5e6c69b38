/*
 * Fetches server status, launcher release information and project news from a configured API and
 * combines them into one RemoteProjectSnapshot. LoadAsync first validates the base URL, then
 * starts the three GET requests at once on a shared HttpClient and waits for all of them. Each
 * loader catches network, timeout, JSON and empty-body failures itself, logs them, and returns an
 * unavailable or empty result, so one failing endpoint does not hide the others. The client owns
 * its HttpClient and releases it in Dispose.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using DayZLink.Infrastructure;
using DayZLink.Models;

namespace DayZLink.Configuration;

public sealed class RemoteProjectClient : IDisposable
{
    private readonly HttpClient _httpClient;
    private readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true
    };

    public static string CurrentVersion => Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ??
                                           "0.1.0";

    /// <summary>
    /// An injected handler replaces the default network layer. Every request times out after 8
    /// seconds.
    /// </summary>
    public RemoteProjectClient(HttpMessageHandler? handler = null)
    {
        _httpClient = handler is null ? new HttpClient() : new HttpClient(handler);
        _httpClient.Timeout = TimeSpan.FromSeconds(8);
        _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd($"DayZLink/{CurrentVersion}");
    }

    public async Task<RemoteProjectSnapshot> LoadAsync(string? apiBaseUrl,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(apiBaseUrl))
        {
            return Unavailable("Адрес API не настроен.");
        }

        Uri baseUri;
        try
        {
            baseUri = ValidateBaseUri(apiBaseUrl);
        }
        catch (InvalidDataException exception)
        {
            AppLog.Error("Некорректный адрес DayZ Link API.", exception);
            return Unavailable(exception.Message);
        }

        // All three tasks start before any await so the requests run concurrently. WhenAll does
        // not throw for remote failures, because each loader catches them.
        var statusTask = LoadStatusAsync(baseUri, cancellationToken);
        var updateTask = LoadUpdateAsync(baseUri, cancellationToken);
        var newsTask = LoadNewsAsync(baseUri, cancellationToken);
        await Task.WhenAll(statusTask, updateTask, newsTask);

        // The tasks have already completed at this point, so these awaits only unwrap their
        // results.
        var status = await statusTask;
        var update = await updateTask;
        var news = await newsTask;
        return new RemoteProjectSnapshot(status, update, news);
    }

    private async Task<ServerStatusState> LoadStatusAsync(Uri baseUri,
        CancellationToken cancellationToken)
    {
        try
        {
            // A JSON null body becomes an InvalidDataException, which the filter below handles
            // like any other remote failure.
            var response = await _httpClient.GetFromJsonAsync<ServerStatusResponse>(
                                   new Uri(baseUri, "v1/server/status"),
                                   _jsonOptions,
                                   cancellationToken) ??
                              throw new InvalidDataException("API вернул пустой статус сервера.");
            return new ServerStatusState
            {
                Available = true,
                Online = response.Online,
                Name = response.Name,
                Map = response.Map,
                Version = response.Version,
                Players = response.Players,
                MaxPlayers = response.MaxPlayers,
                LatencyMilliseconds = response.LatencyMilliseconds,
                Error = response.Error,
                CheckedAt = response.CheckedAt
            };
        }
        catch (Exception exception) when (IsRemoteFailure(exception))
        {
            AppLog.Error("Не удалось проверить статус DayZ-сервера.", exception);
            return ServerStatusState.Unavailable("Статус сервера временно недоступен.");
        }
    }

    private async Task<LauncherUpdateState> LoadUpdateAsync(Uri baseUri,
        CancellationToken cancellationToken)
    {
        try
        {
            // The version is escaped so that it stays a single query value.
            var endpoint = new Uri(baseUri,
                "v1/launcher/release?currentVersion=" + Uri.EscapeDataString(CurrentVersion));
            var response = await _httpClient.GetFromJsonAsync<ReleaseResponse>(endpoint,
                               _jsonOptions,
                               cancellationToken) ??
                           throw new InvalidDataException("API вернул пустой манифест релиза.");
            // An update is reported only when the API says one exists and also supplies release
            // details.
            return new LauncherUpdateState
            {
                CurrentVersion = CurrentVersion,
                CheckAvailable = true,
                UpdateAvailable = response.UpdateAvailable && response.Release is not null,
                Release = response.Release
            };
        }
        catch (Exception exception) when (IsRemoteFailure(exception))
        {
            AppLog.Error("Не удалось проверить обновление лаунчера.", exception);
            return LauncherUpdateState.Unavailable(CurrentVersion,
                "Проверка обновлений временно недоступна.");
        }
    }

    private async Task<IReadOnlyList<ProjectNewsItem>> LoadNewsAsync(Uri baseUri,
        CancellationToken cancellationToken)
    {
        try
        {
            // A JSON null body yields an empty list rather than an error.
            return await _httpClient.GetFromJsonAsync<List<ProjectNewsItem>>(
                       new Uri(baseUri, "v1/news"),
                       _jsonOptions,
                       cancellationToken) ?? [];
        }
        catch (Exception exception) when (IsRemoteFailure(exception))
        {
            AppLog.Error("Не удалось загрузить новости проекта.", exception);
            return [];
        }
    }

    /// <summary>
    /// Used when there is no usable base URL: the status and update parts carry the same message,
    /// and news is empty.
    /// </summary>
    private RemoteProjectSnapshot Unavailable(string message) => new(
        ServerStatusState.Unavailable(message),
        LauncherUpdateState.Unavailable(CurrentVersion, message),
        []);

    private static Uri ValidateBaseUri(string value)
    {
        // Forces exactly one trailing slash so relative paths append. A base path ending in "/api"
        // becomes "/api/", and "v1/news" then resolves beneath it instead of replacing the "api"
        // segment.
        if (!Uri.TryCreate(value.TrimEnd('/') + "/", UriKind.Absolute, out var uri))
        {
            throw new InvalidDataException("apiBaseUrl не является корректным URL.");
        }

        // Plain HTTP is allowed only for loopback hosts; non-loopback HTTP and any other scheme
        // throw.
        var isLoopback = uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback;
        if (uri.Scheme != Uri.UriSchemeHttps && !isLoopback)
        {
            throw new InvalidDataException("DayZ Link API должен использовать HTTPS.");
        }

        return uri;
    }

    /// <summary>
    /// Covers HttpClient errors, including non-success status codes, the 8-second timeout
    /// (surfacing as TaskCanceledException), malformed JSON and empty bodies. Any other exception
    /// propagates out of LoadAsync.
    /// </summary>
    private static bool IsRemoteFailure(Exception exception) =>
        exception is HttpRequestException or TaskCanceledException or JsonException or InvalidDataException;

    /// <summary>
    /// Wire shape of the status endpoint; numeric fields missing from the JSON stay at zero.
    /// </summary>
    private sealed class ServerStatusResponse
    {
        public bool Online { get; init; }
        public string? Name { get; init; }
        public string? Map { get; init; }
        public string? Version { get; init; }
        public int Players { get; init; }
        public int MaxPlayers { get; init; }
        public long? LatencyMilliseconds { get; init; }
        public string? Error { get; init; }
        public DateTimeOffset CheckedAt { get; init; }
    }

    private sealed class ReleaseResponse
    {
        public bool UpdateAvailable { get; init; }
        public ReleaseInfo? Release { get; init; }
    }

    public void Dispose() => _httpClient.Dispose();
}
