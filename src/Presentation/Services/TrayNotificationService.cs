/*
 * Shows desktop notifications as balloon tips on one tray icon, which is created visible and shown
 * for the life of the service. Calls from other threads are marshalled to the WPF dispatcher, and
 * any failure is swallowed, so Notify never throws. Dispose hides the icon before disposing it,
 * and errors there are ignored too.
 */
using System.Drawing;
using System.Windows.Forms;
using TelneBex.Application.Abstractions;

namespace TelneBex.Presentation.Services;

public sealed class TrayNotificationService : INotificationService, IDisposable
{
    private readonly NotifyIcon _icon;

    public TrayNotificationService()
    {
        _icon = new NotifyIcon
        {
            Icon = LoadAppIcon(),
            Visible = true,
            Text = "AlriNo Launcher"
        };
    }

    public void Notify(string title, string message)
    {
        try
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            // Invoke is synchronous, so a background caller blocks until the balloon is shown.
            // With no WPF application running, the balloon is shown on the calling thread.
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                dispatcher.Invoke(() => ShowBalloon(title, message));
                return;
            }
            ShowBalloon(title, message);
        }
        catch
        {
        }
    }

    private void ShowBalloon(string title, string message)
    {
        _icon.Visible = true;
        _icon.ShowBalloonTip(5000, title, message, ToolTipIcon.Info);
    }

    /// <summary>
    /// Uses the icon associated with the running executable; if the path is missing, extraction
    /// fails or it returns null, the default application icon is used.
    /// </summary>
    private static Icon LoadAppIcon()
    {
        try
        {
            var path = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(path))
            {
                var icon = Icon.ExtractAssociatedIcon(path);
                if (icon != null) return icon;
            }
        }
        catch
        {
        }
        return SystemIcons.Application;
    }

    public void Dispose()
    {
        try
        {
            _icon.Visible = false;
            _icon.Dispose();
        }
        catch
        {
        }
    }
}
