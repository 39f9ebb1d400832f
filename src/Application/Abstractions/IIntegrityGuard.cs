/*
 * Starts a check of the installed game against the server.
 */
namespace TelneBex.Application.Abstractions;

public interface IIntegrityGuard
{
    Task RunAsync();
}
