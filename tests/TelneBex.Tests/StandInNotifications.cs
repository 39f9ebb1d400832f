using TelneBex.Application.Abstractions;

namespace TelneBex.Tests;

/// <summary>Records the titles of tray notices.</summary>
public sealed class StandInNotifications : INotificationService
{
    public List<string> Titles { get; } = new();

    public void Notify(string title, string message) => Titles.Add(title);
}
