/*
 * Shows launcher self-update progress: Begin hides all open app windows and opens a progress
 * window, Report forwards values to it through its dispatcher, and Finish closes it.
 */
using TelneBex.Application.Abstractions;
using TelneBex.Presentation.Views;
using System.Windows;
using System.Windows.Threading;
using TelneBex.Domain;

namespace TelneBex.Presentation.Services;

public sealed class LauncherUpdateUi : ILauncherUpdateUi
{
    private readonly ILocalizationService _loc;
    private UpdateProgressWindow? _progress;

    public LauncherUpdateUi(ILocalizationService loc) => _loc = loc;

    public void Begin()
    {
        foreach (Window win in System.Windows.Application.Current.Windows)
            win.Hide();

        _progress = new UpdateProgressWindow(_loc.Get("LauncherUpdateProgress"));
        _progress.Show();
    }

    public void Report(OperationProgress progress)
    {
        // Copying the field lets Report run from any thread and do nothing before Begin or after
        // Finish.
        var win = _progress;
        win?.Dispatcher.Invoke(() => win.UpdateProgress(progress.Percent, progress.Text));
    }

    public void Finish()
    {
        _progress?.Close();
        _progress = null;
    }
}
