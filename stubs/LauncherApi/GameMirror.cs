// Stand-in for the game's API server, used to run the launcher and its tests locally.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LauncherApi;

/// <summary>
/// One mirror folder (DATA_DIR/r2 or DATA_DIR/edge): its top-level AlriNo.exe and the game under
/// RustX/. Everything is read from disk when asked.
/// </summary>
internal static class GameMirror
{
    public const string GameFolder = "RustX";
    public const string LauncherFile = "AlriNo.exe";

    public static string Folder(string dataDir, bool alt) => Path.Combine(dataDir, alt ? "edge" : "r2");

    public static string GameDir(string mirror) => Path.Combine(mirror, GameFolder);

    /// <summary>"1.4.2" from RustX/Version.json, or null when it is missing or unreadable.</summary>
    public static string? ReadVersion(string mirror)
    {
        var file = Path.Combine(GameDir(mirror), "Version.json");
        if (!File.Exists(file))
            return null;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(file));
            var v = doc.RootElement.GetProperty("GameVersion");
            return $"{v.GetProperty("Major_Version").GetInt32()}.{v.GetProperty("Minor_Version").GetInt32()}." +
                   $"{v.GetProperty("Patch_Version").GetInt32()}";
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            Console.WriteLine($"Не читается {file}: {ex.Message}");
            return null;
        }
    }

    /// <summary>Game files as (relative path with '/', full path), in a fixed order.</summary>
    private static IEnumerable<(string Relative, string Full)> Files(string mirror)
    {
        var root = GameDir(mirror);
        return Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
            .Select(f => (Relative: Path.GetRelativePath(root, f).Replace('\\', '/'), Full: f))
            .OrderBy(f => f.Relative, StringComparer.Ordinal);
    }

    /// <summary>
    /// A zip of RustX/ with entries named RustX/&lt;path&gt;. Same files give the same bytes, so a
    /// download resumed with Range continues the same archive.
    /// </summary>
    public static byte[] Zip(string mirror)
    {
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var (relative, full) in Files(mirror))
                zip.CreateEntryFromFile(full, GameFolder + "/" + relative, CompressionLevel.Optimal);
        }
        return buffer.ToArray();
    }

    /// <summary>Lines "relative\path:sha256hex", lowercase hex, for every file of RustX/.</summary>
    public static string Manifest(string mirror)
    {
        var text = new StringBuilder();
        foreach (var (relative, full) in Files(mirror))
        {
            using var stream = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            text.Append(relative.Replace('/', '\\')).Append(':')
                .Append(Convert.ToHexStringLower(SHA256.HashData(stream))).Append('\n');
        }
        return text.ToString();
    }

    /// <summary>
    /// Full path of a game file named with '\' or '/'; null when the name is empty or climbs out
    /// with "..".
    /// </summary>
    public static string? GameFile(string mirror, string relative)
    {
        var parts = relative.Split('\\', '/');
        if (parts.Any(p => p is ".." or "") || Path.IsPathRooted(relative))
            return null;
        return Path.Combine([GameDir(mirror), .. parts]);
    }
}
