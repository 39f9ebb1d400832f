namespace TelneBex.Domain;

/// <summary>
/// Folders inside the game folder that belong to the player, not to the game build: they are
/// never hashed, deleted as stale or removed when empty.
/// </summary>
public static class GameFiles
{
    private static readonly string[] PreservedPrefixes = { "Saves\\" };

    public static bool IsPreserved(string relativePath) =>
        PreservedPrefixes.Any(p => relativePath.StartsWith(p, StringComparison.OrdinalIgnoreCase));
}
