/*
 * Game states, from not installed through the busy states to ready and playing.
 */
namespace TelneBex.Domain;

public enum GameStatus
{
    NotInstalled,
    Downloading,
    Updating,
    VerifyingFiles,
    NeedsUpdate,
    ReadyToPlay,
    Playing
}
