// Stand-in for the game's API server, used to run the launcher and its tests locally.
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace LauncherApi;

/// <summary>
/// The launcher's API on an HttpListener prefix. Every answer is computed from DATA_DIR, read on
/// each request, so the folder may be rewritten between requests.
/// </summary>
public sealed class LauncherApiServer : IDisposable
{
    private static readonly Regex AvatarPath = new("^media/avatars/([0-9a-f]{32})_l\\.jpg$");

    private readonly HttpListener _listener = new();
    private readonly DeviceLogin _login = new();
    private readonly string _prefixPath;

    /// <param name="dataDir">Folder with r2/, edge/, news.json, account.json, avatars/, launcher.json.</param>
    /// <param name="prefix">HttpListener prefix such as http://127.0.0.1:5080/.</param>
    public LauncherApiServer(string dataDir, string prefix)
    {
        DataDir = Path.GetFullPath(dataDir);
        Prefix = prefix.EndsWith('/') ? prefix : prefix + "/";
        _prefixPath = new Uri(Prefix.Replace("://+", "://localhost").Replace("://*", "://localhost")).AbsolutePath;
        _listener.Prefixes.Add(Prefix);
    }

    public string DataDir { get; }

    public string Prefix { get; }

    public void Start()
    {
        _listener.Start();
        _ = AcceptAsync();
        Console.WriteLine($"Сервер слушает {Prefix}, данные: {DataDir}");
    }

    public void Stop()
    {
        if (_listener.IsListening)
            _listener.Stop();
    }

    public void Dispose()
    {
        Stop();
        _listener.Close();
        _login.Dispose();
    }

    private async Task AcceptAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        var note = "";
        try
        {
            await RouteAsync(request, response);
        }
        catch (Exception ex)
        {
            note = " — ошибка: " + ex.Message;
            try { Reply.Status(response, 500); } catch { /* ответ уже начат */ }
        }
        finally
        {
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} {request.HttpMethod} {request.Url?.PathAndQuery}" +
                              $"{(request.Headers["Range"] is { } range ? " [" + range + "]" : "")}" +
                              $" → {response.StatusCode}, {response.ContentLength64} байт{note}");
            try { response.Close(); } catch { /* клиент ушёл */ }
        }
    }

    private async Task RouteAsync(HttpListenerRequest request, HttpListenerResponse response)
    {
        var url = request.Url!;
        var path = url.AbsolutePath.StartsWith(_prefixPath, StringComparison.Ordinal)
            ? Uri.UnescapeDataString(url.AbsolutePath[_prefixPath.Length..])
            : "";
        var query = ParseQuery(url.Query);

        switch (request.HttpMethod, path)
        {
            case ("GET", "status"):
                Reply.Status(response, 200);
                return;
            case ("GET", "GetGameConfig"):
                GameConfig(response);
                return;
            case ("GET", "GetLauncherConfig"):
                LauncherConfig(response);
                return;
            case ("GET", "files/GetGame"):
                await GetGameAsync(request, response, query);
                return;
            case ("GET", "news/GetNews"):
                News(response, query);
                return;
            case ("POST", "Game/Auth/Start"):
                var (startStatus, started) = _login.Start(await ReadJsonAsync(request),
                    url.GetLeftPart(UriPartial.Authority) + _prefixPath + "activate");
                Reply.Json(response, startStatus, started);
                return;
            case ("POST", "Game/Auth/Poll"):
                var (pollStatus, polled) = _login.Poll(await ReadJsonAsync(request), DataDir);
                Reply.Json(response, pollStatus, polled);
                return;
            case ("GET", "activate"):
                var (pageStatus, page) = _login.Activate(query.GetValueOrDefault("code"), query.GetValueOrDefault("deny") == "1");
                Reply.Html(response, pageStatus, page);
                return;
        }

        var avatar = AvatarPath.Match(path);
        var avatarFile = Path.Combine(DataDir, "avatars", avatar.Groups[1].Value + "_l.jpg");
        if (request.HttpMethod == "GET" && avatar.Success && File.Exists(avatarFile))
        {
            Reply.Bytes(response, 200, await File.ReadAllBytesAsync(avatarFile), "image/jpeg");
            return;
        }

        Reply.Status(response, 404);
    }

    /// <summary>Version and zip size (whole MB, rounded up) of the first mirror holding the game.</summary>
    private void GameConfig(HttpListenerResponse response)
    {
        foreach (var alt in new[] { false, true })
        {
            var mirror = GameMirror.Folder(DataDir, alt);
            if (GameMirror.ReadVersion(mirror) is not { } version)
                continue;
            var megabytes = (GameMirror.Zip(mirror).LongLength + (1 << 20) - 1) >> 20;
            Reply.Json(response, 200, new { version, weight = megabytes.ToString() });
            return;
        }
        Reply.Status(response, 404);
    }

    private void LauncherConfig(HttpListenerResponse response)
    {
        var file = Path.Combine(DataDir, "launcher.json");
        if (!File.Exists(file))
        {
            Reply.Status(response, 404);
            return;
        }
        var config = JsonNode.Parse(File.ReadAllText(file))!;
        Reply.Json(response, 200, new { version = (string?)config["version"] });
    }

    /// <summary>
    /// No path: the zip of RustX/. Manifest.txt: the hash list. AlriNo.exe: the launcher file.
    /// Anything else: that file of RustX/.
    /// </summary>
    private async Task GetGameAsync(HttpListenerRequest request, HttpListenerResponse response,
        Dictionary<string, string> query)
    {
        if (!bool.TryParse(query.GetValueOrDefault("alt"), out var alt))
        {
            Reply.Json(response, 400, new { error = "alt" });
            return;
        }

        var mirror = GameMirror.Folder(DataDir, alt);
        var path = query.GetValueOrDefault("path");
        var gameDir = GameMirror.GameDir(mirror);
        if (path == GameMirror.LauncherFile)
        {
            await FileAsync(request, response, Path.Combine(mirror, GameMirror.LauncherFile));
        }
        else if (!Directory.Exists(gameDir))
        {
            Reply.Status(response, 404);
        }
        else if (path == null)
        {
            using var zip = new MemoryStream(GameMirror.Zip(mirror));
            await Reply.RangedAsync(request, response, zip, "application/zip");
        }
        else if (path == "Manifest.txt")
        {
            Reply.Bytes(response, 200, System.Text.Encoding.UTF8.GetBytes(GameMirror.Manifest(mirror)),
                "text/plain; charset=utf-8");
        }
        else if (GameMirror.GameFile(mirror, path) is { } file)
        {
            await FileAsync(request, response, file);
        }
        else
        {
            Reply.Json(response, 400, new { error = "path" });
        }
    }

    private static async Task FileAsync(HttpListenerRequest request, HttpListenerResponse response, string file)
    {
        if (!File.Exists(file))
        {
            Reply.Status(response, 404);
            return;
        }
        // Sharing delete and write lets tests rewrite DATA_DIR while an answer is still going out.
        await using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        await Reply.RangedAsync(request, response, stream, "application/octet-stream");
    }

    /// <summary>Items of one type from DATA_DIR/news.json, offset skipped, limit taken.</summary>
    private void News(HttpListenerResponse response, Dictionary<string, string> query)
    {
        var type = query.GetValueOrDefault("type");
        var offset = 0;
        var limit = int.MaxValue;
        if (type is not ("post" or "media") ||
            (query.TryGetValue("offset", out var o) && (!int.TryParse(o, out offset) || offset < 0)) ||
            (query.TryGetValue("limit", out var l) && (!int.TryParse(l, out limit) || limit < 0)))
        {
            Reply.Json(response, 400, new { error = "query" });
            return;
        }

        var file = Path.Combine(DataDir, "news.json");
        var all = File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file))!.AsArray() : [];
        var page = all
            .Where(n => (string?)n!["type"] == type)
            .Skip(offset)
            .Take(limit)
            .Select(n => new
            {
                id = (int)n!["id"]!,
                date = (string?)n["date"],
                header = (string?)n["header"],
                content = (string?)n["content"]
            })
            .ToList();
        Reply.Json(response, 200, page);
    }

    /// <summary>Keys compared case-sensitively, values unescaped.</summary>
    private static Dictionary<string, string> ParseQuery(string query)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            var key = Uri.UnescapeDataString(eq < 0 ? pair : pair[..eq]);
            result[key] = eq < 0 ? "" : Uri.UnescapeDataString(pair[(eq + 1)..].Replace('+', ' '));
        }
        return result;
    }

    private static async Task<JsonElement> ReadJsonAsync(HttpListenerRequest request)
    {
        using var reader = new StreamReader(request.InputStream, request.ContentEncoding);
        try
        {
            using var doc = JsonDocument.Parse(await reader.ReadToEndAsync());
            return doc.RootElement.Clone();
        }
        catch (JsonException)
        {
            return default;
        }
    }
}
