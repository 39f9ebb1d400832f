namespace TelneBex.Infrastructure;

/// <summary>The server answered 429; RetryAfter is its Retry-After, when it gave one.</summary>
public sealed class RateLimitedException : Exception
{
    public RateLimitedException(TimeSpan? retryAfter)
        : base(retryAfter is TimeSpan wait
            ? $"Сервер ограничил запросы (429), повтор через {wait.TotalSeconds:0} с"
            : "Сервер ограничил запросы (429)")
    {
        RetryAfter = retryAfter;
    }

    public TimeSpan? RetryAfter { get; }
}
