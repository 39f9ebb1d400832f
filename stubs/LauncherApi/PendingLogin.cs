// Stand-in for the game's API server, used to run the launcher and its tests locally.
namespace LauncherApi;

/// <summary>One device-code sign-in between Auth/Start and the poll that ends it.</summary>
internal sealed class PendingLogin(string deviceCode, string userCode, string deviceId, string publicKey,
    DateTime expiresAt)
{
    public string DeviceCode { get; } = deviceCode;
    public string UserCode { get; } = userCode;
    public string DeviceId { get; } = deviceId;
    /// <summary>The device's base64url SubjectPublicKeyInfo, copied into the certificate.</summary>
    public string PublicKey { get; } = publicKey;
    public DateTime ExpiresAt { get; } = expiresAt;

    /// <summary>"pending", "approved" or "denied".</summary>
    public volatile string State = "pending";
}
