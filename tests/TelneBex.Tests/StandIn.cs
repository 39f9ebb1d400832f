using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using LauncherApi;
using TelneBex.Infrastructure;

namespace TelneBex.Tests;

/// <summary>
/// One stand-in API server (stubs/LauncherApi) for the whole test run, on a free 127.0.0.1 port
/// with a temp DATA_DIR. TELNEBEX_API_BASE points at it as the test assembly loads, before any
/// ApiClient reads it. Tests using it go into [Collection("StandIn")] and lay out DATA_DIR first.
/// </summary>
public static class StandIn
{
    public static readonly string DataDir = Directory.CreateTempSubdirectory("telnebex-api-").FullName;

    public static readonly LauncherApiServer Server = StartServer();

    /// <summary>Runs when the test assembly loads, so the base is set before anything else runs.</summary>
    [ModuleInitializer]
    internal static void Touch() => _ = Server;

    private static LauncherApiServer StartServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        var server = new LauncherApiServer(DataDir, $"http://127.0.0.1:{port}/");
        server.Start();
        Environment.SetEnvironmentVariable("TELNEBEX_API_BASE", server.Prefix);
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            server.Dispose();
            Directory.Delete(DataDir, true);
        };
        return server;
    }

    /// <summary>
    /// Empties DATA_DIR, then puts AlriNo.exe and the game (RustX.exe, Version.json, files) on both
    /// mirrors. Without files the game has one data file, World.dat.
    /// </summary>
    public static void Reset(string version = "1.4.2", params (string Name, string Text)[] files)
    {
        foreach (var entry in Directory.EnumerateFileSystemEntries(DataDir))
        {
            if (Directory.Exists(entry)) Directory.Delete(entry, true);
            else File.Delete(entry);
        }
        // A .part left by an earlier run would be resumed into the new archive.
        File.Delete(Path.Combine(Path.GetTempPath(), GameService.GameName + ".zip.part"));
        foreach (var mirror in new[] { "r2", "edge" })
            Write(mirror + "/AlriNo.exe", "MZ launcher");
        Game(version, files.Length > 0 ? files : [("World.dat", "map=island")]);
    }

    /// <summary>Replaces the game on both mirrors with RustX.exe, Version.json of version and files.</summary>
    public static void Game(string version, params (string Name, string Text)[] files)
    {
        var v = Version.Parse(version);
        foreach (var mirror in new[] { "r2", "edge" })
        {
            var game = PathOf(mirror + "/RustX");
            if (Directory.Exists(game)) Directory.Delete(game, true);
            Write(mirror + "/RustX/RustX.exe", "MZ game " + version);
            Write(mirror + "/RustX/Version.json",
                $"{{\"GameVersion\":{{\"Major_Version\":{v.Major},\"Minor_Version\":{v.Minor},\"Patch_Version\":{v.Build}}}}}");
            foreach (var (name, text) in files)
                Write(mirror + "/RustX/" + name, text);
        }
    }

    public static string PathOf(string relative) => Path.Combine(DataDir, relative);

    public static void Write(string relative, string text) => Write(relative, System.Text.Encoding.UTF8.GetBytes(text));

    public static void Write(string relative, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PathOf(relative))!);
        File.WriteAllBytes(PathOf(relative), bytes);
    }

    /// <summary>Name and text of every file of a flat game folder, by name.</summary>
    public static SortedDictionary<string, string> FilesIn(string folder) =>
        new(Directory.GetFiles(folder).ToDictionary(f => Path.GetFileName(f), File.ReadAllText), StringComparer.Ordinal);

    /// <summary>The game as the R2 mirror serves it.</summary>
    public static SortedDictionary<string, string> ServerGame() => FilesIn(PathOf("r2/RustX"));

    /// <summary>
    /// A real ApiClient on the stand-in. In MirrorMode "Auto" it probes R2 in the background; a test
    /// that never waits for that (EnsureStorageInitializedAsync) passes "R2" so no probe outlives it.
    /// </summary>
    public static ApiClient NewApi(StandInConfig config) =>
        new(new StandInLogger(), new NullAuthTokenProvider(), config);
}
