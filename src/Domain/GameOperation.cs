/*
 * Which long game operation is running, or Idle when none is.
 */
namespace TelneBex.Domain;

public enum GameOperation
{
    Idle,
    Downloading,
    Updating,
    Verifying
}
