using System.Security.Cryptography;

namespace AlriNo.Identity;

/// <summary>
/// The device's ECDSA P-256 key pair: the public half goes to the server at sign-in, the private
/// half stays in the IdentityStore.
/// </summary>
public sealed class DeviceKey
{
    private readonly byte[] _privateKey;

    private DeviceKey(byte[] privateKey, byte[] publicKey)
    {
        _privateKey = privateKey;
        PublicKey = publicKey;
    }

    /// <summary>SubjectPublicKeyInfo bytes.</summary>
    public byte[] PublicKey { get; }

    public static DeviceKey Generate()
    {
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return new DeviceKey(ecdsa.ExportPkcs8PrivateKey(), ecdsa.ExportSubjectPublicKeyInfo());
    }

    /// <summary>PKCS#8 bytes of the private key, as the store keeps them.</summary>
    internal byte[] ExportPrivateKey() => (byte[])_privateKey.Clone();

    internal static DeviceKey ImportPrivateKey(byte[] pkcs8)
    {
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportPkcs8PrivateKey(pkcs8, out _);
        return new DeviceKey(pkcs8, ecdsa.ExportSubjectPublicKeyInfo());
    }
}
