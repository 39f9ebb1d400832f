// Stand-in for Ookii.Dialogs.Wpf's VistaFolderBrowserDialog: the package is not served here, so this
// small class offers the members the launcher calls and hands on to WinForms' FolderBrowserDialog.
using System.Windows.Forms;

namespace Ookii.Dialogs.Wpf;

public sealed class VistaFolderBrowserDialog
{
    public string Description { get; set; } = "";

    public bool UseDescriptionForTitle { get; set; }

    public string SelectedPath { get; set; } = "";

    public bool ShowNewFolderButton { get; set; } = true;

    public bool? ShowDialog()
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = Description,
            UseDescriptionForTitle = UseDescriptionForTitle,
            SelectedPath = SelectedPath,
            ShowNewFolderButton = ShowNewFolderButton
        };
        if (dialog.ShowDialog() != DialogResult.OK)
            return false;
        SelectedPath = dialog.SelectedPath;
        return true;
    }
}
