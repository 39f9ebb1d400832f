namespace TelneBex.Domain;

public static class VersionUtil
{
    /// <summary>
    /// Compares as versions when both parse ("1.4" equals "1.4.0"); otherwise as trimmed text,
    /// ignoring case.
    /// </summary>
    public static bool Differs(string server, string installed)
    {
        if (Version.TryParse(server?.Trim(), out var s) && Version.TryParse(installed?.Trim(), out var i))
            return Normalize(s) != Normalize(i);
        return !string.Equals(server?.Trim(), installed?.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    // Missing parts count as zero: 1.4 becomes 1.4.0.0.
    private static Version Normalize(Version v) =>
        new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
}
