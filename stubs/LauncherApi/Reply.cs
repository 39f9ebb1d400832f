// Stand-in for the game's API server, used to run the launcher and its tests locally.
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Unicode;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LauncherApi;

/// <summary>
/// Writes answers. Every answer sets Content-Length; the caller closes the response.
/// </summary>
internal static class Reply
{
    private static readonly Regex RangeHeader = new(@"^bytes=(\d+)-(\d*)$");

    // Cyrillic stays readable in the answers instead of \u escapes.
    private static readonly JsonSerializerOptions JsonOptions = new() { Encoder = JavaScriptEncoder.Create(UnicodeRanges.All) };

    public static void Status(HttpListenerResponse response, int status) =>
        Bytes(response, status, [], "text/plain");

    public static void Json(HttpListenerResponse response, int status, object body) =>
        Bytes(response, status, JsonSerializer.SerializeToUtf8Bytes(body, JsonOptions), "application/json; charset=utf-8");

    public static void Html(HttpListenerResponse response, int status, string text) =>
        Bytes(response, status, Encoding.UTF8.GetBytes(
            $"<!doctype html><meta charset=\"utf-8\"><title>TelneBex</title><p>{WebUtility.HtmlEncode(text)}</p>"),
            "text/html; charset=utf-8");

    public static void Bytes(HttpListenerResponse response, int status, byte[] body, string contentType)
    {
        response.StatusCode = status;
        response.ContentType = contentType;
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body);
    }

    /// <summary>
    /// A seekable body honouring "Range: bytes=N-" and "bytes=A-B": 206 with that slice, 416 when
    /// the start lies past the end, 200 with everything when there is no usable Range.
    /// </summary>
    public static async Task RangedAsync(HttpListenerRequest request, HttpListenerResponse response,
        Stream body, string contentType)
    {
        var length = body.Length;
        var match = RangeHeader.Match(request.Headers["Range"] ?? "");
        long from = 0, to = length - 1;
        if (match.Success)
        {
            from = long.Parse(match.Groups[1].Value);
            if (match.Groups[2].Value.Length > 0)
                to = Math.Min(long.Parse(match.Groups[2].Value), length - 1);
        }

        if (match.Success && from >= length)
        {
            response.AddHeader("Content-Range", $"bytes */{length}");
            Status(response, 416);
            return;
        }

        // "bytes=5-2" is not a valid range and is ignored, as HTTP says.
        var partial = match.Success && to >= from;
        if (!partial)
            (from, to) = (0, length - 1);

        response.StatusCode = partial ? 206 : 200;
        response.ContentType = contentType;
        response.AddHeader("Accept-Ranges", "bytes");
        if (partial)
            response.AddHeader("Content-Range", $"bytes {from}-{to}/{length}");
        response.ContentLength64 = to - from + 1;

        body.Position = from;
        var left = to - from + 1;
        var buffer = new byte[64 * 1024];
        while (left > 0)
        {
            var read = await body.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, left)));
            if (read <= 0)
                break;
            await response.OutputStream.WriteAsync(buffer.AsMemory(0, read));
            left -= read;
        }
    }
}
