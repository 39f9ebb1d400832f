using System.Text;
using System.Text.Json;

namespace AlriNo.Identity;

/// <summary>
/// The certificate the server issues after sign-in: base64url(payload JSON) + "." +
/// base64url(signature); the payload names the account.
/// </summary>
public sealed class GameCertificate
{
    private const int AVATAR_HASH_LENGTH = 32;

    private GameCertificate(string accountId, string? nick, string? avatar)
    {
        AccountId = accountId;
        Nick = nick;
        Avatar = avatar;
    }

    public string AccountId { get; }

    public string? Nick { get; }

    public string? Avatar { get; }

    /// <summary>The certificate's account, or null when it is malformed or names no account.</summary>
    public static GameCertificate? Parse(string raw)
    {
        var parts = raw.Split('.');
        if (parts.Length != 2 || parts[0].Length == 0 || parts[1].Length == 0)
            return null;

        try
        {
            Base64Url.Decode(parts[1]);
            using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(Base64Url.Decode(parts[0])));
            var root = doc.RootElement;
            var accountId = ReadString(root, "accountId");
            return string.IsNullOrEmpty(accountId)
                ? null
                : new GameCertificate(accountId, ReadString(root, "nick"), ReadString(root, "avatar"));
        }
        catch (Exception ex) when (ex is FormatException or JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>True only for 32 lowercase hex characters, so a hash can name a file or URL safely.</summary>
    public static bool IsAvatarHash(string hash) =>
        hash.Length == AVATAR_HASH_LENGTH && hash.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    private static string? ReadString(JsonElement root, string name) =>
        root.ValueKind == JsonValueKind.Object
        && root.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String
            ? el.GetString()
            : null;
}
