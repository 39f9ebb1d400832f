using TelneBex.Application.Abstractions;
using TelneBex.Domain;
using TelneBex.Infrastructure;
using Xunit;

namespace TelneBex.Tests;

/// <summary>The launcher's self-update against the stand-in, on a temporary launcher file.</summary>
[Collection("StandIn")]
public sealed class LauncherUpdaterTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("telnebex-self-").FullName;
    private readonly RecordingUpdateUi _ui = new();
    private readonly List<string> _restarts = new();

    public void Dispose() => Directory.Delete(_dir, true);

    private async Task<string> CheckAsync(string serverVersion)
    {
        StandIn.Reset();
        // SameVersion passes 1.0.0 and expects nothing to happen, so the launcher under test
        // counts as 1.0.0.
        StandIn.Write("launcher.json", $"{{\"version\":\"{serverVersion}\"}}");
        StandIn.Write("r2/AlriNo.exe", "MZ new launcher");
        var launcher = Path.Combine(_dir, "AlriNo.exe");
        File.WriteAllText(launcher, "MZ old launcher");
        var api = StandIn.NewApi(new StandInConfig { MirrorMode = "R2" });

        // The restart callback only records the path instead of starting a process.
        await new LauncherUpdater(api, _ui, new StandInLogger(), launcher, _restarts.Add).CheckUpdateAsync();
        return launcher;
    }

    [Fact]
    public async Task NewerVersion_ReplacesTheLauncherAndRestartsIt()
    {
        var launcher = await CheckAsync("1.0.1");

        Assert.Equal("MZ new launcher", File.ReadAllText(launcher));
        // The replaced launcher is kept beside the new one with the .old suffix.
        Assert.Equal("MZ old launcher", File.ReadAllText(launcher + ".old"));
        Assert.Equal(new[] { launcher }, _restarts);
        Assert.Equal(100, _ui.Reports.Last().Percent);
        // Begin and Finish each run exactly once, in that order.
        Assert.Equal("Begin Finish", string.Join(" ", _ui.Calls));
    }

    [Fact]
    public async Task SameVersion_DownloadsNothing()
    {
        var launcher = await CheckAsync("1.0.0");

        Assert.Equal("MZ old launcher", File.ReadAllText(launcher));
        Assert.Empty(_restarts);
        Assert.Empty(_ui.Calls);
    }

    private sealed class RecordingUpdateUi : ILauncherUpdateUi
    {
        public List<string> Calls { get; } = new();
        public List<OperationProgress> Reports { get; } = new();

        public void Begin() => Calls.Add("Begin");
        public void Report(OperationProgress progress) => Reports.Add(progress);
        public void Finish() => Calls.Add("Finish");
    }
}
