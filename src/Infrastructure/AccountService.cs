/*
 * Runs a device-code sign-in against the game API and keeps the resulting account in an
 * IdentityStore. StartLoginAsync makes or reuses a stored device key, posts its public key with a
 * hashed machine id to the start endpoint and returns the codes for the user. WaitForApprovalAsync
 * then polls with that challenge until the server answers approved, denied or expired, and on
 * approval writes the device certificate. An account counts as present only when both the
 * certificate and the device key are stored, which HasCredentials and GetCurrent check. Logout
 * deletes the store, and the device id is computed once per instance.
 */
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using AlriNo.Identity;
using TelneBex.Application.Abstractions;

namespace TelneBex.Infrastructure;

public sealed class AccountService : IAccountService
{
    private const string START_ENDPOINT = "Game/Auth/Start";
    private const string POLL_ENDPOINT = "Game/Auth/Poll";
    private const int DEFAULT_POLL_SECONDS = 3;
    private const int DEFAULT_EXPIRES_SECONDS = 600;
    /// <summary>
    /// Number of consecutive poll failures (transport errors or request timeouts) allowed before
    /// giving up; any response that arrives resets the count.
    /// </summary>
    private const int MAX_CONSECUTIVE_NETWORK_ERRORS = 20;

    private readonly IApiClient _api;
    private readonly IAppLogger _logger;
    private readonly IdentityStore _store;
    /// <summary>
    /// Hex SHA-256 id computed once in the constructor and sent with both start and poll requests.
    /// </summary>
    private readonly string _deviceId;

    public AccountService(IApiClient api, IAppLogger logger)
        : this(api, logger, new IdentityStore())
    {
    }

    /// <summary>
    /// Lets a caller supply the store; the public constructor passes a new IdentityStore.
    /// </summary>
    internal AccountService(IApiClient api, IAppLogger logger, IdentityStore store)
    {
        _api = api;
        _logger = logger;
        _store = store;
        _deviceId = BuildDeviceId();
    }

    public bool HasCredentials
    {
        get
        {
            try
            {
                return _store.ReadCertificate() != null && _store.ReadDeviceKey() != null;
            }
            catch (Exception ex)
            {
                _logger.LogException("Account.HasCredentials", ex);
                return false;
            }
        }
    }

    public AccountInfo? GetCurrent()
    {
        try
        {
            var raw = _store.ReadCertificate();
            var cert = raw == null ? null : GameCertificate.Parse(raw);
            // Учётка = сертификат и ключ устройства: без ключа сертификат мёртв.
            if (cert == null || _store.ReadDeviceKey() == null) return null;
            return new AccountInfo
            {
                AccountId = cert.AccountId,
                Nick = cert.Nick ?? "",
                Avatar = cert.Avatar
            };
        }
        catch (Exception ex)
        {
            _logger.LogException("Account.GetCurrent", ex);
            return null;
        }
    }

    /// <summary>
    /// The device key is created and saved before the request, so a failed start keeps it for the
    /// next attempt. Only the challenge is returned; the certificate is untouched until approval.
    /// </summary>
    public async Task<LoginChallenge> StartLoginAsync(CancellationToken ct)
    {
        var device = _store.ReadDeviceKey();
        if (device == null)
        {
            device = DeviceKey.Generate();
            _store.WriteDeviceKey(device);
            _logger.Log("Account", "создан ключ устройства");
        }

        var body = new
        {
            deviceId = _deviceId,
            hostname = Environment.MachineName,
            publicKey = Base64Url.Encode(device.PublicKey)
        };

        using var response = await PostAsync(START_ENDPOINT, body, ct);
        var json = await response.Content.ReadAsStringAsync(ct);
        _logger.Log("Account", $"Auth/Start: {(int)response.StatusCode}");

        // Failures are checked in order: rate limit first, then the server's switch_off error or a
        // 503, and anything else becomes a generic failure carrying the status and error text.
        if (!response.IsSuccessStatusCode)
        {
            var error = ReadString(json, "error");
            if (RateLimit.Is(response))
                throw new AccountException("LoginErrRateLimit", "429 на Auth/Start");
            if (error == "switch_off" || response.StatusCode == HttpStatusCode.ServiceUnavailable)
                throw new AccountException("LoginErrUnavailable", "Вход временно отключён (503)");
            throw new AccountException("LoginErrFailed", $"Auth/Start {(int)response.StatusCode} {error}");
        }

        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // Missing, non-string or empty fields read as "", so a success body without either code is
        // rejected as a failure.
        var deviceCode = ReadString(json, "deviceCode");
        var userCode = ReadString(json, "userCode");
        if (deviceCode.Length == 0 || userCode.Length == 0)
            throw new AccountException("LoginErrFailed", "Auth/Start: пустой ответ");

        return new LoginChallenge
        {
            DeviceCode = deviceCode,
            UserCode = userCode,
            VerificationUrl = ReadString(json, "verificationUrlComplete"),
            ExpiresInSeconds = ReadInt(root, "expiresInSeconds", DEFAULT_EXPIRES_SECONDS),
            PollIntervalSeconds = Math.Max(1,
                ReadInt(root, "pollIntervalSeconds", DEFAULT_POLL_SECONDS))
        };
    }

    public async Task<LoginOutcome> WaitForApprovalAsync(LoginChallenge challenge,
        CancellationToken ct)
    {
        var interval = TimeSpan.FromSeconds(challenge.PollIntervalSeconds);
        // The deadline adds 10 s to the server's expiry, so 600 becomes 610 s. If it passes
        // without a final status, the loop ends with Expired.
        var deadline = DateTime.UtcNow.AddSeconds(challenge.ExpiresInSeconds + 10);
        var networkErrors = 0;
        try
        {
            while (DateTime.UtcNow < deadline)
            {
                // Each poll waits first, so the first request goes out one interval after the
                // start. A cancellation here skips the inner catches and ends as Cancelled.
                await Task.Delay(interval, ct);
                try
                {
                    using var response = await PostAsync(POLL_ENDPOINT,
                        new { deviceCode = challenge.DeviceCode, deviceId = _deviceId }, ct);
                    // Reaching here means a response arrived, so the failure streak restarts;
                    // rate-limit and 503 replies count as responses too.
                    networkErrors = 0;
                    if (RateLimit.Is(response))
                    {
                        var wait = RateLimit.ParseRetryAfter(response.Headers.RetryAfter,
                            DateTimeOffset.UtcNow);
                        // A parseable Retry-After sets the pause. Otherwise it waits one more
                        // interval, on top of the one at the loop's top.
                        await Task.Delay(wait ?? interval, ct);
                        continue;
                    }
                    if (response.StatusCode == HttpStatusCode.ServiceUnavailable)
                        continue; // эндпоинт выключен на бэке: ждём, пока включат
                    var json = await response.Content.ReadAsStringAsync(ct);
                    // Only non-pending answers are logged, so a long wait does not add a log line
                    // every interval.
                    var status = ReadString(json, "status");
                    if (status != "pending")
                        _logger.Log("Account",
                            $"Auth/Poll: {(int)response.StatusCode} {status}");
                    switch (status)
                    {
                        case "pending":
                            continue;
                        case "approved":
                            _store.WriteCertificate(ReadString(json, "deviceCert"));
                            _logger.Log("Account", "вход подтверждён, сертификат записан");
                            return LoginOutcome.Approved;
                        case "denied":
                            return LoginOutcome.Denied;
                        case "expired":
                            return LoginOutcome.Expired;
                        // Any other status, including a body with no status field, ends the wait
                        // as Failed.
                        default:
                            return LoginOutcome.Failed;
                    }
                }
                catch (HttpRequestException ex)
                {
                    // With the default 3 s interval, 20 straight failures span at least a minute
                    // of delays before the wait gives up.
                    if (++networkErrors >= MAX_CONSECUTIVE_NETWORK_ERRORS)
                    {
                        _logger.LogException("Account.Poll", ex);
                        return LoginOutcome.Failed;
                    }
                }
                catch (TaskCanceledException) when (!ct.IsCancellationRequested)
                {
                    if (++networkErrors >= MAX_CONSECUTIVE_NETWORK_ERRORS)
                        return LoginOutcome.Failed; // таймаут запроса, а не отмена токена
                }
            }
            return LoginOutcome.Expired;
        }
        catch (OperationCanceledException)
        {
            return LoginOutcome.Cancelled;
        }
        catch (Exception ex)
        {
            _logger.LogException("Account.Poll", ex);
            return LoginOutcome.Failed;
        }
    }

    /// <summary>
    /// Unlike the other members, failures here are logged and then rethrown, so the caller sees a
    /// failed logout.
    /// </summary>
    public void Logout()
    {
        try
        {
            _store.Delete();
            _logger.Log("Account", "выход: учётка удалена");
        }
        catch (Exception ex)
        {
            _logger.LogException("Account.Logout", ex);
            throw;
        }
    }

    /// <summary>
    /// Serializes the anonymous body with default options, so property names go out as written,
    /// e.g. deviceCode. The request content is disposed on return, while the response belongs to
    /// the caller, who disposes it.
    /// </summary>
    private async Task<HttpResponseMessage> PostAsync(string endpoint, object body,
        CancellationToken ct)
    {
        using var content = new StringContent(JsonSerializer.Serialize(body),
            Encoding.UTF8, "application/json");
        return await _api.ClientLittle.PostAsync(_api.UrlBuild(endpoint), content, ct);
    }

    /// <summary>
    /// Reparses the whole text on every call. It returns "" for malformed or empty JSON, an absent
    /// property or a non-string value, so callers test Length instead of null.
    /// </summary>
    private static string ReadString(string json, string name)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.TryGetProperty(name, out var el)
                && el.ValueKind == JsonValueKind.String
                ? el.GetString() ?? ""
                : "";
        }
        catch (JsonException)
        {
            return "";
        }
    }

    /// <summary>
    /// Accepts only positive numbers that fit in Int32; 0, -5, 1.5 or a string value all give the
    /// fallback.
    /// </summary>
    private static int ReadInt(JsonElement root, string name, int fallback)
    {
        return root.TryGetProperty(name, out var el)
            && el.ValueKind == JsonValueKind.Number
            && el.TryGetInt32(out var value) && value > 0
                ? value : fallback;
    }

    // MachineGuid из HKLM (запасной вариант — имя машины и пользователя), в виде SHA-256.
    private static string BuildDeviceId()
    {
        // Registry.GetValue returns null when the key or value is absent, which falls through to
        // the name-based basis.
        var machine = Registry.GetValue(
                @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography",
                "MachineGuid", null) as string;
        // A fixed suffix is appended in both cases before hashing, and the 32-byte hash becomes 64
        // lowercase hex characters.
        var basis = (string.IsNullOrEmpty(machine)
            ? Environment.MachineName + "|" + Environment.UserName
            : machine) + "|alrino-launcher";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(basis))).ToLowerInvariant();
    }
}
