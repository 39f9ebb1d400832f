using System.Net;
using System.Net.Http.Headers;

namespace TelneBex.Infrastructure;

/// <summary>
/// 429 handling shared by every request: detection, Retry-After parsing and the wait budgets.
/// </summary>
public static class RateLimit
{
    /// <summary>Total time one request may spend waiting on 429 answers.</summary>
    public static readonly TimeSpan REQUEST_BUDGET = TimeSpan.FromSeconds(30);

    /// <summary>Total time one whole install, update or verify may spend waiting on 429 answers.</summary>
    public static readonly TimeSpan OPERATION_BUDGET = TimeSpan.FromMinutes(5);

    public static bool Is(HttpResponseMessage response) =>
        response.StatusCode == HttpStatusCode.TooManyRequests;

    public static void ThrowIfLimited(HttpResponseMessage response)
    {
        if (Is(response))
            throw new RateLimitedException(ParseRetryAfter(response.Headers.RetryAfter, DateTimeOffset.UtcNow));
    }

    /// <summary>
    /// Retry-After as a delta, or as a date less now (never negative); null when absent.
    /// </summary>
    public static TimeSpan? ParseRetryAfter(RetryConditionHeaderValue? header, DateTimeOffset now)
    {
        if (header?.Delta is TimeSpan delta)
            return delta;
        if (header?.Date is DateTimeOffset date)
            return date > now ? date - now : TimeSpan.Zero;
        return null;
    }
}
