/*
 * Downloads, patches and verifies game files under a folder, reporting progress. UpdateAsync works
 * from a local manifest. GenerateManifestAsync builds a folder's manifest lines, and
 * IntegrityGuard parses those lines with GameUpdater.ParseManifest.
 */
using TelneBex.Domain;

namespace TelneBex.Application.Abstractions;

public interface IGameUpdater
{
    Task DownloadAndInstallAsync(string extractPath, string gameName, IProgress<OperationProgress>? progress = null);

    Task<bool> UpdateAsync(string[] localManifest, string extractPath, IProgress<OperationProgress>? progress = null);

    Task<bool> VerifyAndRepairAsync(string extractPath, IProgress<OperationProgress>? progress = null);

    Task<string[]> GenerateManifestAsync(string gamePath, IProgress<OperationProgress>? progress = null);
}
