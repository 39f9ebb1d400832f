/*
 * Modal prompts: an information box, a yes/no confirmation and a folder picker.
 */
namespace TelneBex.Application.Abstractions;

public interface IDialogService
{
    void Info(string title, string message);

    bool Confirm(string title, string message);

    string? PickFolder(string description);
}
