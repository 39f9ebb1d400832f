/*
 * IDialogService double that records what the code under test showed and replays answers the test
 * sets beforehand.
 */
using TelneBex.Application.Abstractions;

namespace TelneBex.Tests;

/// <summary>
/// Records Info and Confirm calls; Confirm runs OnConfirm once, then answers ConfirmAnswer;
/// PickFolder gives Folder.
/// </summary>
public sealed class StandInDialogs : IDialogService
{
    public List<(string Title, string Message)> Infos { get; } = new();
    public List<string> Confirms { get; } = new();
    public bool ConfirmAnswer { get; set; } = true;
    public string? Folder { get; set; }
    public Action? OnConfirm { get; set; }

    public IEnumerable<string> InfoTitles => Infos.Select(i => i.Title);

    public void Info(string title, string message) => Infos.Add((title, message));

    public bool Confirm(string title, string message)
    {
        Confirms.Add(title);
        // OnConfirm is cleared before it is invoked, so a Confirm raised from inside the callback,
        // or any later one, does not run it again.
        var onConfirm = OnConfirm;
        OnConfirm = null;
        onConfirm?.Invoke();
        return ConfirmAnswer;
    }

    public string? PickFolder(string description) => Folder;

    /// <summary>
    /// Only the records are emptied; ConfirmAnswer, Folder and OnConfirm keep their values.
    /// </summary>
    public void Clear()
    {
        Infos.Clear();
        Confirms.Clear();
    }
}
