/*
 * Wraps the launcher's HTTP access with two clients that both attach the auth token. The small
 * client has a 30-second timeout and serves API calls, pings and probes; the big one has no
 * overall timeout and serves downloads. The constructor starts picking an API base and, once that
 * finishes, picks a storage mirror from configuration or by a timed partial download, keeping the
 * result in UseAlt. UrlBuild reads the chosen base for every request, and Ping consumes the
 * startup selection once before running fresh ones. GetAsync and GetBytesAsync run each single
 * attempt through a rate-limit budget.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using TelneBex.Application.Abstractions;
using System.Text.Json;
using TelneBex.Domain;

namespace TelneBex.Infrastructure;

public sealed class ApiClient : IApiClient
{
    /// <summary>
    /// 262144 bytes is 256 KB, the size of the Range the mirror probe asks for and reads.
    /// </summary>
    private const int PROBE_BYTES = 262144;

    /// <summary>
    /// Covers the probe's headers and body together; once it runs out, the probe counts as failed.
    /// </summary>
    private static readonly TimeSpan PROBE_BUDGET = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Read once when the type is initialised. With a single entry, the selection loop has one base
    /// to try, and if it fails that base stays in use.
    /// </summary>
    private static readonly string[] API_BASES = new[]
    {
        Environment.GetEnvironmentVariable("TELNEBEX_API_BASE") ?? "https://api.launcher.example"
    };

    private readonly IAppLogger _logger;
    private readonly IConfigService _config;
    private readonly Task _storageInitTask;

    public HttpClient ClientBig
    {
        get;
    }

    public HttpClient ClientLittle
    {
        get;
    }

    public bool UseAlt { get; private set; }

    /// <summary>
    /// Volatile because base selection writes it after an await, while UrlBuild reads it from any
    /// caller's thread.
    /// </summary>
    private volatile string _apiBase = API_BASES[0];

    /// <summary>
    /// Holds the constructor's selection task until the first Ping swaps it out for null.
    /// </summary>
    private Task<bool>? _startupBaseSelect;

    private void Log(string message)
    {
        _logger.Log("API", message);
    }

    private static string Truncate(string? s, int max)
    {
        if (string.IsNullOrEmpty(s)) return s!;
        // A 500-character body with max 300 becomes its first 300 characters followed by …(+200).
        return s.Length <= max ? s : s.Substring(0, max) + $"…(+{s.Length - max})";
    }

    public ApiClient(IAppLogger logger, IAuthTokenProvider authTokenProvider, IConfigService config)
    {
        _logger = logger;
        _config = config;
        // ClientLittle must be assigned before SelectApiBaseAsync starts below, because the ping
        // uses it.
        ClientLittle = new HttpClient(new AuthHeaderHandler(authTokenProvider)
        {
            InnerHandler = new HttpClientHandler()
        })
        {
            Timeout = TimeSpan.FromSeconds(30)
        };
            ClientLittle.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64)");
            ClientLittle.DefaultRequestHeaders.Accept.ParseAdd("*/*");
            ClientLittle.DefaultRequestHeaders.ConnectionClose = false;

            // Each client gets its own handler chain, and both attach the token on every request.
            ClientBig = new HttpClient(new AuthHeaderHandler(authTokenProvider)
        {
            InnerHandler = new HttpClientHandler()
        })
        {
            // Таймаут не режет долгую закачку.
            Timeout = Timeout.InfiniteTimeSpan
        };
            ClientBig.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64)");
            ClientBig.DefaultRequestHeaders.Accept.ParseAdd("*/*");
            ClientBig.DefaultRequestHeaders.ConnectionClose = false;

            // Base selection starts first and the storage task awaits it, so the probe URL is
            // built from the selected base rather than the initial one.
            _startupBaseSelect = SelectApiBaseAsync();
            _storageInitTask = InitializeStorageAsync(_startupBaseSelect);
        }

        public string UrlBuild(string endPoint, List<UrlArgument>? arguments = null)
        {
            if (string.IsNullOrWhiteSpace(endPoint))
                throw new ArgumentException("Endpoint cannot be null or empty.", nameof(endPoint));

            var full = JoinUrl(_apiBase, endPoint);

            if (arguments != null && arguments.Any())
            {
                // Only values are escaped and keys are used as given. The pairs path=AlriNo.exe
                // and alt=false produce ...?path=AlriNo.exe&alt=false.
                var query = string.Join("&", arguments.Select(a =>
                    a.Key + "=" + Uri.EscapeDataString(a.Value)));
                full = full + "?" + query;
            }

            return full;
        }

        // Склейка базы и пути без двойных и пропавших слешей на стыке.
        internal static string JoinUrl(string baseUrl, string endPoint)
        {
            return baseUrl.TrimEnd('/') + "/" + endPoint.TrimStart('/');
        }

        // Первый Ping забирает стартовый выбор базы, следующие выбирают заново.
        public async Task<bool> Ping()
        {
            // Exchange makes the take atomic, so only one caller, even among concurrent ones,
            // awaits the startup task; the others run a new selection.
            var prefetch = Interlocked.Exchange(ref _startupBaseSelect, null);
            return prefetch != null ? await prefetch : await SelectApiBaseAsync();
        }

        /// <summary>
        /// Tries bases in order and keeps the first whose status endpoint answers with success or
        /// 429. Failures and exceptions move on to the next base; if none answers, the current base
        /// stays and false is returned.
        /// </summary>
        private async Task<bool> SelectApiBaseAsync()
        {
            foreach (var baseUrl in API_BASES)
            {
                var pingUrl = JoinUrl(baseUrl, "status");
                try
                {
                    Log("PING: " + pingUrl);

                    using var response = await ClientLittle.GetAsync(pingUrl);

                    Log($"PING RESPONSE: {response.StatusCode}");

                    // Ping проверяет доступность базы: 429 тоже значит, что сервер жив.
                    if (!response.IsSuccessStatusCode && !RateLimit.Is(response))
                    {
                        continue;
                    }

                    if (_apiBase != baseUrl)
                    {
                        Log("API: переключаюсь на " + baseUrl);
                    }

                    _apiBase = baseUrl;
                    return true;
                }
                catch (Exception ex)
                {
                    Log($"PING ERROR: {ex}");
                }
            }

            return false;
        }

        public Task<T> GetAsync<T>(string endPoint, List<UrlArgument>? arguments = null)
        {
            // A new budget is made on each call, so no budget state is shared between requests.
            var budget = new RateLimitBudget(RateLimit.REQUEST_BUDGET);
            return budget.RunAsync(() => GetOnceAsync<T>(endPoint, arguments), Log);
        }

        private async Task<T> GetOnceAsync<T>(string endPoint, List<UrlArgument>? arguments)
        {
            var url = UrlBuild(endPoint, arguments);
            try
            {
                Log("GET: " + url);

                using var response = await ClientLittle.GetAsync(url);

                // The body is read before any status check, so error responses are logged with
                // their content too.
                var content = await response.Content.ReadAsStringAsync();

                Log($"GET RESPONSE: {response.StatusCode}, Content: {Truncate(content, 300)}");

                // The rate-limit check runs before the generic status check. The filter below lets
                // RateLimitedException pass without the error log; other errors are logged and
                // rethrown unchanged.
                RateLimit.ThrowIfLimited(response);
                response.EnsureSuccessStatusCode();

                // Case-insensitive matching lets a camelCase body fill PascalCase properties; a
                // new options object is created on every call.
                return JsonSerializer.Deserialize<T>(content,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
            }
            catch (Exception ex) when (ex is not RateLimitedException)
            {
                Log($"GET ERROR: {ex}");
                throw;
            }
        }

        public Task<byte[]> GetBytesAsync(string endPoint, List<UrlArgument>? arguments = null)
        {
            var budget = new RateLimitBudget(RateLimit.REQUEST_BUDGET);
            return budget.RunAsync(() => GetBytesOnceAsync(endPoint, arguments), Log);
        }

        private async Task<byte[]> GetBytesOnceAsync(string endPoint,
            List<UrlArgument>? arguments)
        {
            var url = UrlBuild(endPoint, arguments);
            try
            {
                Log("GET BYTES: " + url);

                // ResponseHeadersRead returns once headers arrive, so the status is checked before
                // any body bytes are pulled. Because the big client has no overall timeout, stalls
                // are caught only by the copy's idle timeout.
                using var response = await ClientBig.GetAsync(url,
                    HttpCompletionOption.ResponseHeadersRead);

                RateLimit.ThrowIfLimited(response);
                response.EnsureSuccessStatusCode();

                // Копируем потоком с таймаутом простоя; байты собираются в памяти.
                using var source = await response.Content.ReadAsStreamAsync();
                using var buffer = new MemoryStream();
                await DownloadStreaming.CopyWithIdleTimeoutAsync(source, buffer);
                // ToArray copies the buffer, so a download briefly needs about twice its size in
                // memory.
                var data = buffer.ToArray();
                Log($"GET BYTES SUCCESS: {data.Length} bytes");
                return data;
            }
            catch (Exception ex) when (ex is not RateLimitedException)
            {
                Log($"GET BYTES ERROR: {ex}");
                throw;
            }
        }

        /// <summary>
        /// R2 and Alt set the flag directly, case-insensitively and without probing. Any other mode
        /// reruns the storage setup, which decides from the configured MirrorMode rather than from
        /// this argument.
        /// </summary>
        public async Task ApplyMirrorAsync(string mode)
        {
            if (string.Equals(mode, "R2", StringComparison.OrdinalIgnoreCase))
            {
                UseAlt = false;
                Log("Зеркало вручную: R2 (Cloudflare)");
            }
            else if (string.Equals(mode, "Alt", StringComparison.OrdinalIgnoreCase))
            {
                UseAlt = true;
                Log("Зеркало вручную: Edge");
            }
            else
            {
                await InitializeStorageAsync();
            }
        }

        private async Task InitializeStorageAsync(Task? apiBaseSelect = null)
        {
            if (apiBaseSelect != null)
            {
                await apiBaseSelect;
            }

            var mode = _config.MirrorMode;
            if (string.Equals(mode, "R2", StringComparison.OrdinalIgnoreCase))
            {
                UseAlt = false;
                Log("Зеркало: R2 (Cloudflare), выбрано вручную");
                return;
            }
            if (string.Equals(mode, "Alt", StringComparison.OrdinalIgnoreCase))
            {
                UseAlt = true;
                Log("Зеркало: Edge, выбрано вручную");
                return;
            }

            // The probe targets R2 by passing alt=false, whatever UseAlt currently is.
            var probeUrl = UrlBuild("files/GetGame", new List<UrlArgument>
            {
                new("path", "AlriNo.exe"),
                new("alt", "false")
            });

            Log($"Зеркало (авто): пробую R2, качаю {PROBE_BYTES / 1024} КБ, бюджет {PROBE_BUDGET.TotalSeconds:0} с");
            var r2Alive = await ProbeMirrorAsync(probeUrl);
            // A failed probe switches to the alternate mirror, and a passed one clears the flag.
            UseAlt = !r2Alive;
            Log("Зеркало: " + (UseAlt
                ? "Edge (R2 не прошёл пробу)"
                : "R2 (Cloudflare)"));
        }

        private async Task<bool> ProbeMirrorAsync(string url)
        {
            // One token covers the whole probe, so a slow header phase leaves less time for the
            // body.
            using var cts = new CancellationTokenSource(PROBE_BUDGET);
            var sw = Stopwatch.StartNew();
            long read = 0;
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                // The Range end is inclusive, so 0 to 262143 asks for exactly 262144 bytes.
                request.Headers.Range = new RangeHeaderValue(0, PROBE_BYTES - 1);

                using var response = await ClientLittle.SendAsync(
                    request, HttpCompletionOption.ResponseHeadersRead, cts.Token);

                // A 429 counts as a pass and keeps R2 even though no bytes were measured.
                if (RateLimit.Is(response))
                {
                    Log("Проба R2: 429 (лимит запросов) — сервер жив, зеркало не проверено, оставляю R2");
                    return true;
                }

                if (!response.IsSuccessStatusCode)
                {
                    Log($"Проба R2: {(int)response.StatusCode} {response.StatusCode} — зеркало недоступно");
                    return false;
                }

                using var stream = await response.Content.ReadAsStreamAsync(cts.Token);
                var buffer = new byte[16 * 1024];
                // Reads until the requested size or the end of the stream, so a body shorter than
                // 256 KB still passes.
                while (read < PROBE_BYTES)
                {
                    var chunk = await stream.ReadAsync(buffer.AsMemory(), cts.Token);
                    if (chunk <= 0)
                    {
                        break;
                    }
                    read += chunk;
                }

                Log($"Проба R2: {(int)response.StatusCode} {response.StatusCode}, {Rate(read, sw.Elapsed)} — OK");
                return true;
            }
            // Любой отказ пробы (таймаут, IOException, снятый Range) — провал
            // зеркала, достаточный для перехода на Edge.
            catch (Exception ex)
            {
                // The token's state tells a budget timeout apart from other errors in the log
                // message.
                var why = cts.IsCancellationRequested
                    ? $"не уложилось в {PROBE_BUDGET.TotalSeconds:0} с"
                    : ex.Message;
                Log($"Проба R2: не прошла ({why}), успело прийти {Rate(read, sw.Elapsed)}");
                return false;
            }
        }

        private static string Rate(long bytes, TimeSpan elapsed)
        {
            var kb = bytes / 1024.0;
            // The 1 ms floor avoids dividing by zero; 262144 bytes in 2.0 s reports 256 KB at 128
            // KB per second.
            var seconds = Math.Max(elapsed.TotalSeconds, 0.001);
            return $"{kb:0} КБ за {elapsed.TotalSeconds:0.0} с ({kb / seconds:0} КБ/с)";
        }

        // Ждёт выбора зеркала; если префетч ещё идёт, ждём его, но не запускаем
        // лишний Ping.

        public async Task EnsureStorageInitializedAsync()
        {
            // Awaits the constructor's task every time. Once that task has completed, the await
            // returns at once and the probe is not repeated.
            if (_storageInitTask != null)
            {
                await _storageInitTask;
            }
        }
    }
