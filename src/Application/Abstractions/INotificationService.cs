/*
 * Shows the player a titled notice, as IntegrityGuard does when files differ.
 */
namespace TelneBex.Application.Abstractions;

public interface INotificationService
{
    void Notify(string title, string message);
}
