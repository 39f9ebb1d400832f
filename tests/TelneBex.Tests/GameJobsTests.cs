using TelneBex.Domain;
using Xunit;

namespace TelneBex.Tests;

/// <summary>Install, update, verify, play, move, delete and mirror jobs of GameService against the stand-in.</summary>
[Collection("StandIn")]
public class GameJobsTests
{
    /// <summary>
    /// Writes a placeholder file, creating its folders, so the folder is non-empty but holds no
    /// real game.
    /// </summary>
    private static string WriteFile(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "not the game");
        return path;
    }

    [Fact]
    public async Task Install_UnpacksTheServerGame()
    {
        StandIn.Reset();
        using var launcher = new StandInLauncher();
        await launcher.Game.InitAsync();

        await launcher.Game.InstallAsync();

        var installed = StandIn.FilesIn(launcher.GameDir);
        Assert.Equal(["RustX.exe", "Version.json", "World.dat"], installed.Keys);
        Assert.Equal(StandIn.ServerGame(), installed);
        Assert.Equal(GameStatus.ReadyToPlay, launcher.Game.GetStatus());
        Assert.Equal(["NotifyInstalledTitle"], launcher.Notices.Titles);
        Assert.Equal(["DlgSuccessTitle"], launcher.Dialogs.InfoTitles);
    }

    [Fact]
    public async Task Update_BringsTheFolderToTheNewVersion()
    {
        // Old.pak is missing from the new version, so the update has to remove files that are no
        // longer listed.
        StandIn.Reset("1.4.2", ("World.dat", "old map"), ("Old.pak", "dropped"));
        using var launcher = await StandInLauncher.InstalledAsync();
        StandIn.Game("1.5.0", ("World.dat", "new map"));

        await launcher.Game.InitAsync();
        Assert.Equal(GameStatus.NeedsUpdate, launcher.Game.GetStatus());
        await launcher.Game.UpdateAsync();

        Assert.Equal(StandIn.ServerGame(), StandIn.FilesIn(launcher.GameDir));
        Assert.False(File.Exists(Path.Combine(launcher.GameDir, "Old.pak")));
        Assert.Equal(GameStatus.ReadyToPlay, launcher.Game.GetStatus());
    }

    [Fact]
    public async Task Verify_RestoresACorruptedFile()
    {
        StandIn.Reset();
        using var launcher = await StandInLauncher.InstalledAsync();
        File.WriteAllText(Path.Combine(launcher.GameDir, "World.dat"), "broken");

        await launcher.Game.VerifyAsync();

        Assert.Equal(StandIn.ServerGame(), StandIn.FilesIn(launcher.GameDir));
        Assert.Equal(["DlgDoneTitle"], launcher.Dialogs.InfoTitles);
    }

    [Fact]
    public async Task Play_WaitsForUpdateThenOffersTheCheckAfterFourLaunches()
    {
        StandIn.Reset();
        using var launcher = await StandInLauncher.InstalledAsync();

        // A newer server version makes Play show the update dialog without asking anything.
        StandIn.Game("1.5.0");
        await launcher.Game.PlayAsync();
        Assert.Equal(["DlgUpdateTitle"], launcher.Dialogs.InfoTitles);
        Assert.Empty(launcher.Dialogs.Confirms);

        // Back on the installed version. Four tracked launches reach the count at which Play
        // offers the check. After it is confirmed, the broken World.dat comes back and no further
        // help is offered.
        StandIn.Reset();
        for (var i = 0; i < 4; i++)
            launcher.Monitor.TrackLaunch(null);
        File.WriteAllText(Path.Combine(launcher.GameDir, "World.dat"), "broken");
        launcher.Dialogs.Clear();

        await launcher.Game.PlayAsync();

        Assert.Equal(["GameCrashTitle"], launcher.Dialogs.Confirms);
        Assert.Equal(StandIn.ServerGame(), StandIn.FilesIn(launcher.GameDir));
        Assert.False(launcher.Monitor.ShouldOfferHelp());
    }

    [Fact]
    public async Task ChangeFolder_MovesTheGameButNotIntoABusyFolder()
    {
        StandIn.Reset();
        using var launcher = await StandInLauncher.InstalledAsync();
        var oldGame = launcher.GameDir;
        var busy = launcher.Folder("Busy");
        // A file inside Busy/RustX makes that target non-empty, so the first move is refused and
        // the old game stays.
        WriteFile(Path.Combine(busy, "RustX", "mine.txt"));

        await launcher.Game.ChangeInstallPathAsync(busy);
        Assert.Equal([("DlgErrorTitle", "DlgTargetNotEmpty")], launcher.Dialogs.Infos);
        Assert.True(File.Exists(Path.Combine(oldGame, "RustX.exe")));

        var target = launcher.Folder("Moved");
        await launcher.Game.ChangeInstallPathAsync(target);

        Assert.Equal(["DlgMoveTitle"], launcher.Dialogs.Confirms);
        Assert.Equal(target, launcher.Config.GameInstallPath);
        Assert.Equal(StandIn.ServerGame(), StandIn.FilesIn(Path.Combine(target, "RustX")));
        Assert.False(Directory.Exists(oldGame));
        Assert.Equal(GameStatus.ReadyToPlay, launcher.Game.GetStatus());
    }

    [Fact]
    public async Task ChangeFolder_IsRefusedWhileAnInstallOrVerifyRuns()
    {
        // The mirror-switch question comes while the operation still runs; the player picks a folder then.
        StandIn.Reset();
        using var fresh = new StandInLauncher("R2");
        await fresh.Game.InitAsync();
        // Without r2 the operation fails and asks to switch mirrors. The confirm callback runs
        // while the operation is still in progress.
        Directory.Delete(StandIn.PathOf("r2"), true);
        var during = GameStatus.NotInstalled;
        fresh.Dialogs.OnConfirm = () =>
        {
            // Not awaited, so the status is read while the install is still inside the dialog
            // callback.
            _ = fresh.Game.ChangeInstallPathAsync(fresh.Folder("Other"));
            during = fresh.Game.GetStatus();
        };
        await fresh.Game.InstallAsync();
        Assert.Equal(GameStatus.Downloading, during);
        Assert.Equal(fresh.Folder("Game"), fresh.Config.GameInstallPath);
        Assert.Contains(("DlgBusyTitle", "DlgBusyMsg"), fresh.Dialogs.Infos);

        StandIn.Reset();
        using var launcher = await StandInLauncher.InstalledAsync("R2");
        var oldGame = launcher.GameDir;
        Directory.Delete(StandIn.PathOf("r2"), true);
        var pending = Task.CompletedTask;
        launcher.Dialogs.OnConfirm = () => pending = launcher.Game.ChangeInstallPathAsync(launcher.Folder("Moved"));
        await launcher.Game.VerifyAsync();
        await pending;
        Assert.Equal(["DlgMirrorSwitchTitle"], launcher.Dialogs.Confirms);
        Assert.Contains(("DlgBusyTitle", "DlgBusyMsg"), launcher.Dialogs.Infos);
        Assert.True(File.Exists(Path.Combine(oldGame, "RustX.exe")));
    }

    [Fact]
    public async Task DeleteAndResetSaves_RefuseWhatTheyMustNotTouch()
    {
        StandIn.Reset();
        using var launcher = new StandInLauncher("R2");
        // A stray file with no game in the folder makes Delete refuse it as not a game folder, and
        // that file must survive.
        var mine = WriteFile(Path.Combine(launcher.GameDir, "mine.txt"));
        await launcher.Game.InitAsync();

        await launcher.Game.DeleteAsync();
        await launcher.Game.ResetSavesAsync();

        Assert.Equal(["DlgNotGameFolder", "DlgResetSavesEmpty"], launcher.Dialogs.Infos.Select(i => i.Message));
        Assert.Empty(launcher.Dialogs.Confirms);
        Assert.True(File.Exists(mine));
    }

    [Fact]
    public async Task Mirror_AutoProbeFallsBackToEdgeAndR2CanBeChosenAgain()
    {
        StandIn.Reset();
        // Without the launcher file on r2, the Auto probe settles on the alternative mirror.
        File.Delete(StandIn.PathOf("r2/AlriNo.exe"));
        var api = StandIn.NewApi(new StandInConfig { MirrorMode = "Auto" });

        await api.EnsureStorageInitializedAsync();
        Assert.True(api.UseAlt);

        await api.ApplyMirrorAsync("R2");
        Assert.False(api.UseAlt);
    }

    [Fact]
    public async Task Mirror_MissingManifestOffersTheOtherMirror()
    {
        StandIn.Reset();
        using var launcher = await StandInLauncher.InstalledAsync("R2");
        // With r2 gone the manifest cannot be fetched, and confirming the switch stores "Alt".
        Directory.Delete(StandIn.PathOf("r2"), true);

        await launcher.Game.VerifyAsync();

        Assert.Equal(["DlgMirrorSwitchTitle"], launcher.Dialogs.Confirms);
        Assert.Equal("Alt", launcher.Config.MirrorMode);
        Assert.True(launcher.Api.UseAlt);
    }
}
