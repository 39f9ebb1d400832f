using TelneBex.Application.Abstractions;
using TelneBex.Domain;

namespace TelneBex.Infrastructure.Security;

/// <summary>
/// After start-up, compares the installed game with the server's manifest in the background and
/// asks the player through a tray notice to run the file check when they differ. It repairs
/// nothing and never throws.
/// </summary>
public sealed class IntegrityGuard(
    IGameService game,
    IGameUpdater updater,
    IApiClient api,
    INotificationService notify,
    ILocalizationService loc,
    IAppLogger logger) : IIntegrityGuard
{
    public Task RunAsync() => Task.Run(CheckAsync);

    private async Task CheckAsync()
    {
        try
        {
            if (game.GetStatus() != GameStatus.ReadyToPlay)
            {
                logger.Log("Integrity", "игра не готова к запуску — проверку пропускаю");
                return;
            }

            await api.EnsureStorageInitializedAsync();
            var local = GameUpdater.ParseManifest(await updater.GenerateManifestAsync(game.GamePath));
            var server = await GameUpdater.GetServerManifestAsync(api);

            // Changed or missing files, then files the server does not list.
            var differing = server
                .Where(kv => !local.TryGetValue(kv.Key, out var hash) ||
                             !string.Equals(hash, kv.Value, StringComparison.OrdinalIgnoreCase))
                .Select(kv => kv.Key)
                .Concat(GameUpdater.ComputeStaleFiles(local, server))
                .ToList();

            if (differing.Count == 0)
            {
                logger.Log("Integrity", $"файлы игры совпадают с сервером ({server.Count})");
                return;
            }

            logger.Log("Integrity", $"файлы игры отличаются от сервера ({differing.Count}): {string.Join(", ", differing)}");
            notify.Notify(loc.Get("NotifyIntegrityTitle"), loc.Get("NotifyIntegrityMsg"));
        }
        catch (Exception ex)
        {
            logger.LogException("Integrity", ex);
        }
    }
}
