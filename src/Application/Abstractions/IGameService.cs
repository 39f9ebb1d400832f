/*
 * The game's whole lifecycle: status, installed version, install, update, verify, play, delete,
 * save reset and moving the install folder, with progress reported along the way. IntegrityGuard
 * checks that GetStatus is ReadyToPlay before it builds a manifest of GamePath.
 */
using TelneBex.Domain;

namespace TelneBex.Application.Abstractions;

public interface IGameService
{
    string GamePath { get; }

    GameConfig ActualConfig { get; }

    Task InitAsync();

    GameStatus GetStatus();

    bool TryGetInstalledVersion(out string version);

    Task InstallAsync(IProgress<OperationProgress>? progress = null);

    Task UpdateAsync(IProgress<OperationProgress>? progress = null);

    Task VerifyAsync(IProgress<OperationProgress>? progress = null);

    Task PlayAsync(IProgress<OperationProgress>? progress = null);

    Task DeleteAsync();

    Task ResetSavesAsync();

    Task ChangeInstallPathAsync(string newInstallPath);
}
