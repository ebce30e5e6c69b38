/*
 * Loads the launcher manifest by reading config/launcher.settings.json and trying the remote
 * manifest when a URL is set. On HTTP, timeout, InvalidDataException or JSON errors it logs and
 * falls back to the local manifest file under the application folder. Either source passes
 * ManifestValidator.Validate, and the result records which source was used, together with the
 * settings.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using DayZLink.Infrastructure;
using DayZLink.Models;

namespace DayZLink.Configuration;

public sealed class ManifestProvider : IDisposable
{
    private readonly string _baseDirectory;
    private readonly HttpClient _httpClient;
    private readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true
    };

    public ManifestProvider(string baseDirectory, HttpMessageHandler? handler = null)
    {
        _baseDirectory = baseDirectory;
        _httpClient = handler is null ? new HttpClient() : new HttpClient(handler);
        // Ten seconds bounds the remote fetch; a timeout surfaces as TaskCanceledException and
        // leads to the local fallback.
        _httpClient.Timeout = TimeSpan.FromSeconds(10);
        _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("DayZLink/0.1");
    }

    public async Task<ManifestLoadResult> LoadAsync(CancellationToken cancellationToken = default)
    {
        var settingsPath = Path.Combine(_baseDirectory, "config", "launcher.settings.json");
        // A missing settings file makes File.OpenRead throw, which is not caught here; a JSON null
        // yields default settings.
        var settings = await ReadJsonAsync<LauncherSettings>(settingsPath, cancellationToken) ?? new LauncherSettings();
        if (!string.IsNullOrWhiteSpace(settings.ManifestUrl))
        {
            try
            {
                var uri = ValidateManifestUri(settings.ManifestUrl);
                await using var stream = await _httpClient.GetStreamAsync(uri, cancellationToken);
                var remote = await JsonSerializer.DeserializeAsync<LauncherManifest>(stream, _jsonOptions, cancellationToken)
                    ?? throw new InvalidDataException("Удалённый манифест пуст.");
                ManifestValidator.Validate(remote);
                return new ManifestLoadResult(remote, uri.ToString(), settings);
            }
            catch (Exception exception) when (
                exception is HttpRequestException or TaskCanceledException or InvalidDataException or JsonException)
            {
                AppLog.Error("Не удалось загрузить удалённый манифест, используется локальный.", exception);
            }
        }

        // Reached when no URL is set or the remote attempt failed; errors from here on propagate
        // to the caller.
        var localPath = ResolveLocalPath(settings.LocalManifest);
        var local = await ReadJsonAsync<LauncherManifest>(localPath, cancellationToken)
            ?? throw new InvalidDataException("Локальный манифест пуст.");
        ManifestValidator.Validate(local);
        return new ManifestLoadResult(local, localPath, settings);
    }

    public void Dispose() => _httpClient.Dispose();

    private string ResolveLocalPath(string configuredPath)
    {
        var path = Path.GetFullPath(Path.Combine(_baseDirectory, configuredPath));
        var baseWithSlash = Path.GetFullPath(_baseDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        if (!path.StartsWith(baseWithSlash, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Локальный манифест должен находиться внутри папки приложения.");
        }
        return path;
    }

    private static Uri ValidateManifestUri(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri))
        {
            throw new InvalidDataException("manifestUrl не является корректным URL.");
        }

        // Plain http is accepted only for a loopback address or localhost; any other http host, or
        // another scheme such as ftp, throws.
        var localDevelopmentHttp = uri.Scheme == Uri.UriSchemeHttp &&
                                   (uri.IsLoopback || uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase));
        if (uri.Scheme != Uri.UriSchemeHttps && !localDevelopmentHttp)
        {
            throw new InvalidDataException("Удалённый манифест должен использовать HTTPS.");
        }
        return uri;
    }

    /// <summary>
    /// Opening throws when the file is missing; a document that is JSON null deserializes to null,
    /// which callers turn into a default or an error.
    /// </summary>
    private async Task<T?> ReadJsonAsync<T>(string path, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<T>(stream, _jsonOptions, cancellationToken);
    }
}
