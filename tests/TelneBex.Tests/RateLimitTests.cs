/*
 * Tests the rate-limit handling. RateLimitBudget either retries or rethrows a
 * RateLimitedException, depending on whether the wait fits its budget. RateLimit reads Retry-After
 * headers and turns 429 responses into that exception. MirrorFailure tells connection faults apart
 * from other failures.
 */
using System.Net;
using System.Net.Http.Headers;
using TelneBex.Infrastructure;
using Xunit;

namespace TelneBex.Tests;

public class RateLimitTests
{
    [Fact]
    public async Task Budget_RetriesAfter429UntilSuccess()
    {
        var calls = 0;
        var log = new List<string>();
        var budget = new RateLimitBudget(TimeSpan.FromSeconds(5));

        // The first call throws with a zero wait, so the budget waits and calls again. The second
        // call returns 42, and the single wait leaves exactly one log line.
        var result = await budget.RunAsync(() =>
            ++calls == 1 ? throw new RateLimitedException(TimeSpan.Zero) : Task.FromResult(42), log.Add);

        Assert.Equal(42, result);
        Assert.Equal(2, calls);
        Assert.Single(log);
    }

    [Fact]
    public async Task Budget_RethrowsWhenTheWaitWouldExceedIt()
    {
        var budget = new RateLimitBudget(TimeSpan.FromSeconds(1));
        var limited = new RateLimitedException(TimeSpan.FromSeconds(5));

        // The 5-second Retry-After is longer than the 1-second budget, so WaitAsync rethrows the
        // same exception instance instead of waiting.
        var thrown = await Assert.ThrowsAsync<RateLimitedException>(() => budget.WaitAsync(limited, _ => { }));

        Assert.Same(limited, thrown);
    }

    [Fact]
    public void ParseRetryAfter_DeltaDateOrNone()
    {
        var now = new DateTimeOffset(2026, 12, 14, 12, 0, 0, TimeSpan.Zero);

        // A delta is returned as is. A date is measured from now, so 30 s ahead gives 30 s. A date
        // already past gives zero rather than a negative span, and no header gives null.
        Assert.Equal(TimeSpan.FromSeconds(7),
            RateLimit.ParseRetryAfter(new RetryConditionHeaderValue(TimeSpan.FromSeconds(7)), now));
        Assert.Equal(TimeSpan.FromSeconds(30),
            RateLimit.ParseRetryAfter(new RetryConditionHeaderValue(now.AddSeconds(30)), now));
        Assert.Equal(TimeSpan.Zero,
            RateLimit.ParseRetryAfter(new RetryConditionHeaderValue(now.AddSeconds(-30)), now));
        Assert.Null(RateLimit.ParseRetryAfter(null, now));
    }

    [Fact]
    public void ThrowIfLimited_CarriesRetryAfter()
    {
        using var response = new HttpResponseMessage(HttpStatusCode.TooManyRequests);
        response.Headers.RetryAfter = new RetryConditionHeaderValue(TimeSpan.FromSeconds(3));

        var ex = Assert.Throws<RateLimitedException>(() => RateLimit.ThrowIfLimited(response));

        Assert.Equal(TimeSpan.FromSeconds(3), ex.RetryAfter);
    }

    [Fact]
    public void MirrorFailure_PointsAtTheMirrorOnlyForConnectionFaults()
    {
        // Refused connections, stalled downloads and IO errors wrapping a timeout all count as
        // mirror faults.
        Assert.True(MirrorFailure.Looks(new HttpRequestException("refused")));
        Assert.True(MirrorFailure.Looks(new DownloadStalledException("stalled")));
        Assert.True(MirrorFailure.Looks(new IOException("wrapped", new TimeoutException())));

        // Null, rate limits (as RateLimitedException or as an HttpRequestException carrying 429)
        // and a checksum mismatch do not count as mirror faults.
        Assert.False(MirrorFailure.Looks(null));
        Assert.False(MirrorFailure.Looks(new RateLimitedException(null)));
        Assert.False(MirrorFailure.Looks(new HttpRequestException("429", null, HttpStatusCode.TooManyRequests)));
        Assert.False(MirrorFailure.Looks(new IOException("SHA256 mismatch")));
    }
}
