/*
 * Fetches avatar images by hash, serving them from a disk cache and falling back to an HTTP
 * download that is then written back to the cache. GetAsync drives the flow: it checks the hash,
 * then tries ReadCacheAsync, then DownloadAsync, then WriteCache. Both paths share IsValid, so a
 * cached file that fails it counts as a miss and is replaced by the next good download. Disk
 * errors, network faults and the timeout are logged and turned into a null result.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using AlriNo.Identity;
using TelneBex.Application.Abstractions;

namespace TelneBex.Infrastructure;

public sealed class AvatarService : IAvatarService
{
    public static readonly string CACHE_DIR = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TelneBex", "Cache", "Avatars");

    private const string AVATAR_ENDPOINT_FORMAT = "media/avatars/{0}_l.jpg";
    private const string FILE_NAME_FORMAT = "{0}_l.jpg";

    private static readonly TimeSpan TIMEOUT = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Size cap used by the Content-Length check, the streaming loop and IsValid: 300 * 1024 =
    /// 307200 bytes.
    /// </summary>
    private const int MAX_BYTES = 300 * 1024;

    private readonly IApiClient _api;
    private readonly IAppLogger _logger;
    private readonly HttpClient _http;
    private readonly string _cacheDir;

    public AvatarService(IApiClient api, IAppLogger logger)
        : this(api, logger, new HttpClient(), CACHE_DIR) { }

    /// <summary>
    /// Takes the HTTP client and cache directory from the caller; the public constructor passes a
    /// new HttpClient and CACHE_DIR.
    /// </summary>
    internal AvatarService(IApiClient api, IAppLogger logger, HttpClient http, string cacheDir)
    {
        _api = api;
        _logger = logger;
        _http = http;
        _cacheDir = cacheDir;
    }

    public async Task<byte[]> GetAsync(string hash, CancellationToken ct = default)
    {
        // The hash becomes part of both a file name and a URL path, so anything
        // GameCertificate.IsAvatarHash rejects yields null before either is built.
        if (hash == null || !GameCertificate.IsAvatarHash(hash))
            return null;

        var file = Path.Combine(_cacheDir, string.Format(FILE_NAME_FORMAT, hash));

        var cached = await ReadCacheAsync(file, ct);
        if (cached != null)
            return cached;

        var downloaded = await DownloadAsync(hash, ct);
        if (downloaded != null)
            WriteCache(file, downloaded);
        return downloaded;
    }

    private async Task<byte[]> ReadCacheAsync(string file, CancellationToken ct)
    {
        try
        {
            if (!File.Exists(file))
                return null;
            var data = await File.ReadAllBytesAsync(file, ct);
            return IsValid(data) ? data : null;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            _logger.LogException("Avatar.ReadCache", ex);
            return null;
        }
    }

    private async Task<byte[]> DownloadAsync(string hash, CancellationToken ct)
    {
        // The linked source fires on either the caller's token or the 5 s timeout; the catch
        // filter below tells the two apart.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(TIMEOUT);

        var url = _api.UrlBuild(string.Format(AVATAR_ENDPOINT_FORMAT, hash), null);
        try
        {
            using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            if (!response.IsSuccessStatusCode)
            {
                _logger.Log("Avatar", $"{(int)response.StatusCode} на {url}");
                return null;
            }

            // Rejects the response early when the server announces more than the cap; a missing
            // length (null) skips this check and leaves the limit to the read loop.
            if (response.Content.Headers.ContentLength is > MAX_BYTES)
            {
                _logger.Log("Avatar", $"ответ {response.Content.Headers.ContentLength} байт больше лимита {MAX_BYTES}");
                return null;
            }

            using var source = await response.Content.ReadAsStreamAsync(cts.Token);
            using var buffer = new MemoryStream();
            var chunk = new byte[16 * 1024];
            int read;
            while ((read = await source.ReadAsync(chunk, cts.Token)) > 0)
            {
                buffer.Write(chunk, 0, read);
                // The size is counted while streaming, so an absent or understated Content-Length
                // can push the buffer at most one 16 KB chunk past the cap before the method
                // returns.
                if (buffer.Length > MAX_BYTES)
                {
                    _logger.Log("Avatar", $"ответ больше лимита {MAX_BYTES} байт");
                    return null;
                }
            }

            var data = buffer.ToArray();
            if (!IsValid(data))
            {
                _logger.Log("Avatar", $"ответ не JPEG ({data.Length} байт)");
                return null;
            }
            return data;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached only on the timeout, because caller cancellation fails the filter and
            // propagates out of GetAsync.
            _logger.Log("Avatar", $"таймаут {TIMEOUT.TotalSeconds:0} с на {url}");
            return null;
        }
        catch (HttpRequestException ex)
        {
            _logger.Log("Avatar", "нет связи: " + ex.Message);
            return null;
        }
    }

    private void WriteCache(string file, byte[] data)
    {
        // Each call gets a unique temp name and then a replacing move, so a reader never sees a
        // half-written file and concurrent writes of the same hash never share a temp file.
        var temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(_cacheDir);
            File.WriteAllBytes(temp, data);
            File.Move(temp, file, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            _logger.LogException("Avatar.WriteCache", ex);
            try { File.Delete(temp); } catch { }
        }
    }

    /// <summary>
    /// Checks the size bounds and that the first three bytes form the JPEG start the download log
    /// refers to; an empty array fails on length.
    /// </summary>
    internal static bool IsValid(byte[] data) =>
        data.Length >= 3 && data.Length <= MAX_BYTES
        && data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF;
}
