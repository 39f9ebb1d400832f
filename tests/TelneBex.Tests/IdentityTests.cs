using System.Security.Cryptography;
using System.Text;
using AlriNo.Identity;
using Xunit;

namespace TelneBex.Tests;

public class IdentityTests
{
    [Fact]
    public void Store_ReadsBackWhatItWrote_AndDeleteRemovesBoth()
    {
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
    public void Parse_ReadsTheServersCertificate_AndRefusesMalformedOnes()
    {
        var payload = Encoding.UTF8.GetBytes(
            "{\"accountId\":\"acc-7\",\"nick\":\"Sparrow\",\"avatar\":\"0123456789abcdef0123456789abcdef\",\"issuedAt\":1}");
        using var server = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var raw = Base64Url.Encode(payload) + "." + Base64Url.Encode(server.SignData(payload, HashAlgorithmName.SHA256));

        var cert = GameCertificate.Parse(raw)!;

        Assert.Equal("acc-7", cert.AccountId);
        Assert.Equal("Sparrow", cert.Nick);
        Assert.Equal("0123456789abcdef0123456789abcdef", cert.Avatar);
        Assert.Null(GameCertificate.Parse(""));
        Assert.Null(GameCertificate.Parse(Base64Url.Encode(payload)));
        Assert.Null(GameCertificate.Parse("not*base64.sig"));
        Assert.Null(GameCertificate.Parse(Base64Url.Encode(Encoding.UTF8.GetBytes("{\"nick\":\"x\"}")) + ".c2ln"));
    }

    [Fact]
    public void IsAvatarHash_OnlyThirtyTwoLowercaseHex()
    {
        Assert.True(GameCertificate.IsAvatarHash("0123456789abcdef0123456789abcdef"));
        Assert.False(GameCertificate.IsAvatarHash("../x"));
        Assert.False(GameCertificate.IsAvatarHash("0123456789abcdef"));
        Assert.False(GameCertificate.IsAvatarHash("0123456789ABCDEF0123456789ABCDEF"));
    }
}
