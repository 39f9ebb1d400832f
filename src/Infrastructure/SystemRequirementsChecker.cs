using System.IO;
using Microsoft.Win32;
using TelneBex.Application.Abstractions;

namespace TelneBex.Infrastructure;

/// <summary>
/// The checks of SystemCheckWindow: .NET Framework 4.8, the VC++ 2015-2022 runtimes (x64, and x86
/// as Visual Studio installs it), DirectX 9 and Secure Boot. A value or file that is absent counts
/// as a failed check.
/// </summary>
public static class SystemRequirementsChecker
{
    // Release 528040 is the first value of .NET Framework 4.8.
    private const int NET48_RELEASE = 528040;
    private const string NDP_KEY = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";
    private const string VC_X64_KEY = @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64";
    private const string VC_X86_KEY = @"SOFTWARE\WOW6432Node\Microsoft\VisualStudio\14.0\VC\Runtimes\x86";
    private const string SECURE_BOOT_KEY = @"SYSTEM\CurrentControlSet\Control\SecureBoot\State";
    private const string DIRECTX_FILE = "d3dx9_43.dll";

    public static IReadOnlyList<SystemWarning> Check(ILocalizationService loc, IConfigService config)
    {
        var warnings = new List<SystemWarning>();

        void Require(bool passed, string title, string message)
        {
            if (!passed)
                warnings.Add(new SystemWarning(title, message));
        }

        Require(ReadInt(NDP_KEY, "Release") >= NET48_RELEASE,
            loc.Get("SysCheckNetTitle"), loc.Get("SysCheckNetMsg"));
        Require(ReadInt(VC_X64_KEY, "Installed") == 1,
            loc.Get("SysCheckVcTitle"), loc.Get("SysCheckVcMsg"));
        Require(File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), DIRECTX_FILE)),
            loc.Get("SysCheckDxTitle"), loc.Get("SysCheckDxMsg"));
        Require(ReadInt(VC_X86_KEY, "Installed") == 1,
            loc.Get("SysCheckVsTitle"), loc.Get("SysCheckVsMsg"));
        Require(ReadInt(SECURE_BOOT_KEY, "UEFISecureBootEnabled") == 1,
            loc.Get("SysCheckSecureBootTitle"), loc.Get("SysCheckSecureBootMsg"));

        return warnings;
    }

    // A missing key or value, or one that is not a number, reads as -1.
    private static int ReadInt(string subKey, string name)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(subKey);
            return key?.GetValue(name) is int value ? value : -1;
        }
        catch
        {
            return -1;
        }
    }
}
