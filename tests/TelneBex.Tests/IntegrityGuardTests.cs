using TelneBex.Infrastructure.Security;
using Xunit;

namespace TelneBex.Tests;

/// <summary>The background integrity check after start-up, against the stand-in.</summary>
[Collection("StandIn")]
public class IntegrityGuardTests
{
    private static async Task<List<string>> NoticesAfterCheck(Action<string> changeGame)
    {
        StandIn.Reset();
        using var launcher = await StandInLauncher.InstalledAsync();
        changeGame(launcher.GameDir);

        // A separate GameUpdater built on the launcher's own API, dialogs and config.
        await new IntegrityGuard(launcher.Game, new TelneBex.Infrastructure.GameUpdater(launcher.Api,
                launcher.Dialogs, new StandInLocalization(), new StandInLogger(), launcher.Config),
            launcher.Api, launcher.Notices, new StandInLocalization(), new StandInLogger()).RunAsync();
        return launcher.Notices.Titles;
    }

    [Fact]
    public async Task ChangedFile_GivesOneNotice()
    {
        var notices = await NoticesAfterCheck(game => File.WriteAllText(Path.Combine(game, "World.dat"), "patched"));

        Assert.Equal(new[] { "NotifyIntegrityTitle" }, notices);
    }

    [Fact]
    public async Task IntactInstall_GivesNone()
    {
        Assert.Empty(await NoticesAfterCheck(_ => { }));
    }
}
