using TelneBex.Application.Abstractions;
using TelneBex.Infrastructure;
using Xunit;

namespace TelneBex.Tests;

/// <summary>
/// The game jobs joined as App.ConfigureServices joins them (ApiClient, GameUpdater, GameService,
/// GameLaunchMonitor) against the stand-in, with doubles for the UI. Everything on disk lives
/// under Root, removed on Dispose; the game is installed into Root/Game.
/// </summary>
public sealed class StandInLauncher : IDisposable
{
    public StandInLauncher(string mirrorMode = "Auto")
    {
        Config.GameInstallPath = Folder("Game");
        Config.MirrorMode = mirrorMode;
        var log = new StandInLogger();
        var loc = new StandInLocalization();
        Api = StandIn.NewApi(Config);
        Game = new GameService(new GameUpdater(Api, Dialogs, loc, log, Config), Api, Config, Dialogs, loc,
            Notices, Monitor);
    }

    public string Root { get; } = Directory.CreateTempSubdirectory("telnebex-game-").FullName;
    public StandInConfig Config { get; } = new();
    public StandInDialogs Dialogs { get; } = new();
    public StandInNotifications Notices { get; } = new();
    public IGameLaunchMonitor Monitor { get; } = new GameLaunchMonitor();
    public ApiClient Api { get; }
    public GameService Game { get; }

    /// <summary>The installed game, Root/Game/RustX.</summary>
    public string GameDir => Path.Combine(Config.GameInstallPath, GameService.GameName);

    public string Folder(string name) => Path.Combine(Root, name);

    /// <summary>A launcher whose game is installed from the stand-in; dialogs and notices start empty.</summary>
    public static async Task<StandInLauncher> InstalledAsync(string mirrorMode = "Auto")
    {
        var launcher = new StandInLauncher(mirrorMode);
        await launcher.Game.InitAsync();
        await launcher.Game.InstallAsync();
        Assert.True(File.Exists(Path.Combine(launcher.GameDir, "RustX.exe")), "install failed");
        launcher.Dialogs.Clear();
        launcher.Notices.Titles.Clear();
        return launcher;
    }

    public void Dispose() => Directory.Delete(Root, true);
}
