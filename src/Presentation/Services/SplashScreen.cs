using System.Windows.Threading;
using TelneBex.Presentation.Views;

namespace TelneBex.Presentation.Services;

/// <summary>
/// Splash window runs on its own STA thread with its own dispatcher loop, so it stays responsive
/// while the main UI thread is still starting.
/// </summary>
public sealed class SplashScreen
{
    private readonly ManualResetEventSlim _ready = new(false);
    private Thread? _thread;
    private SplashWindow? _window;

    public void Show()
    {
        _thread = new Thread(() =>
        {
            try
            {
                _window = new SplashWindow();
                _window.Show();
                _ready.Set();
                Dispatcher.Run();
            }
            catch
            {
                // Signals on failure too, so Show never blocks the full wait on a window that
                // failed to build.
                _ready.Set();
            }
        }) { IsBackground = true, Name = "SplashScreen" };

        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
        // Waits at most 2 seconds for the window; startup goes on while the splash thread is still
        // building it, and Close waits for it.
        _ready.Wait(2000);
    }

    public void Close()
    {
        // Waits for the splash thread to finish building the window, so a window that took longer
        // than Show's wait is still closed. Clears the field first so a second Close is a no-op.
        _ready.Wait();
        var w = _window;
        _window = null;
        if (w == null) return;
        try
        {
            w.Dispatcher.Invoke(() =>
            {
                try { w.Close(); } catch { }
                // Ends the splash thread's Dispatcher.Run loop; without it the thread would keep
                // running.
                w.Dispatcher.InvokeShutdown();
            });
        }
        catch { }
    }
}
