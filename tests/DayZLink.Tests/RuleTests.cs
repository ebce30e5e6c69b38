/*
 * Checks three rules the launcher relies on: each broken manifest field gets its own validation
 * message; the VDF parser reads comments, escapes, nesting and bare tokens and rejects malformed
 * text; and the API client handles each section's failure on its own. The manifest test starts
 * from Sandbox.Manifest, which passes validation. It serializes that to a JSON tree, overwrites
 * one field by its dotted path, and deserializes it back. The client test first uses an insecure
 * URL, then a local ApiServer serving a Sandbox's API folder in which one section has no file.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using DayZLink.Configuration;
using DayZLink.Models;
using DayZLink.Steam;
using DayZLink.Stubs;

namespace DayZLink.Tests;

/// <summary>
/// The rules that the jobs rest on: the manifest's validation, the Steam file parser and the API
/// client's fallbacks.
/// </summary>
public sealed class RuleTests
{
    /// <summary>
    /// Web defaults (camelCase names, case-insensitive reading) let the anonymous manifest's
    /// property names map back onto LauncherManifest.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Each row gives a dotted path into the manifest, the replacement as raw JSON text, and the
    /// exact message expected; the two timeout rows sit just outside the range, at 29 and 901.
    /// </summary>
    [Theory]
    [InlineData("schemaVersion", "2", "Поддерживается только schemaVersion=1.")]
    [InlineData("branding.name", "\"\"", "Некорректное название лаунчера.")]
    [InlineData("branding.accent", "\"#abc\"", "Цвет accent должен иметь формат #RRGGBB.")]
    [InlineData("server.port", "0", "Порт сервера должен находиться в диапазоне 1-65535.")]
    [InlineData("server.address", "\"bad_host!\"", "Адрес сервера должен быть IP-адресом или DNS-именем.")]
    [InlineData("server.website", "\"http://example.com\"", "Ссылка website должна использовать HTTPS.")]
    [InlineData("sessionIntegration.playerReadyTimeoutSeconds", "29", "Таймаут сигнала PLAYER_READY должен находиться в диапазоне 30-900 секунд.")]
    [InlineData("sessionIntegration.playerReadyTimeoutSeconds", "901", "Таймаут сигнала PLAYER_READY должен находиться в диапазоне 30-900 секунд.")]
    [InlineData("mods", """[{"workshopId":"1000001","name":"A"},{"workshopId":"1000001","name":"B"}]""", "Workshop ID повторяется: 1000001")]
    [InlineData("mods", """[{"workshopId":"0100001","name":"A"}]""", "Некорректный Workshop ID: 0100001")]
    [InlineData("bundledMods", """[{"name":"L","relativePath":"mods/../../x"}]""", "Некорректный относительный путь локального мода: mods/../../x")]
    [InlineData("bundledMods", """[{"name":"L","relativePath":"C:mods"}]""", "Некорректный относительный путь локального мода: C:mods")]
    [InlineData("bundledMods", "null", "В манифесте не может быть больше 32 локальных модов.")]
    public void Manifest_validator_names_each_broken_rule(string path, string value, string message)
    {
        // The anonymous object becomes a mutable JsonNode so one field can be replaced without a
        // typed model.
        var manifest = JsonSerializer.SerializeToNode(Sandbox.Manifest(), Json)!;
        var parts = path.Split('.');
        // Walks every segment but the last: for "server.port" the section is manifest["server"],
        // while a one-segment path such as "mods" leaves the root as the section.
        var section = parts[..^1].Aggregate(manifest, (node, part) => node[part]!);
        // JsonNode.Parse("null") yields a null node, so the last row sets bundledMods to JSON
        // null.
        section[parts[^1]] = JsonNode.Parse(value);

        // Assert.Throws passes only when the thrown exception is exactly InvalidDataException, not
        // a subclass.
        var exception = Assert.Throws<InvalidDataException>(
            () => ManifestValidator.Validate(manifest.Deserialize<LauncherManifest>(Json)!));

        Assert.Equal(message, exception.Message);
    }

    [Fact]
    public void Vdf_parser_reads_nested_objects_comments_escapes_and_bare_tokens_and_rejects_broken_files()
    {
        // The raw string literal drops the shared indentation; within it, \" and \\ and \n reach
        // the parser as backslash sequences.
        var root = VdfParser.Parse("""
            // comment before the root
            "AppState"
            {
                "name"  "say \"hi\" C:\\Games\\DayZ a\nb" // trailing comment
                Bare{ "key" "value" }
            }
            """);

        // Asking for "appstate" when the key is "AppState" shows that object keys match
        // case-insensitively.
        var state = root.GetObject("appstate")!;
        // The expected text shows that \" and \\ are unescaped, while \n stays a backslash
        // followed by n.
        Assert.Equal("say \"hi\" C:\\Games\\DayZ a\\nb", state.GetString("name"));
        // Bare is unquoted and followed directly by {, so an unquoted token ends at the brace.
        Assert.Equal("value", state.GetObject("Bare")!.GetString("key"));
        // The four malformed inputs are an object left open, an unterminated quoted string, a key
        // followed by } with no value, and a stray } after a complete pair.
        Assert.Equal("VDF-файл неожиданно закончился.", Assert.Throws<InvalidDataException>(() => VdfParser.Parse("\"a\" {")).Message);
        Assert.Equal("Незакрытая строка в VDF-файле.", Assert.Throws<InvalidDataException>(() => VdfParser.Parse("\"a\" \"b")).Message);
        Assert.Equal("У ключа VDF 'a' отсутствует значение.", Assert.Throws<InvalidDataException>(() => VdfParser.Parse("\"x\" { \"a\" }")).Message);
        Assert.Equal("Лишняя закрывающая скобка в VDF-файле.", Assert.Throws<InvalidDataException>(() => VdfParser.Parse("\"a\" \"b\" }")).Message);
    }

    [Fact]
    public async Task Remote_client_refuses_plain_http_off_loopback_and_keeps_the_sections_that_loaded()
    {
        using var sandbox = new Sandbox();
        using var client = new RemoteProjectClient();
        // A plain http URL on a non-loopback host fails both status and update with the HTTPS
        // message and leaves news empty, before any server exists.
        var insecure = await client.LoadAsync("http://example.com/api");
        Assert.Equal("DayZ Link API должен использовать HTTPS.", insecure.ServerStatus.Error);
        Assert.Equal("DayZ Link API должен использовать HTTPS.", insecure.Update.Error);
        Assert.False(insecure.ServerStatus.Available || insecure.Update.CheckAvailable);
        Assert.Empty(insecure.News);

        // Only the status and news files are written, so the update section has nothing to load.
        sandbox.WriteApi("v1/server/status", new { online = true, players = 3 });
        sandbox.WriteApi("v1/news", new[] { new { title = "Новость", summary = "Текст" } });
        await using var api = await ApiServer.StartAsync(sandbox.ApiFolder);
        // The same client now loads over plain http from the local server on loopback; status and
        // news arrive while the update check reports its own unavailable message.
        var partial = await client.LoadAsync(api.HttpUrl);

        Assert.True(partial.ServerStatus is { Available: true, Online: true, Players: 3 });
        Assert.Equal("Новость", Assert.Single(partial.News).Title);
        Assert.False(partial.Update.CheckAvailable);
        Assert.Equal("Проверка обновлений временно недоступна.", partial.Update.Error);
    }
}
