using System.Diagnostics;
using System.IO;
using TelneBex.Application.Abstractions;
using TelneBex.Domain;

namespace TelneBex.Infrastructure;

/// <summary>
/// Replaces the launcher's own file when the server names another version: the new file is
/// downloaded beside it, the running one moves to .old, the new one takes its place and is
/// started. Any failure is logged and the launcher goes on as it is.
/// </summary>
public sealed class LauncherUpdater : ILauncherUpdater
{
    private const string LAUNCHER_FILE = "AlriNo.exe";

    private readonly IApiClient _api;
    private readonly ILauncherUpdateUi _ui;
    private readonly IAppLogger _logger;
    private readonly string _launcherPath;
    private readonly Action<string> _restart;

    public LauncherUpdater(IApiClient api, ILauncherUpdateUi ui, IAppLogger logger)
        : this(api, ui, logger, Environment.ProcessPath!, Restart)
    {
    }

    internal LauncherUpdater(IApiClient api, ILauncherUpdateUi ui, IAppLogger logger, string launcherPath,
        Action<string> restart)
    {
        _api = api;
        _ui = ui;
        _logger = logger;
        _launcherPath = launcherPath;
        _restart = restart;
    }

    public async Task CheckUpdateAsync()
    {
        var began = false;
        try
        {
            var config = await _api.GetAsync<LauncherConfig>("GetLauncherConfig");
            var current = typeof(LauncherUpdater).Assembly.GetName().Version?.ToString() ?? "";
            if (string.IsNullOrWhiteSpace(config?.Version) || !VersionUtil.Differs(config.Version, current))
            {
                _logger.Log("LauncherUpdate", $"обновление не нужно (версия {current})");
                return;
            }

            _logger.Log("LauncherUpdate", $"новая версия {config.Version}, текущая {current} — обновляюсь");
            _ui.Begin();
            began = true;

            await _api.EnsureStorageInitializedAsync();
            var url = _api.UrlBuild("files/GetGame", new List<UrlArgument>
            {
                new("path", LAUNCHER_FILE),
                new("alt", _api.UseAlt.ToString().ToLower())
            });

            // A part left by an earlier try may belong to another version: start clean.
            var partPath = _launcherPath + ".part";
            DownloadStreaming.TryDelete(partPath);
            var tracker = new ProgressTracker(new UiProgress(_ui), 1, LAUNCHER_FILE);
            await DownloadStreaming.DownloadResumableAsync(_api.ClientBig, url, partPath,
                (total, have) => tracker.StartFile(total, have),
                r => tracker.Advance(r));
            tracker.CompleteFile();

            // The running file can be renamed but not overwritten; the new one then takes its name.
            var oldPath = _launcherPath + ".old";
            File.Move(_launcherPath, oldPath, overwrite: true);
            try
            {
                File.Move(partPath, _launcherPath);
            }
            catch
            {
                File.Move(oldPath, _launcherPath);
                throw;
            }

            _logger.Log("LauncherUpdate", $"лаунчер заменён версией {config.Version}, перезапуск");
            _ui.Finish();
            _restart(_launcherPath);
        }
        catch (Exception ex)
        {
            _logger.LogException("LauncherUpdate", ex);
            if (began)
                _ui.Finish();
        }
    }

    private static void Restart(string launcherPath)
    {
        Process.Start(new ProcessStartInfo(launcherPath) { UseShellExecute = true });
        Environment.Exit(0);
    }

    /// <summary>Hands each report straight to the update window, which marshals it itself.</summary>
    private sealed class UiProgress(ILauncherUpdateUi ui) : IProgress<OperationProgress>
    {
        public void Report(OperationProgress value) => ui.Report(value);
    }
}
