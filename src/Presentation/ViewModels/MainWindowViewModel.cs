/*
 * Drives the main launcher window: observable properties feed button labels, the status line,
 * progress and installed size, while commands call the game, API, config and localization
 * services. Async commands run through RunGuardedAsync, which sets IsBusy, and OnIsBusyChanged
 * re-queries every command so only one guarded operation runs at a time. After game operations
 * RefreshStatus re-reads the game status and rebuilds the texts; a language change refreshes them
 * as well.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelneBex.Application.Abstractions;
using TelneBex.Domain;

namespace TelneBex.Presentation.ViewModels;

public partial class MainWindowViewModel : ObservableObject
{
    private readonly IGameService _game;
    private readonly ILocalizationService _loc;
    private readonly IConfigService _config;
    private readonly IApiClient _api;
    private readonly IDialogService _dialogs;
    private readonly IAccountService _account;

    [ObservableProperty] private int _progressValue;
    [ObservableProperty] private bool _progressVisible;
    [ObservableProperty] private bool _gameInstalled;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _mirrorButtonText;
    [ObservableProperty] private string _languageButtonText;
    [ObservableProperty] private string _systemCheckButtonText;
    public event EventHandler? LoginRequired;

    private const int CREDENTIALS_RETRY_DELAY_MS = 300;

    public IAsyncRelayCommand PlayCommand { get; }
    public IAsyncRelayCommand VerifyCommand { get; }
    public IAsyncRelayCommand DeleteCommand { get; }
    public IAsyncRelayCommand ResetSavesCommand { get; }
    public IAsyncRelayCommand BrowseInstallPathCommand { get; }
    public IAsyncRelayCommand CycleMirrorCommand { get; }
    public IRelayCommand CycleLanguageCommand { get; }
    public IRelayCommand ToggleSystemCheckCommand { get; }

    [ObservableProperty] private string _playButtonText = "";
    [ObservableProperty] private string _statusLine = "RustX";
    [ObservableProperty] private string _gameWeightText = "[0 Б]";

    public MainWindowViewModel(
        IGameService game, ILocalizationService loc, IConfigService config,
        IApiClient api, IDialogService dialogs, IAccountService account)
    {
        _game = game;
        _loc = loc;
        _config = config;
        _api = api;
        _dialogs = dialogs;
        _account = account;

        // Every command is disabled while IsBusy; the two synchronous ones share that CanExecute
        // but do not set IsBusy themselves.
        PlayCommand = new AsyncRelayCommand(() => RunGuardedAsync(ExecutePlayAsync), () => !IsBusy);
        VerifyCommand = new AsyncRelayCommand(() => RunGuardedAsync(ExecuteVerifyAsync), () => !IsBusy);
        DeleteCommand = new AsyncRelayCommand(() => RunGuardedAsync(ExecuteDeleteAsync), () => !IsBusy);
        ResetSavesCommand = new AsyncRelayCommand(() => RunGuardedAsync(ExecuteResetSavesAsync), () => !IsBusy);
        BrowseInstallPathCommand = new AsyncRelayCommand(() => RunGuardedAsync(ExecuteBrowseAsync), () => !IsBusy);
        CycleMirrorCommand = new AsyncRelayCommand(() => RunGuardedAsync(ExecuteCycleMirrorAsync), () => !IsBusy);
        CycleLanguageCommand = new RelayCommand(ExecuteCycleLanguage, () => !IsBusy);
        ToggleSystemCheckCommand = new RelayCommand(ExecuteToggleSystemCheck, () => !IsBusy);

        // Backing fields are set directly, so the constructor raises no change notifications.
        _mirrorButtonText = MirrorLabel(_config.MirrorMode);
        _languageButtonText = CurrentLanguageName();
        _systemCheckButtonText = SystemCheckLabel();

        // Language-dependent labels are rebuilt here; the mirror label is not localized and is
        // refreshed by RefreshStatus.
        _loc.LanguageChanged += (_, _) =>
        {
            RefreshStatus();
            LanguageButtonText = CurrentLanguageName();
            SystemCheckButtonText = SystemCheckLabel();
        };
    }

    private async Task RunGuardedAsync(Func<Task> op)
    {
        // Second guard for callers that bypass CanExecute; IsBusy is cleared in finally even when
        // the operation throws, and the exception still propagates.
        if (IsBusy) return;
        IsBusy = true;
        try { await op(); }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Awaits the game service's initialization, then fills all status-bound properties.
    /// </summary>
    public async Task InitializeAsync()
    {
        await _game.InitAsync();
        RefreshStatus();
    }

    public void RefreshStatus()
    {
        var status = _game.GetStatus();

        // Statuses not listed map to an empty label.
        PlayButtonText = status switch
        {
            GameStatus.NotInstalled => _loc.Get("PlayDownload"),
            GameStatus.VerifyingFiles => _loc.Get("PlayChecking"),
            GameStatus.Downloading or GameStatus.Updating => _loc.Get("PlayLoading"),
            GameStatus.NeedsUpdate => _loc.Get("PlayUpdate"),
            GameStatus.ReadyToPlay => _loc.Get("PlayPlay"),
            GameStatus.Playing => _loc.Get("PlayRunning"),
            _ => ""
        };

        StatusLine = ComputeDescription(status);
        GameInstalled = status != GameStatus.NotInstalled;
        // Recomputed on every refresh by walking the whole install folder.
        GameWeightText = ComputeWeight(_game.GamePath);
        MirrorButtonText = MirrorLabel(_config.MirrorMode);
    }

    private string ComputeDescription(GameStatus status)
    {
        // Installed states show the locally read version, or an error text when it cannot be read;
        // otherwise the remote config supplies size and version, e.g. weight 512 and version 1.2
        // give "[512мб] RustX v1.2", while Downloading shows just RustX.
        if (status != GameStatus.NotInstalled && status != GameStatus.Downloading)
        {
            if (!_game.TryGetInstalledVersion(out var version))
                return _loc.Get("StatusError");

            return $"RustX v{version}";
        }

        string weight = _game.ActualConfig?.Weight ?? "0";
        string ver = _game.ActualConfig?.Version ?? "?";
        return status == GameStatus.NotInstalled
            ? $"[{weight}мб] RustX v{ver}"
            : "RustX";
    }

    /// <summary>
    /// Progress&lt;T&gt; posts to the synchronization context captured at creation, so callbacks
    /// run on the UI thread when created there; an empty text keeps the previous status line.
    /// </summary>
    private IProgress<OperationProgress> MakeProgress() => new Progress<OperationProgress>(p =>
    {
        ProgressVisible = true;
        ProgressValue = p.Percent;
        if (!string.IsNullOrEmpty(p.Text)) StatusLine = p.Text;
    });

    private async Task ExecutePlayAsync()
    {
        var status = _game.GetStatus();
        // Other statuses, such as Downloading or Playing, only hide progress and refresh.
        switch (status)
        {
            case GameStatus.NotInstalled:
                await _game.InstallAsync(MakeProgress());
                break;

            case GameStatus.NeedsUpdate:
                await _game.UpdateAsync(MakeProgress());
                break;

            case GameStatus.ReadyToPlay:
                if (!await HasCredentialsAsync())
                {
                    // Login is left to the LoginRequired handler; the game is not started in that
                    // case.
                    LoginRequired?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    await _game.PlayAsync(MakeProgress());
                }
                break;
        }

        // Reached only when the awaited call returns; an exception leaves the progress bar
        // visible.
        ProgressVisible = false;
        RefreshStatus();
    }

    private async Task<bool> HasCredentialsAsync()
    {
        if (_account.HasCredentials)
            return true;

        // Checks once more after CREDENTIALS_RETRY_DELAY_MS before reporting no credentials.
        await Task.Delay(CREDENTIALS_RETRY_DELAY_MS);
        return _account.HasCredentials;
    }

    private async Task ExecuteVerifyAsync()
    {
        await _game.VerifyAsync(MakeProgress());
        ProgressVisible = false;
        RefreshStatus();
    }

    private async Task ExecuteDeleteAsync()
    {
        await _game.DeleteAsync();
        RefreshStatus();
    }

    private async Task ExecuteResetSavesAsync()
    {
        await _game.ResetSavesAsync();
    }

    private async Task ExecuteBrowseAsync()
    {
        var folder = _dialogs.PickFolder(_loc.Get("DlgPickInstallFolder"));
        // A cancelled dialog returns null and leaves the install path unchanged.
        if (string.IsNullOrEmpty(folder)) return;

        await _game.ChangeInstallPathAsync(folder);
        RefreshStatus();
    }

    private async Task ExecuteCycleMirrorAsync()
    {
        // Cycles R2 to Alt to Auto and back to R2; any unknown stored value restarts at R2.
        string next = _config.MirrorMode switch
        {
            "R2" => "Alt",
            "Alt" => "Auto",
            _ => "R2"
        };

        // The mode is saved before ApplyMirrorAsync, so it stays saved even if applying fails.
        _config.MirrorMode = next;
        await _api.ApplyMirrorAsync(next);
        MirrorButtonText = MirrorLabel(next);
    }

    /// <summary>
    /// Alt is shown as Edge; every value other than R2 and Alt, including Auto, gets the auto
    /// label.
    /// </summary>
    private static string MirrorLabel(string mode) => mode switch
    {
        "R2" => "R2",
        "Alt" => "Edge",
        _ => "АВТО"
    };

    private void ExecuteCycleLanguage()
    {
        var langs = _loc.Available;
        if (langs.Count == 0) return;

        // If the current code is not found, index stays 0 and the second language is chosen; with
        // three languages and current at index 2, (2+1)%3 wraps to 0. With one language the same
        // code comes back and SetLanguage returns early.
        int index = 0;
        for (int i = 0; i < langs.Count; i++)
            if (string.Equals(langs[i].Code, _loc.Current, StringComparison.OrdinalIgnoreCase)) { index = i; break; }

        var next = langs[(index + 1) % langs.Count];
        _loc.SetLanguage(next.Code);
    }

    private string CurrentLanguageName()
    {
        foreach (var lang in _loc.Available)
            if (string.Equals(lang.Code, _loc.Current, StringComparison.OrdinalIgnoreCase))
                return lang.Name;
        // Falls back to the upper-cased code when it has no entry in Available.
        return _loc.Current.ToUpperInvariant();
    }

    private void ExecuteToggleSystemCheck()
    {
        _config.SystemCheckEnabled = !_config.SystemCheckEnabled;
        SystemCheckButtonText = SystemCheckLabel();
    }

    private string SystemCheckLabel() =>
        _loc.Get(_config.SystemCheckEnabled ? "On" : "Off");

    private static string ComputeWeight(string path)
    {
        try
        {
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path)) return "[0 Б]";
            // Sums every file in all subdirectories; any IO or access error yields the unknown
            // marker.
            long size = Directory.GetFiles(path, "*", SearchOption.AllDirectories)
                                 .Sum(f => new FileInfo(f).Length);
            return $"[{FormatBytes(size)}]";
        }
        catch { return "[ ? ]"; }
    }

    private static string FormatBytes(long bytes)
    {
        string[] u = { "Б", "КБ", "МБ", "ГБ", "ТБ" };
        double d = bytes;
        int i = 0;
        // Divides by 1024 until below 1024 or at the largest unit, e.g. 1536 bytes gives 1.5 of
        // the second unit and 1024 gives 1.
        while (d >= 1024 && i < u.Length - 1) { d /= 1024; i++; }
        return $"{d:0.#} {u[i]}";
    }

    /// <summary>
    /// Generated hook for IsBusy; re-queries every command's CanExecute so buttons disable and
    /// enable with the busy state.
    /// </summary>
    partial void OnIsBusyChanged(bool value)
    {
        PlayCommand.NotifyCanExecuteChanged();
        VerifyCommand.NotifyCanExecuteChanged();
        DeleteCommand.NotifyCanExecuteChanged();
        ResetSavesCommand.NotifyCanExecuteChanged();
        BrowseInstallPathCommand.NotifyCanExecuteChanged();
        CycleMirrorCommand.NotifyCanExecuteChanged();
        CycleLanguageCommand.NotifyCanExecuteChanged();
        ToggleSystemCheckCommand.NotifyCanExecuteChanged();
    }
}
