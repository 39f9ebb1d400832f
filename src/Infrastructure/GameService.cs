/*
 * Manages one locally installed game for the launcher: it resolves the install folder, reads the
 * installed version from Version.json, compares it with the server's GameConfig, and runs install,
 * update, verify, move, delete and save-reset actions through the injected updater, API client and
 * dialog services. Install, update and verify share one atomic operation slot in _operation; an
 * attempt to start one while another holds the slot gets a busy dialog instead. InitAsync must run
 * first so the path fields are set. Several actions then call CheckForUpdateAsync, which refreshes
 * _actualConfig and the _needUpdate flag that GetStatus and PlayAsync read.
 */
using System.IO;
using System.Diagnostics;
using System.Text.Json;

using Microsoft.VisualBasic.FileIO;

using TelneBex.Application.Abstractions;
using TelneBex.Domain;

namespace TelneBex.Infrastructure;

public sealed class GameService(
    IGameUpdater updater,
    IApiClient api,
    IConfigService config,
    IDialogService dialogs,
    ILocalizationService loc,
    INotificationService notify,
    IGameLaunchMonitor monitor) : IGameService
{
    /// <summary>
    /// Used both as the game's folder name under the install path and as the executable's base
    /// name, so the exe is expected at installPath\GameName\GameName.exe.
    /// </summary>
    public const string GameName = "RustX";
    public const string DotExe = ".exe";

    /// <summary>
    /// Parent folder chosen by the user or by GetDefaultInstallPath; the two fields below are
    /// always derived from it by RecomputePaths, so they must not be assigned on their own.
    /// </summary>
    private string _installPath;
    private string _gamePath;
    private string _gamePathExe;

    /// <summary>
    /// Stored as an int rather than the enum so Interlocked.CompareExchange and Volatile can
    /// operate on it.
    /// </summary>
    private int _operation = (int)GameOperation.Idle;

    // installed version differs from API version
    private volatile bool _needUpdate;

    /// <summary>
    /// Last GameConfig fetched from the API, carrying the server Version and the download Weight.
    /// It stays null until a fetch succeeds, and a failed fetch in CheckForUpdateAsync keeps the
    /// previous value.
    /// </summary>
    private GameConfig _actualConfig;

    public string GamePath => _gamePath;
    public string GamesInstallPath => _installPath;
    public GameConfig ActualConfig => _actualConfig;

    private GameOperation CurrentOperation => (GameOperation)Volatile.Read(ref _operation);
    private bool Updating => CurrentOperation == GameOperation.Updating;
    private bool Downloading => CurrentOperation == GameOperation.Downloading;
    private bool Verifying => CurrentOperation == GameOperation.Verifying;

    /// <summary>
    /// Claims the slot only if it is Idle. Example: while an update holds Updating, InstallAsync's
    /// compare finds Updating instead of Idle, the swap does not happen, and false is returned.
    /// </summary>
    private bool TryBeginOperation(GameOperation op) =>
        Interlocked.CompareExchange(ref _operation, (int)op, (int)GameOperation.Idle) == (int)GameOperation.Idle;

    /// <summary>
    /// Releases the slot unconditionally, whichever operation held it; callers do this in finally
    /// blocks so an exception never leaves the slot taken.
    /// </summary>
    private void EndOperation() => Volatile.Write(ref _operation, (int)GameOperation.Idle);

    private void ShowBusyMessage() => dialogs.Info(loc.Get("DlgBusyTitle"), loc.Get("DlgBusyMsg"));

    private void RecomputePaths()
    {
        // Example: install path D:\Games gives D:\Games\<GameName> and
        // D:\Games\<GameName>\<GameName>.exe.
        _gamePath = Path.Combine(_installPath, GameName);
        _gamePathExe = Path.Combine(_gamePath, $"{GameName}.exe");
    }

    public async Task InitAsync()
    {
        // A default path found here is only kept in memory; unlike SetInstallPath, this method
        // does not write it back to config.
        var installPath = config.GameInstallPath;
        if (string.IsNullOrEmpty(installPath))
            installPath = GetDefaultInstallPath();

        _installPath = installPath;
        RecomputePaths();
        // Forces the state back to Idle. ChangeInstallPathAsync calls this only while no operation
        // runs.
        EndOperation();
        await CheckForUpdateAsync();
    }

    /// <summary>
    /// Persists the new path to config and rebuilds the derived paths without checking the
    /// operation slot; callers must ensure nothing is running.
    /// </summary>
    public void SetInstallPath(string path)
    {
        _installPath = path;
        config.GameInstallPath = path;
        RecomputePaths();
    }

    /// <summary>
    /// Moves an existing installation to a new parent folder, or just switches the path when
    /// nothing is installed. Every refusal or failure shows a dialog and leaves the current path in
    /// place.
    /// </summary>
    public async Task ChangeInstallPathAsync(string newInstallPath)
    {
        if (string.IsNullOrWhiteSpace(newInstallPath)) return;
        // The updater writes into the current folder, so the path stays while an operation runs.
        if (CurrentOperation != GameOperation.Idle)
        {
            ShowBusyMessage();
            return;
        }

        // Counts as installed only when both the game folder and its exe exist; a folder without
        // the exe is not moved.
        var gameInstalled =
            !string.IsNullOrEmpty(_gamePath) && Directory.Exists(_gamePath) && File.Exists(_gamePathExe);
        if (!gameInstalled) // нечего переносить
        {
            // With no game to move, the new path is saved and InitAsync re-resolves paths and
            // rechecks the version against the new location.
            SetInstallPath(newInstallPath);
            await InitAsync();
            return;
        }

        if (IsGameRunning(_gamePathExe))
        {
            dialogs.Info(loc.Get("DlgGameRunningTitle"), loc.Get("DlgCloseBeforeMove"));
            return;
        }

        var oldGamePath = _gamePath;
        var newGamePath = Path.Combine(newInstallPath, GameName);
        // Full paths are compared case-insensitively, so D:\Games\X and d:\games\x\ are treated as
        // the same target and the method returns without a dialog.
        if (string.Equals(Path.GetFullPath(oldGamePath), Path.GetFullPath(newGamePath),
                StringComparison.OrdinalIgnoreCase))
            return;

        // The target game folder must be absent or empty, so the move never merges into existing
        // files.
        if (Directory.Exists(newGamePath) &&
            Directory.EnumerateFileSystemEntries(newGamePath).Any())
        {
            dialogs.Info(loc.Get("DlgErrorTitle"), string.Format(loc.Get("DlgTargetNotEmpty"), newGamePath));
            return;
        }

        if (!dialogs.Confirm(loc.Get("DlgMoveTitle"), string.Format(loc.Get("DlgMoveConfirm"), oldGamePath, newGamePath)))
            return;

        try
        {
            // Runs the blocking move on the thread pool. SetInstallPath runs only after the move
            // returns, so an exception keeps the old path, which still points at the files.
            await Task.Run(() => FileSystem.MoveDirectory(oldGamePath, newGamePath));
            SetInstallPath(newInstallPath);
            dialogs.Info(loc.Get("DlgDoneTitle"), string.Format(loc.Get("DlgMoved"), newGamePath));
        }
        catch (Exception ex)
        {
            dialogs.Info(loc.Get("DlgMoveErrorTitle"), ex.Message);
        }

        // Runs after both a successful and a failed move, so the update flag reflects whichever
        // location is now current.
        await CheckForUpdateAsync();
    }

    /// <summary>
    /// Tries D:\&lt;GameName&gt;\Game first. If the D:\ root does not exist it uses C:\ instead. If
    /// that fails, it falls back to the user's Documents folder. Exceptions from that last
    /// CreateDirectory are not caught and reach the caller.
    /// </summary>
    private static string GetDefaultInstallPath()
    {
        var driveLetter = "D:\\";
        var installPath = Path.Combine(driveLetter, GameName, "Game");
        try
        {
            if (!Directory.Exists(driveLetter))
            {
                driveLetter = "C:\\";
                installPath = Path.Combine(driveLetter, GameName, "Game");
            }

            if (!Directory.Exists(installPath))
                Directory.CreateDirectory(installPath);
        }
        catch (Exception)
        {
            installPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), GameName, "Game");
            Directory.CreateDirectory(installPath);
        }

        return installPath;
    }

    // определение версии игры
    private static bool GetInstallVersion(string gameFolderPath, out string version)
    {
        // Set before the try so every failing path returns false with an empty string.
        version = "";

        try
        {
            var jsonPath = Path.Combine(gameFolderPath, "Version.json");
            if (!File.Exists(jsonPath))
                return false;

            // Expects an object GameVersion with three numeric properties; for Major_Version 1,
            // Minor_Version 4, Patch_Version 2 the result is "1.4.2". A missing file, malformed
            // JSON or non-numeric value returns false, the last two via the catch.
            using var doc = JsonDocument.Parse(File.ReadAllText(jsonPath));
            var root = doc.RootElement;
            if (!root.TryGetProperty("GameVersion", out var gameVersion))
                return false;

            if (gameVersion.TryGetProperty("Major_Version", out var maj) &&
                gameVersion.TryGetProperty("Minor_Version", out var min) &&
                gameVersion.TryGetProperty("Patch_Version", out var patch))
            {
                var major = maj.GetInt32();
                var minor = min.GetInt32();
                var patchVer = patch.GetInt32();
                version = $"{major}.{minor}.{patchVer}";
                return true;
            }
        }
        catch
        {
            // ignored
        }

        return false;
    }

    /// <summary>Читает установленную версию игры из Version.json. Не выбрасывает исключений.</summary>
    public bool TryGetInstalledVersion(out string version) => GetInstallVersion(_gamePath, out version);

    // состояние лаунчера
    public GameStatus GetStatus()
    {
        // Checks run in priority order: with the exe present, verifying beats updating, then a
        // pending update, then a running process, then ready. Downloading is reported only while
        // the exe is still absent.
        var status = GameStatus.NotInstalled;
        if (string.IsNullOrWhiteSpace(_installPath)) return status;

        if (!string.IsNullOrEmpty(_gamePath) &&
            File.Exists(_gamePathExe))
        {
            if (Verifying)
                status = GameStatus.VerifyingFiles;
            else if (Updating)
                status = GameStatus.Updating;
            else if (_needUpdate)
                status = GameStatus.NeedsUpdate;
            // check player is in game
            else if (IsGameRunning(_gamePathExe))
                status = GameStatus.Playing;
            else
                status = GameStatus.ReadyToPlay;
        }
        else if (Downloading)
        {
            status = GameStatus.Downloading;
        }

        return status;
    }

    // запущен ли процесс игры (точное совпадение полного пути к .exe)
    internal static bool IsGameRunning(string gameExePath)
    {
        // Narrows candidates by process name, then requires the main module's full path to match,
        // so a same-named exe from another folder does not count.
        var name = Path.GetFileNameWithoutExtension(gameExePath);
        var fullPath = Path.GetFullPath(gameExePath);
        foreach (var process in Process.GetProcessesByName(name))
        {
            // Each Process from GetProcessesByName is disposed whether or not it matches.
            using (process)
            {
                string path;
                try
                {
                    path = process.MainModule?.FileName;
                }
                catch (Exception)
                {
                    // Reading MainModule can throw for processes the launcher may not inspect;
                    // those are skipped rather than treated as the game.
                    continue;
                }

                if (path != null &&
                    string.Equals(Path.GetFullPath(path), fullPath, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }

        return false;
    }

    public async Task PlayAsync(IProgress<OperationProgress> progress = null)
    {
        // Refreshes the version first so a launch never starts on a version flagged as outdated.
        await CheckForUpdateAsync();
        if (_needUpdate)
        {
            dialogs.Info(loc.Get("DlgUpdateTitle"), string.Format(loc.Get("DlgNeedGameUpdate"), _actualConfig.Version));
            return;
        }

        if (monitor.ShouldOfferHelp()) // прошлый запуск вылетел — предлагаем проверить целостность
        {
            var verify = dialogs.Confirm(loc.Get("GameCrashTitle"), loc.Get("GameCrashMsg"));
            // Reset runs before the answer is acted on, so the crash prompt is not repeated on the
            // next launch whichever choice was made.
            monitor.Reset();
            if (verify)
            {
                // When verification is chosen, this call ends after it and the game is not
                // started; the user launches again afterwards.
                await VerifyAsync(progress);
                return;
            }
        }

        try
        {
            var process = Process.Start(new ProcessStartInfo { FileName = _gamePathExe, UseShellExecute = true });
            // The started process is handed to the monitor, which feeds ShouldOfferHelp on the
            // next PlayAsync.
            monitor.TrackLaunch(process);
        }
        catch (Exception ex)
        {
            dialogs.Info(loc.Get("DlgErrorTitle"), string.Format(loc.Get("DlgLaunchError"), ex.Message));
        }
    }

    // Сверяем сервер скачивается архив во временную папку, а после распаковки занимает примерно
    // столько же места в папке установки. И сначала диск установки (финальный результат), и диск
    // %TEMP% (где лежит архив) проверяются против размера, который сервер заявил в GameConfig.Weight.
    private bool HasEnoughDiskSpace(string installPath, string weightMb, out string message)
    {
        message = "";
        // Weight is a megabyte count sent as text; a missing, non-numeric or non-positive value
        // skips the check and allows installation.
        if (!long.TryParse(weightMb, out var sizeMb) || sizeMb <= 0)
            return true;

        var archiveBytes = sizeMb * 1024L * 1024L;

        try
        {
            var installRoot = Path.GetPathRoot(Path.GetFullPath(installPath));
            var tempRoot = Path.GetPathRoot(Path.GetFullPath(Path.GetTempPath()));
            if (installRoot == null || tempRoot == null) return true;

            var sameDrive = string.Equals(installRoot, tempRoot, StringComparison.OrdinalIgnoreCase);

            // на одном диске под архив и распакованные файлы нужно ~2x, на разных — только установка
            var requiredInstall = (long)((archiveBytes + (sameDrive ? archiveBytes : 0)) * 1.10);

            var installFree = new DriveInfo(installRoot).AvailableFreeSpace;
            if (installFree < requiredInstall)
            {
                // Sizes in the message are whole MiB, produced by integer division of the byte
                // counts.
                message = string.Format(loc.Get("DlgDiskSpaceInstall"), installRoot,
                    requiredInstall / (1024 * 1024),
                    installFree / (1024 * 1024));
                return false;
            }

            if (!sameDrive)
            {
                var tempFree = new DriveInfo(tempRoot).AvailableFreeSpace;
                if (tempFree < archiveBytes)
                {
                    message = string.Format(loc.Get("DlgDiskSpaceTemp"), tempRoot,
                        archiveBytes / (1024 * 1024),
                        tempFree / (1024 * 1024));
                    return false;
                }
            }

            return true;
        }
        catch
        {
            return true; // не смогли измерить свободное место — не блокируем установку
        }
    }

    // установка игры
    public async Task InstallAsync(IProgress<OperationProgress> progress = null)
    {
        // Claims the slot as Downloading, which GetStatus reports while the exe does not exist
        // yet.
        if (!TryBeginOperation(GameOperation.Downloading))
        {
            ShowBusyMessage();
            return;
        }

        var success = false;
        try
        {
            // Any return inside this try still passes through finally, so cancelling the folder
            // picker releases the slot.
            if (string.IsNullOrWhiteSpace(_installPath))
            {
                var picked = dialogs.PickFolder(loc.Get("DlgPickInstallFolder"));
                if (!string.IsNullOrEmpty(picked))
                {
                    SetInstallPath(picked);
                }
                else
                {
                    dialogs.Info(loc.Get("DlgCancelTitle"), loc.Get("DlgNoFolderInstallCancelled"));
                    return;
                }
            }

            await api.EnsureStorageInitializedAsync();
            // Fetched here rather than relying on the cached value so the space check uses the
            // current Weight. A null config passes null to HasEnoughDiskSpace, which then allows
            // the install.
            _actualConfig = await api.GetAsync<GameConfig>("GetGameConfig");

            if (!HasEnoughDiskSpace(_installPath, _actualConfig?.Weight, out var spaceMessage))
            {
                dialogs.Info(loc.Get("DlgNoSpaceTitle"), spaceMessage);
                return;
            }

            await updater.DownloadAndInstallAsync(_installPath, GameName, progress);
            // Set only after the updater returns, so each caught exception below leaves success
            // false and skips shortcuts and success dialogs.
            success = true;
        }
        catch (MirrorFailureReportedException)
        {
            // сбой зеркала уже передан на сервер
        }
        catch (RateLimitedException)
        {
            dialogs.Info(loc.Get("DlgServerBusyTitle"), loc.Get("DlgServerBusyMsg"));
        }
        catch (Exception ex)
        {
            dialogs.Info(loc.Get("DlgErrorTitle"), string.Format(loc.Get("DlgInstallError"), ex.Message));
        }
        finally
        {
            EndOperation();
        }

        // Runs after finally has released the slot, so shortcut creation and dialogs never keep
        // the operation busy.
        if (success)
        {
            var launcherExePath = Environment.ProcessPath;
            CreateDesktopShortcutNative("xLauncher", launcherExePath);

            // Same location as _gamePathExe, rebuilt from _installPath; the game shortcut is
            // created only if the installer actually produced the exe.
            var gameExePath = Path.Combine(_installPath, GameName, GameName + DotExe);
            if (File.Exists(gameExePath))
                CreateDesktopShortcutNative(GameName, gameExePath);

            notify.Notify(loc.Get("NotifyInstalledTitle"), loc.Get("NotifyInstalledMsg"));
            dialogs.Info(loc.Get("DlgSuccessTitle"), string.Format(loc.Get("DlgInstalled"), _installPath));
        }
    }

    /// <summary>
    /// обновление игры
    /// </summary>
    /// <param name="progress"></param>
    public async Task UpdateAsync(IProgress<OperationProgress> progress = null)
    {
        if (!TryBeginOperation(GameOperation.Updating))
        {
            ShowBusyMessage();
            return;
        }

        var success = false;
        try
        {
            await api.EnsureStorageInitializedAsync();

            progress?.Report(new OperationProgress(0, "проверка данных..."));

            // The manifest is built from the local game folder; its entries are then passed to the
            // updater's UpdateAsync.
            var files = await updater.GenerateManifestAsync(_gamePath, progress);
            // An empty manifest ends the update without the success message. CheckForUpdateAsync
            // still runs afterwards.
            if (files.Length == 0) return;

            // The updater's boolean decides whether the success notification appears; an exception
            // shows the error dialog and leaves success false.
            success = await updater.UpdateAsync(files, _gamePath, progress);
        }
        catch (Exception ex)
        {
            dialogs.Info(loc.Get("DlgErrorTitle"), string.Format(loc.Get("DlgUpdateError"), ex.Message));
        }
        finally
        {
            EndOperation();
        }

        // Called after the slot is released so the refreshed _needUpdate is in place before the
        // success dialog appears.
        await CheckForUpdateAsync();
        if (success)
        {
            notify.Notify(loc.Get("NotifyUpdatedTitle"), loc.Get("NotifyUpdatedMsg"));
            dialogs.Info(loc.Get("DlgSuccessTitle"), string.Format(loc.Get("DlgUpdated"), _installPath));
        }
    }

    /// <summary>
    /// Проверяет каждый локальный файл игры против манифеста сервера и перекачивает расхождения.
    /// </summary>
    public async Task VerifyAsync(IProgress<OperationProgress> progress = null)
    {
        // PlayAsync also calls this after a crash prompt, so the same busy check applies there.
        if (!TryBeginOperation(GameOperation.Verifying))
        {
            ShowBusyMessage();
            return;
        }

        var success = false;
        try
        {
            await api.EnsureStorageInitializedAsync();

            // The updater both compares and repairs files; its boolean only controls the
            // completion notification.
            success = await updater.VerifyAndRepairAsync(_gamePath, progress);
        }
        catch (Exception ex)
        {
            dialogs.Info(loc.Get("DlgErrorTitle"), string.Format(loc.Get("DlgVerifyError"), ex.Message));
        }
        finally
        {
            EndOperation();
        }

        await CheckForUpdateAsync();
        if (success)
        {
            notify.Notify(loc.Get("NotifyVerifiedTitle"), loc.Get("NotifyVerifiedMsg"));
            dialogs.Info(loc.Get("DlgDoneTitle"), loc.Get("DlgVerifyDone"));
        }
    }

    /// <summary>Удаляет папку игры _gamePath целиком (в корзину). После удаления статус => NotInstalled.</summary>
    public async Task DeleteAsync()
    {
        // Guards run in order: the folder exists, the game is not running, the target is not a
        // drive root, the target lies under the install path, and the folder contains the exe or
        // Version.json. Only then is the user asked to confirm.
        if (string.IsNullOrWhiteSpace(_gamePath) || !Directory.Exists(_gamePath))
        {
            dialogs.Info(loc.Get("DlgErrorTitle"), loc.Get("DlgGameFolderNotFound"));
            return;
        }

        if (IsGameRunning(_gamePathExe))
        {
            dialogs.Info(loc.Get("DlgGameRunningTitle"), loc.Get("DlgCloseBeforeDelete"));
            return;
        }

        // Trailing backslashes are trimmed on both sides so a root compares equal. Example: D:\
        // becomes D:, and its root D:\ also becomes D:, so deletion is refused.
        var target = Path.GetFullPath(_gamePath).TrimEnd('\\');
        var rootOfTarget = Path.GetPathRoot(target)?.TrimEnd('\\');
        if (string.Equals(target, rootOfTarget, StringComparison.OrdinalIgnoreCase))
        {
            dialogs.Info(loc.Get("DlgErrorTitle"), loc.Get("DlgDeleteRootForbidden"));
            return;
        }

        var installRoot = Path.GetFullPath(_installPath);
        // A case-insensitive prefix check against the full install path.
        if (!target.StartsWith(installRoot, StringComparison.OrdinalIgnoreCase))
        {
            dialogs.Info(loc.Get("DlgErrorTitle"), loc.Get("DlgUnsafePath"));
            return;
        }

        if (!File.Exists(Path.Combine(_gamePath, $"{GameName}.exe")) &&
            !File.Exists(Path.Combine(_gamePath, "Version.json")))
        {
            dialogs.Info(loc.Get("DlgErrorTitle"), loc.Get("DlgNotGameFolder"));
            return;
        }

        var confirm = dialogs.Confirm(loc.Get("DlgDeleteTitle"), string.Format(loc.Get("DlgDeleteConfirm"), _gamePath));
        if (!confirm) return;

        try
        {
            // Sent to the Recycle Bin with the shell's own dialogs shown; an exception from this
            // call is reported by the catch below.
            await Task.Run(() => FileSystem.DeleteDirectory(
                _gamePath,
                UIOption.AllDialogs, // показываем диалоги ошибок/диалог подтверждения
                RecycleOption.SendToRecycleBin)); // в корзину, а не безвозвратно
            // CheckForUpdateAsync leaves this flag untouched when Version.json is missing, so it
            // is cleared here; otherwise an earlier true would remain after the game is gone.
            _needUpdate = false;
            dialogs.Info(loc.Get("DlgDeletedTitle"), loc.Get("DlgDeletedMsg"));
        }
        catch (Exception ex)
        {
            dialogs.Info(loc.Get("DlgDeleteErrorTitle"), ex.Message);
        }
    }

    /// <summary>Удаляет папку Saves в папке игры (с сохранениями игрока) в корзину.</summary>
    public async Task ResetSavesAsync()
    {
        // Uses the same folder and running-process checks as DeleteAsync before touching only the
        // Saves subfolder.
        if (string.IsNullOrWhiteSpace(_gamePath) || !Directory.Exists(_gamePath))
        {
            dialogs.Info(loc.Get("DlgErrorTitle"), loc.Get("DlgGameFolderNotFound"));
            return;
        }

        if (IsGameRunning(_gamePathExe))
        {
            dialogs.Info(loc.Get("DlgGameRunningTitle"), loc.Get("DlgCloseBeforeReset"));
            return;
        }

        var savesPath = Path.Combine(_gamePath, "Saves");
        if (!Directory.Exists(savesPath))
        {
            dialogs.Info(loc.Get("DlgResetSavesTitle"), loc.Get("DlgResetSavesEmpty"));
            return;
        }

        var confirm = dialogs.Confirm(loc.Get("DlgResetSavesTitle"), loc.Get("DlgResetSavesConfirm"));
        if (!confirm) return;

        try
        {
            // Only error dialogs are shown here because the user has already confirmed in the
            // launcher's own dialog.
            await Task.Run(() => FileSystem.DeleteDirectory(
                savesPath,
                UIOption.OnlyErrorDialogs,
                RecycleOption.SendToRecycleBin));
            dialogs.Info(loc.Get("DlgResetSavesTitle"), loc.Get("DlgResetSavesDone"));
        }
        catch (Exception ex)
        {
            dialogs.Info(loc.Get("DlgErrorTitle"), ex.Message);
        }
    }

    // обновление информации об игре
    private async Task CheckForUpdateAsync()
    {
        try
        {
            // A failed request keeps the previous _actualConfig, so the comparison below may use
            // an older server version.
            _actualConfig = await api.GetAsync<GameConfig>("GetGameConfig");
        }
        catch
        {
            // ignored
        }


        // Without a readable Version.json the method returns early and _needUpdate keeps its
        // previous value.
        if (!GetInstallVersion(_gamePath, out var installedVersion)) return;


        if (_actualConfig == null ||
            string.IsNullOrWhiteSpace(_actualConfig.Version)) return;

        // The flag is replaced only when both the installed and server versions are known;
        // VersionUtil.Differs decides the comparison.
        _needUpdate = VersionUtil.Differs(_actualConfig.Version, installedVersion);
    }

    /// <summary>
    /// Writes a .lnk file to the current user's desktop pointing at targetPath, with the target's
    /// own folder as the working directory and the target's first icon; any failure is swallowed so
    /// installation still reports success.
    /// </summary>
    private static void CreateDesktopShortcutNative(string shortcutName, string targetPath)
    {
        try
        {
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            var shortcutPath = Path.Combine(desktop, shortcutName + ".lnk");

            IShellLinkW link = (IShellLinkW)new CShellLink();
            link.SetPath(targetPath);

            // во избежания проблем с подгрузкой библиотек и запуском игры
            var gameDir = Path.GetDirectoryName(targetPath);
            if (!string.IsNullOrEmpty(gameDir))
                link.SetWorkingDirectory(gameDir);

            link.SetIconLocation(targetPath, 0);

            ((IPersistFile)link).Save(shortcutPath, true);
        }
        catch (Exception)
        {
            // ignored
        }
    }
}
