/*
 * Launcher start-up loading, which reports success as a boolean.
 */
namespace TelneBex.Application.Abstractions;

public interface ILauncherService
{
    Task<bool> Load();
}
