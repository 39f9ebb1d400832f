// Stand-in for the game's API server, used to run the launcher and its tests locally.
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LauncherApi;

/// <summary>
/// Device-code sign-in: Start hands out codes, Activate (the page the player opens) approves or
/// denies them, Poll reports the outcome and, once approved, the signed device certificate.
/// </summary>
internal sealed class DeviceLogin : IDisposable
{
    public const int ExpiresInSeconds = 600;
    public const int PollIntervalSeconds = 2;

    private const string Letters = "ABCDEFGHJKLMNPQRSTUVWXYZ";

    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly ConcurrentDictionary<string, PendingLogin> _pending = new();

    public (int Status, object Body) Start(JsonElement body, string activateUrl)
    {
        var deviceId = Text(body, "deviceId");
        var publicKey = Text(body, "publicKey");
        if (deviceId.Length == 0 || !IsP256Key(publicKey))
            return (400, new { error = "bad_request" });

        var userCode = $"{RandomNumberGenerator.GetString(Letters, 4)}-{RandomNumberGenerator.GetString("0123456789", 4)}";
        var login = new PendingLogin(Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(24)), userCode,
            deviceId, publicKey, DateTime.UtcNow.AddSeconds(ExpiresInSeconds));
        _pending[login.DeviceCode] = login;
        Console.WriteLine($"Вход: код {userCode} для устройства {deviceId} ({Text(body, "hostname")})");
        return (200, new
        {
            deviceCode = login.DeviceCode,
            userCode,
            verificationUrlComplete = activateUrl + "?code=" + Uri.EscapeDataString(userCode),
            expiresInSeconds = ExpiresInSeconds,
            pollIntervalSeconds = PollIntervalSeconds
        });
    }

    /// <summary>The player's confirmation page: approves the code, or denies it.</summary>
    public (int Status, string Page) Activate(string? userCode, bool deny)
    {
        var login = _pending.Values.FirstOrDefault(l =>
            string.Equals(l.UserCode, userCode, StringComparison.OrdinalIgnoreCase));
        if (login == null || DateTime.UtcNow > login.ExpiresAt)
            return (404, "Код не найден или истёк.");
        login.State = deny ? "denied" : "approved";
        Console.WriteLine($"Вход: код {login.UserCode} {(deny ? "отклонён" : "подтверждён")}");
        return (200, deny ? "Вход отклонён." : "Вход подтверждён, вернитесь в лаунчер.");
    }

    /// <summary>
    /// pending until the code is decided; approved, denied and expired end the sign-in, so the code
    /// is forgotten after that answer.
    /// </summary>
    public (int Status, object Body) Poll(JsonElement body, string dataDir)
    {
        if (!_pending.TryGetValue(Text(body, "deviceCode"), out var login) || login.DeviceId != Text(body, "deviceId"))
            return (400, new { error = "unknown_device_code" });

        if (DateTime.UtcNow > login.ExpiresAt)
        {
            _pending.TryRemove(login.DeviceCode, out _);
            return (200, new { status = "expired" });
        }

        switch (login.State)
        {
            case "approved":
                var cert = Certificate(login, dataDir);
                _pending.TryRemove(login.DeviceCode, out _);
                return (200, new { status = "approved", deviceCert = cert });
            case "denied":
                _pending.TryRemove(login.DeviceCode, out _);
                return (200, new { status = "denied" });
            default:
                return (200, new { status = "pending" });
        }
    }

    /// <summary>
    /// base64url(payload JSON) + "." + base64url(ECDSA P-256 SHA-256 signature of those bytes);
    /// the account comes from DATA_DIR/account.json.
    /// </summary>
    private string Certificate(PendingLogin login, string dataDir)
    {
        var account = JsonNode.Parse(File.ReadAllText(Path.Combine(dataDir, "account.json")))!;
        var payload = JsonSerializer.SerializeToUtf8Bytes(new
        {
            accountId = (string?)account["accountId"],
            nick = (string?)account["nick"],
            avatar = (string?)account["avatar"],
            publicKey = login.PublicKey,
            deviceId = login.DeviceId,
            issuedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
        });
        var signature = _key.SignData(payload, HashAlgorithmName.SHA256);
        return Base64Url.EncodeToString(payload) + "." + Base64Url.EncodeToString(signature);
    }

    private static bool IsP256Key(string base64Url)
    {
        try
        {
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(Base64Url.DecodeFromChars(base64Url), out _);
            return key.KeySize == 256;
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return false;
        }
    }

    private static string Text(JsonElement body, string name) =>
        body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var value) &&
        value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? ""
            : "";

    public void Dispose() => _key.Dispose();
}
