using System.IO;

namespace AlriNo.Identity;

/// <summary>
/// Keeps the device certificate and the device key as files under %AppData%\TelneBex\Identity.
/// </summary>
public sealed class IdentityStore
{
    public static readonly string IDENTITY_DIR = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TelneBex", "Identity");

    private const string CERTIFICATE_FILE = "device.cert";
    private const string DEVICE_KEY_FILE = "device.key";

    private readonly string _dir;

    public IdentityStore() : this(IDENTITY_DIR) { }

    internal IdentityStore(string dir)
    {
        _dir = dir;
    }

    private string CertificatePath => Path.Combine(_dir, CERTIFICATE_FILE);
    private string DeviceKeyPath => Path.Combine(_dir, DEVICE_KEY_FILE);

    /// <summary>The certificate text, or null when none is stored.</summary>
    public string? ReadCertificate() =>
        File.Exists(CertificatePath) ? File.ReadAllText(CertificatePath) : null;

    /// <summary>The device key, or null when none is stored.</summary>
    public DeviceKey? ReadDeviceKey() =>
        File.Exists(DeviceKeyPath) ? DeviceKey.ImportPrivateKey(File.ReadAllBytes(DeviceKeyPath)) : null;

    public void WriteCertificate(string certificate)
    {
        Directory.CreateDirectory(_dir);
        File.WriteAllText(CertificatePath, certificate);
    }

    public void WriteDeviceKey(DeviceKey key)
    {
        Directory.CreateDirectory(_dir);
        File.WriteAllBytes(DeviceKeyPath, key.ExportPrivateKey());
    }

    /// <summary>Removes both the certificate and the device key.</summary>
    public void Delete()
    {
        File.Delete(CertificatePath);
        File.Delete(DeviceKeyPath);
    }
}
