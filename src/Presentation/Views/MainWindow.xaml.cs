/*
 * Code-behind for the main window's account strip, content lists and sign-in dialog. LoginAsync
 * loads launcher and view-model state and reports whether credentials exist. ShowLogin opens the
 * device-code dialog when asked to or when credentials are missing, and then shows this window;
 * the view model's LoginRequired event also leads there. LoadContentAsync fills the news, video
 * and social lists from the data store. RefreshAccount runs after each change of sign-in state and
 * repaints the nick, the avatar and the login and logout buttons from IAccountService.GetCurrent.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Extensions.DependencyInjection;
using TelneBex.Application.Abstractions;
using TelneBex.Presentation.ViewModels;

namespace TelneBex.Presentation.Views;

/// <summary>
/// Главное окно: кнопки и статус привязаны к MainWindowViewModel, здесь только строка аккаунта,
/// новости, видео, ссылки и окно входа.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Number of posts requested in one content load.
    /// </summary>
    private const int POSTS_PAGE_SIZE = 10;
    /// <summary>
    /// Number of videos requested in one content load.
    /// </summary>
    private const int VIDEOS_PAGE_SIZE = 6;

    private readonly MainWindowViewModel _viewModel;
    private readonly ILauncherService _launcher;
    private readonly IContentService _content;
    private readonly IAppDataStore _store;
    private readonly IAccountService _account;
    private readonly IAvatarService _avatars;
    private readonly ILocalizationService _loc;
    private readonly IDialogService _dialogs;
    private readonly IServiceProvider _services;
    private readonly IAppLogger _logger;
    /// <summary>
    /// The image XAML puts in AvatarImage. It is restored before every avatar load so that a
    /// previous account's picture never lingers.
    /// </summary>
    private readonly ImageSource _avatarPlaceholder;

    /// <summary>
    /// Non-null only while the dialog is open. ShowLogin uses it to avoid opening a second one.
    /// </summary>
    private LoginWindow? _loginWindow;

    public MainWindow(
        MainWindowViewModel viewModel, ILauncherService launcher, IContentService content,
        IAppDataStore store, IAccountService account, IAvatarService avatars,
        ILocalizationService loc, IDialogService dialogs, IServiceProvider services, IAppLogger logger)
    {
        _viewModel = viewModel;
        _launcher = launcher;
        _content = content;
        _store = store;
        _account = account;
        _avatars = avatars;
        _loc = loc;
        _dialogs = dialogs;
        _services = services;
        _logger = logger;

        InitializeComponent();
        DataContext = viewModel;
        // Must follow InitializeComponent, because AvatarImage exists only after it.
        _avatarPlaceholder = AvatarImage.Source;
        // Passes false, so the dialog opens only when there are no credentials.
        viewModel.LoginRequired += (_, _) => ShowLogin(false);
        // Paints the strip from whatever account the service already holds, before LoginAsync has
        // run.
        RefreshAccount();
    }

    /// <summary>
    /// Пинг сервера и проверка обновления лаунчера, затем статус игры и строка аккаунта.
    /// </summary>
    public async Task<bool> LoginAsync()
    {
        await _launcher.Load();
        await _viewModel.InitializeAsync();
        RefreshAccount();
        // Reports HasCredentials after initialization. A false result means ShowLogin(false) will
        // open the dialog.
        return _account.HasCredentials;
    }

    public async Task LoadContentAsync()
    {
        // Posts and then videos are loaded one after the other. The lists below read _store only
        // once both loads are done.
        await _content.LoadPostsAsync(POSTS_PAGE_SIZE);
        await _content.LoadVideosAsync(VIDEOS_PAGE_SIZE);

        // Копии списков: ItemsControl не видит изменений обычного List, поэтому источник заменяется.
        PostsList.ItemsSource = _store.Posts.ToList();
        VideosList.ItemsSource = _store.Videos.ToList();
        // Keys are uppercased for display, for example "site" becomes "SITE". Values pass through
        // unchanged as the link targets.
        SocialList.ItemsSource = _store.SocialLinks
            .Select(l => new KeyValuePair<string, string>(l.Key.ToUpperInvariant(), l.Value))
            .ToList();
    }

    /// <summary>
    /// Открывает окно входа, если игрок не вошёл или вход запрошен явно; затем показывает главное окно.
    /// </summary>
    public void ShowLogin(bool force)
    {
        // LoginRequired or the login button can arrive while the dialog is open. The existing
        // dialog is brought forward instead of opening another.
        if (_loginWindow != null)
        {
            _loginWindow.Activate();
            return;
        }

        if (force || !_account.HasCredentials)
        {
            // Resolved on each opening, because a closed WPF window cannot be shown again. This
            // needs the container to hand out a new instance each time.
            _loginWindow = _services.GetRequiredService<LoginWindow>();
            // WPF throws if Owner is a window that has never been shown. On the first sign-in,
            // before Show, the dialog therefore opens without an owner, centred on screen.
            if (IsVisible) _loginWindow.Owner = this;
            // ShowDialog blocks until the dialog closes. The finally clears the field even if it
            // throws, so a later call can open a new dialog.
            try { _loginWindow.ShowDialog(); }
            finally { _loginWindow = null; }
        }

        // Runs whether the dialog was approved, closed or skipped, so the strip always matches the
        // current account before the window appears.
        RefreshAccount();
        Show();
    }

    /// <summary>
    /// Async void, so an escaped exception would be rethrown on the dispatcher. Everything is
    /// caught and logged instead.
    /// </summary>
    private async void RefreshAccount()
    {
        try
        {
            var info = _account.GetCurrent();
            bool signedIn = info != null;
            NickText.Text = info?.Nick ?? "";
            // The placeholder is reset first, so an account without an avatar, or one whose load
            // fails, shows no earlier picture.
            AvatarImage.Source = _avatarPlaceholder;
            AvatarImage.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
            LogoutButton.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
            LoginButton.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;

            if (info?.Avatar is not { } hash) return;
            var bytes = await _avatars.GetAsync(hash);
            // За время загрузки игрок мог выйти или сменить учётку.
            if (bytes == null || _account.GetCurrent()?.Avatar != hash) return;
            AvatarImage.Source = LoadJpeg(bytes);
        }
        catch (Exception ex)
        {
            _logger.LogException("MainWindow.RefreshAccount", ex);
        }
    }

    /// <summary>
    /// OnLoad decodes all pixels during EndInit, so disposing the stream when the method returns is
    /// fine. Freeze makes the image read-only and usable from other threads.
    /// </summary>
    private static BitmapImage LoadJpeg(byte[] bytes)
    {
        var image = new BitmapImage();
        using var stream = new MemoryStream(bytes);
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }

    private void OnLogoutClick(object sender, RoutedEventArgs e)
    {
        try
        {
            _account.Logout();
        }
        catch (Exception ex)
        {
            // The exception message fills the localized format's placeholder. The strip is
            // repainted afterwards whether logout succeeded or not.
            _dialogs.Info(_loc.Get("DlgLogoutErrorTitle"), string.Format(_loc.Get("DlgLogoutError"), ex.Message));
        }
        RefreshAccount();
    }

    private void OnLoginClick(object sender, RoutedEventArgs e) => ShowLogin(true);

    private void OnLinkClick(object sender, RoutedEventArgs e)
    {
        // Link elements carry their URL in Tag. A non-string or blank Tag is ignored.
        if ((sender as FrameworkElement)?.Tag is not string url || string.IsNullOrWhiteSpace(url)) return;
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // A failed open is only logged. The user gets no message.
            _logger.LogException("MainWindow.OpenLink", ex);
        }
    }

    private void OnHeaderMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    private void OnMinimizeClick(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
