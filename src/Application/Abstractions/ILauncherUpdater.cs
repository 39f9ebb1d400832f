/*
 * Checks the server for another launcher version and installs it.
 */
namespace TelneBex.Application.Abstractions;

public interface ILauncherUpdater
{
    Task CheckUpdateAsync();
}
