/*
 * Runs one device-code sign-in at a time inside a borderless card. Each StartAsync asks
 * IAccountService for a challenge, shows its user code, opens the verification URL, and then
 * awaits the outcome under a token owned by that run. A retry replaces the token source and a
 * window close cancels it, so a run that was overtaken drops its late results instead of writing
 * to the UI. Approval sets DialogResult. Denial, expiry, failure or an exception shows a localized
 * message and a retry button.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TelneBex.Application.Abstractions;
using WpfColor = System.Windows.Media.Color;
using WpfFontFamily = System.Windows.Media.FontFamily;

namespace TelneBex.Presentation.Views;

/// <summary>
/// Вход по коду устройства в стиле SystemCheckWindow: показывает код, открывает страницу
/// подтверждения в браузере и ждёт ответа. Approved закрывает окно с DialogResult = true;
/// закрытие окна отменяет ожидание.
/// </summary>
public sealed class LoginWindow : Window
{
    private static readonly WpfFontFamily Font = new("RobotoCondensed");

    private readonly IAccountService _account;
    private readonly ILocalizationService _loc;
    private readonly TextBlock _code;
    private readonly TextBlock _status;
    private readonly Button _openButton;
    private readonly Button _retryButton;

    /// <summary>
    /// Token source of the run in progress. StartAsync replaces it and Closing cancels it.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Empty until the first challenge arrives. OpenUrl does nothing while it is empty.
    /// </summary>
    private string _url = "";

    public LoginWindow(IAccountService account, ILocalizationService loc)
    {
        _account = account;
        _loc = loc;

        Title = loc.Get("LoginTitle");
        Width = 420;
        // The width is fixed and the height follows the content, so longer localized text makes
        // the window taller.
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ResizeMode = ResizeMode.NoResize;
        // WPF allows AllowsTransparency only with WindowStyle.None. Together with the transparent
        // background, this leaves the card from CustomMessageBox.Card as the only visible frame.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent;

        var root = new StackPanel();

        root.Children.Add(CustomMessageBox.Header(this, Title));

        var content = new StackPanel { Margin = new Thickness(30, 18, 30, 20) };
        content.Children.Add(new TextBlock
        {
            Text = loc.Get("LoginIntro"),
            Foreground = new SolidColorBrush(WpfColor.FromRgb(0xD7, 0xD7, 0xD7)),
            FontFamily = Font,
            FontSize = 14,
            FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap
        });
        _code = new TextBlock
        {
            Foreground = new SolidColorBrush(WpfColor.FromRgb(0xD0, 0x9B, 0x42)),
            FontFamily = Font,
            FontWeight = FontWeights.Black,
            FontSize = 40,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 14, 0, 10)
        };
        content.Children.Add(_code);
        _status = new TextBlock
        {
            Foreground = new SolidColorBrush(Colors.White) { Opacity = 0.75 },
            FontFamily = Font,
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 16)
        };
        content.Children.Add(_status);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        _openButton = CustomMessageBox.DialogButton(loc.Get("LoginOpenBrowser"), true);
        // Reopens the same verification URL, for when the automatic open in StartAsync did not
        // reach a browser.
        _openButton.Click += (_, _) => OpenUrl();
        _retryButton = CustomMessageBox.DialogButton(loc.Get("LoginRetry"), true);
        // Starts over with a new challenge. StartAsync first cancels whatever run is still going.
        _retryButton.Click += (_, _) => StartAsync();
        buttons.Children.Add(_openButton);
        buttons.Children.Add(_retryButton);
        content.Children.Add(buttons);
        root.Children.Add(content);

        Content = CustomMessageBox.Card(root);
        // With no system title bar, a left-button press anywhere on the window drags it.
        MouseLeftButtonDown += (_, _) => DragMove();
        Loaded += (_, _) => StartAsync();
        // Cancels the current run so that none of its later steps touch a closing window.
        Closing += (_, _) => _cts?.Cancel();
    }

    /// <summary>
    /// Async void, because it is started from event handlers. Every exception is caught inside it,
    /// so none reaches the dispatcher.
    /// </summary>
    private async void StartAsync()
    {
        _cts?.Cancel();
        var cts = new CancellationTokenSource();
        // The local copy keeps this run's token fixed even after a later call has replaced _cts.
        _cts = cts;
        var ct = cts.Token;

        // Both buttons stay hidden while a challenge is requested, so a retry cannot start a
        // second request in the middle of this one.
        _code.Text = "…";
        _status.Text = _loc.Get("LoginStarting");
        _openButton.Visibility = Visibility.Collapsed;
        _retryButton.Visibility = Visibility.Collapsed;

        try
        {
            var challenge = await _account.StartLoginAsync(ct);
            // A retry or a close happened during the await. Returning here leaves the UI to the
            // newer run, or to the closing window.
            if (ct.IsCancellationRequested) return;

            _url = challenge.VerificationUrl;
            _code.Text = challenge.UserCode;
            _status.Text = _loc.Get("LoginWaiting");
            _openButton.Visibility = Visibility.Visible;
            // The browser is opened once automatically. After that, only the open button opens it
            // again.
            OpenUrl();

            var outcome = await _account.WaitForApprovalAsync(challenge, ct);
            if (ct.IsCancellationRequested) return;

            switch (outcome)
            {
                case LoginOutcome.Approved:
                    // On a window opened with ShowDialog, as MainWindow.ShowLogin does, setting
                    // DialogResult closes it. The Closing handler then cancels a token this run no
                    // longer uses.
                    DialogResult = true;
                    break;
                case LoginOutcome.Denied:
                    ShowFailure(_loc.Get("LoginDenied"));
                    break;
                case LoginOutcome.Expired:
                    ShowFailure(_loc.Get("LoginExpired"));
                    break;
                case LoginOutcome.Failed:
                    ShowFailure(_loc.Get("LoginErrFailed"));
                    break;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // окно закрывается
        }
        catch (AccountException ex)
        {
            // AccountException carries a localization key, so the service picks which message is
            // shown. The check keeps a cancelled run silent.
            if (!ct.IsCancellationRequested) ShowFailure(_loc.Get(ex.Key));
        }
        catch (Exception)
        {
            // Any other error gets the generic failure text, and only for a run that is still
            // current.
            if (!ct.IsCancellationRequested) ShowFailure(_loc.Get("LoginErrFailed"));
        }
    }

    /// <summary>
    /// Swaps the open button for retry, so after a failure the only action left is a new challenge.
    /// _url keeps the old address.
    /// </summary>
    private void ShowFailure(string text)
    {
        _status.Text = text;
        _openButton.Visibility = Visibility.Collapsed;
        _retryButton.Visibility = Visibility.Visible;
    }

    private void OpenUrl()
    {
        if (string.IsNullOrEmpty(_url)) return;
        try
        {
            // UseShellExecute lets the OS open the URL with its default handler. Without it, .NET
            // would try to run the URL as a program.
            Process.Start(new ProcessStartInfo(_url) { UseShellExecute = true });
        }
        catch (Exception)
        {
            // браузер не открылся: код на экране, кнопка позволяет попробовать снова
        }
    }
}
