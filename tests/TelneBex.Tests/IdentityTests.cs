using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using AlriNo.Identity;
using Xunit;

namespace TelneBex.Tests;

[Collection("StandIn")]
public class IdentityTests
{
    [Fact]
    public void Store_ReadsBackWhatItWrote_AndDeleteRemovesBoth()
    {
        // A unique folder per run. It must still exist after store.Delete, or the final
        // Directory.Delete throws.
        var dir = Path.Combine(Path.GetTempPath(), "telnebex-id-" + Guid.NewGuid());
        var store = new IdentityStore(dir);
        Assert.Null(store.ReadCertificate());
        Assert.Null(store.ReadDeviceKey());

        var key = DeviceKey.Generate();
        store.WriteDeviceKey(key);
        store.WriteCertificate("payload.signature");

        Assert.Equal(key.PublicKey, store.ReadDeviceKey()!.PublicKey);
        Assert.Equal("payload.signature", store.ReadCertificate());

        store.Delete();
        Assert.Null(store.ReadCertificate());
        Assert.Null(store.ReadDeviceKey());
        Directory.Delete(dir, true);
    }

    [Fact]
    public async Task Parse_ReadsTheCertificateTheServerIssues_AndRefusesMalformedOnes()
    {
        StandIn.Reset();
        StandIn.Write("account.json", "{\"accountId\":\"acc-7\",\"nick\":\"Sparrow\",\"avatar\":\"0123456789abcdef0123456789abcdef\"}");
        using var http = new HttpClient { BaseAddress = new Uri(StandIn.Server.Prefix) };
        var start = await Post(http, "Game/Auth/Start",
            new { deviceId = "dev-1", hostname = "pc", publicKey = Base64Url.Encode(DeviceKey.Generate().PublicKey) });
        // Opening the verification link approves the device, as a browser would, before Poll is
        // called.
        await http.GetStringAsync(start.GetProperty("verificationUrlComplete").GetString());
        var poll = await Post(http, "Game/Auth/Poll", new { deviceCode = start.GetProperty("deviceCode").GetString(), deviceId = "dev-1" });

        var cert = GameCertificate.Parse(poll.GetProperty("deviceCert").GetString()!)!;

        Assert.Equal("acc-7", cert.AccountId);
        Assert.Equal("Sparrow", cert.Nick);
        Assert.Equal("0123456789abcdef0123456789abcdef", cert.Avatar);
        // Malformed inputs: empty, a single part without a dot, characters outside base64url, and
        // a payload without accountId.
        Assert.Null(GameCertificate.Parse(""));
        Assert.Null(GameCertificate.Parse("bm9uZQ"));
        Assert.Null(GameCertificate.Parse("not*base64.sig"));
        Assert.Null(GameCertificate.Parse(Base64Url.Encode(Encoding.UTF8.GetBytes("{\"nick\":\"x\"}")) + ".c2ln"));
    }

    private static async Task<JsonElement> Post(HttpClient http, string endpoint, object body)
    {
        using var response = await http.PostAsJsonAsync(endpoint, body);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    [Fact]
    public void IsAvatarHash_OnlyThirtyTwoLowercaseHex()
    {
        // Exactly 32 lowercase hex characters, the same shape the avatar route accepts.
        Assert.True(GameCertificate.IsAvatarHash("0123456789abcdef0123456789abcdef"));
        Assert.False(GameCertificate.IsAvatarHash("../x"));
        Assert.False(GameCertificate.IsAvatarHash("0123456789abcdef"));
        Assert.False(GameCertificate.IsAvatarHash("0123456789ABCDEF0123456789ABCDEF"));
    }
}
