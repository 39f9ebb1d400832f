namespace TelneBex.Infrastructure;

/// <summary>
/// Time that one request or operation may spend waiting on 429 answers. Each wait is the server's
/// Retry-After, or a default back-off that doubles until a success resets it.
/// </summary>
public sealed class RateLimitBudget
{
    private static readonly TimeSpan INITIAL_BACKOFF = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan MAX_BACKOFF = TimeSpan.FromSeconds(30);

    private readonly TimeSpan _budget;
    private TimeSpan _spent = TimeSpan.Zero;
    private TimeSpan _backoff = INITIAL_BACKOFF;

    public RateLimitBudget(TimeSpan budget)
    {
        _budget = budget;
    }

    /// <summary>
    /// Waits before the next try, or rethrows e when the wait would go past the budget.
    /// </summary>
    public async Task WaitAsync(RateLimitedException e, Action<string> log)
    {
        var wait = e.RetryAfter ?? _backoff;
        if (e.RetryAfter == null)
            _backoff = TimeSpan.FromTicks(Math.Min(_backoff.Ticks * 2, MAX_BACKOFF.Ticks));

        if (_spent + wait > _budget)
        {
            log($"429: бюджет ожидания {_budget.TotalSeconds:0} с исчерпан, сдаюсь");
            throw e;
        }

        _spent += wait;
        log($"429: жду {wait.TotalSeconds:0.#} с (потрачено {_spent.TotalSeconds:0.#} из {_budget.TotalSeconds:0} с)");
        await Task.Delay(wait);
    }

    public void OnSuccess()
    {
        _backoff = INITIAL_BACKOFF;
    }

    public async Task<T> RunAsync<T>(Func<Task<T>> op, Action<string> log)
    {
        while (true)
        {
            try
            {
                var result = await op();
                OnSuccess();
                return result;
            }
            catch (RateLimitedException e)
            {
                await WaitAsync(e, log);
            }
        }
    }
}
