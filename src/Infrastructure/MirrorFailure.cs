using System.Net;

namespace TelneBex.Infrastructure;

/// <summary>
/// Tells a failure of the download mirror (no connection, stalled stream, timeout) from the rest.
/// </summary>
public static class MirrorFailure
{
    public static bool Looks(Exception? ex)
    {
        for (var e = ex; e != null; e = e.InnerException)
        {
            // 429 means the server is alive and asks to wait, not that the mirror is down.
            if (e is RateLimitedException ||
                e is HttpRequestException { StatusCode: HttpStatusCode.TooManyRequests })
                return false;
            if (e is HttpRequestException or DownloadStalledException or TimeoutException or TaskCanceledException)
                return true;
        }
        return false;
    }
}
