/*
 * Turns dialog requests into windows: message and yes/no prompts go through CustomMessageBox with
 * localization, and folder picking uses an Ookii Vista folder browser that starts in My Documents.
 */
using System;
using Microsoft.Win32;
using Ookii.Dialogs.Wpf;
using TelneBex.Application.Abstractions;
using TelneBex.Presentation.Views;

namespace TelneBex.Presentation.Services;

public sealed class DialogService : IDialogService
{
    private readonly ILocalizationService _loc;
    public DialogService(ILocalizationService loc) => _loc = loc;

    public void Info(string title, string message)
        => CustomMessageBox.Show(_loc, title, message, CustomMessageBoxButtons.OK);

    /// <summary>
    /// Only an explicit Yes returns true.
    /// </summary>
    public bool Confirm(string title, string message)
        => CustomMessageBox.Show(_loc, title, message, CustomMessageBoxButtons.YesNo) == CustomMessageBoxResult.Yes;

    public string? PickFolder(string description)
    {
        var dlg = new VistaFolderBrowserDialog
        {
            Description = description,
            UseDescriptionForTitle = true,
            SelectedPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            ShowNewFolderButton = true
        };
        // Cancelling yields null, so callers must check before using the path.
        return dlg.ShowDialog() == true ? dlg.SelectedPath : null;
    }
}
