/*
 * Builds the dark dialog in code and shows it modally. Show can be called from any thread: it
 * moves itself to the UI thread, picks an owner for centring and blocks until the window closes.
 * The constructor presets the result so that any close not made through a button still returns a
 * defined value, and each button overwrites it just before closing. Header, Card and DialogButton
 * are internal static builders, so other dialogs can share the same look.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TelneBex.Application.Abstractions;
using WpfColor = System.Windows.Media.Color;
using WpfFontFamily = System.Windows.Media.FontFamily;

namespace TelneBex.Presentation.Views;

/// <summary>
/// Диалог в стиле SystemCheckWindow: тёмная карточка, шапка с заголовком и ✕, текст с переносом,
/// кнопки OK или Да/Нет из ключей локализации. Закрытие через ✕ даёт OK или No.
/// </summary>
public sealed class CustomMessageBox : Window
{
    /// <summary>
    /// Message text taller than this many device-independent pixels scrolls instead of stretching
    /// the window.
    /// </summary>
    private const double MESSAGE_MAX_HEIGHT = 400;

    /// <summary>
    /// One shared FontFamily, resolved by family name, for all the text built here.
    /// </summary>
    private static readonly WpfFontFamily Font = new("RobotoCondensed");

    /// <summary>
    /// The value Show returns; after the constructor sets it, only button clicks change it.
    /// </summary>
    private CustomMessageBoxResult _result;

    private CustomMessageBox(ILocalizationService loc, string title, string message, CustomMessageBoxButtons buttons)
    {
        // Close in Header, like any close that bypasses the buttons, leaves this value, so a YesNo
        // box returns No and an OK box returns OK.
        _result = buttons == CustomMessageBoxButtons.YesNo ? CustomMessageBoxResult.No : CustomMessageBoxResult.OK;

        Title = title;
        Width = 480;
        // Width stays at 480 while the height follows the content, which the scroll cap keeps
        // bounded.
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        WindowStyle = WindowStyle.None;
        // WPF allows transparency only with WindowStyle.None; it lets the Card's alpha-240
        // background show through without a system frame.
        AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent;

        var root = new StackPanel();

        // The header's ✕ gets this window to close.
        root.Children.Add(Header(this, title));

        var content = new StackPanel { Margin = new Thickness(30, 18, 30, 20) };
        content.Children.Add(new ScrollViewer
        {
            MaxHeight = MESSAGE_MAX_HEIGHT,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(0, 0, 0, 18),
            Content = new TextBlock
            {
                Text = message,
                Foreground = new SolidColorBrush(WpfColor.FromRgb(0xD7, 0xD7, 0xD7)),
                FontFamily = Font,
                FontSize = 14,
                TextWrapping = TextWrapping.Wrap
            }
        });

        // Buttons run left to right, and each DialogButton brings its own 10px right margin as
        // spacing.
        var buttonRow = new StackPanel { Orientation = Orientation.Horizontal };
        if (buttons == CustomMessageBoxButtons.YesNo)
        {
            // Yes is the primary button, so Enter chooses Yes.
            buttonRow.Children.Add(MakeButton(loc.Get("BtnYes"), CustomMessageBoxResult.Yes, true));
            buttonRow.Children.Add(MakeButton(loc.Get("BtnNo"), CustomMessageBoxResult.No, false));
        }
        else
        {
            // OK is primary and therefore the default for Enter.
            buttonRow.Children.Add(MakeButton(loc.Get("BtnOk"), CustomMessageBoxResult.OK, true));
        }
        content.Children.Add(buttonRow);
        root.Children.Add(content);

        Content = Card(root);
        // With no system title bar, pressing the left button on the window drags it; buttons
        // handle their own press, so clicking them does not start a drag.
        MouseLeftButtonDown += (_, _) => DragMove();
    }

    /// <summary>The 30px header of the dark dialogs: title at 25% white and a ✕ that closes the window.</summary>
    internal static Border Header(Window window, string title)
    {
        var header = new Grid { Height = 30, Background = new SolidColorBrush(WpfColor.FromRgb(0x31, 0x30, 0x30)) };
        // The title and the ✕ share one grid cell; the title's 50px right margin keeps it clear of
        // the 40px-wide button aligned to the right.
        header.Children.Add(new TextBlock
        {
            Text = title.ToUpper(),
            Foreground = new SolidColorBrush(Colors.White) { Opacity = 0.25 },
            FontFamily = Font,
            FontWeight = FontWeights.SemiBold,
            FontSize = 16,
            Margin = new Thickness(10, 0, 50, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        });
        var close = new Button
        {
            Content = "✕",
            Width = 40,
            Background = new SolidColorBrush(WpfColor.FromRgb(0xCE, 0x42, 0x1F)),
            Foreground = new SolidColorBrush(WpfColor.FromRgb(37, 37, 37)),
            BorderThickness = new Thickness(0),
            FontWeight = FontWeights.Bold,
            Cursor = System.Windows.Input.Cursors.Hand,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        // Closes whichever window was passed in, so that window's preset result stands.
        close.Click += (_, _) => window.Close();
        header.Children.Add(close);
        // A 1px bottom border separates the header from the content.
        return new Border
        {
            BorderBrush = new SolidColorBrush(WpfColor.FromRgb(0x22, 0x22, 0x22)),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = header
        };
    }

    /// <summary>The dark card with its 2px outline that holds a dialog's content.</summary>
    internal static Border Card(UIElement child) => new()
    {
        Background = new SolidColorBrush(WpfColor.FromArgb(240, 0x31, 0x30, 0x30)),
        BorderBrush = new SolidColorBrush(WpfColor.FromRgb(0x31, 0x30, 0x30)),
        BorderThickness = new Thickness(2),
        Child = child
    };

    /// <summary>
    /// Может вызываться из фонового потока: тогда весь вызов переносится в UI-поток.
    /// </summary>
    public static CustomMessageBoxResult Show(ILocalizationService loc, string title, string message, CustomMessageBoxButtons buttons)
    {
        // With no WPF Application the dispatcher is null, and the box is built on the calling
        // thread.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // Invoke blocks the background caller until the dialog closes; the recursive call then
        // runs on the UI thread, where CheckAccess is true.
        if (dispatcher != null && !dispatcher.CheckAccess())
            return dispatcher.Invoke(() => Show(loc, title, message, buttons));

        var box = new CustomMessageBox(loc, title, message, buttons);
        // Takes the first window that is both active and visible; when none is, the box centres on
        // the screen and has no owner.
        Window? owner = System.Windows.Application.Current?.Windows.OfType<Window>()
            .FirstOrDefault(w => w.IsActive && w.IsVisible);
        if (owner != null)
        {
            box.Owner = owner;
            box.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            box.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        // ShowDialog returns only after Close, so the result read next is final.
        box.ShowDialog();
        return box._result;
    }

    /// <summary>
    /// Each button stores its result first and then closes, so Show reads that choice rather than
    /// the default.
    /// </summary>
    private Button MakeButton(string text, CustomMessageBoxResult result, bool primary)
    {
        var button = DialogButton(text, primary);
        // Only the primary button is default, so Enter never picks No.
        button.IsDefault = primary;
        button.Click += (_, _) =>
        {
            _result = result;
            Close();
        };
        return button;
    }

    /// <summary>A dialog button: green with black text when primary, dark with white text otherwise.</summary>
    internal static Button DialogButton(string text, bool primary) => new()
    {
        Content = new TextBlock
        {
            Text = text,
            Foreground = primary ? System.Windows.Media.Brushes.Black : System.Windows.Media.Brushes.White,
            FontFamily = Font,
            FontWeight = FontWeights.Bold,
            FontSize = 16
        },
        Background = primary
            ? new SolidColorBrush(WpfColor.FromRgb(0x5D, 0x72, 0x38))
            : new SolidColorBrush(WpfColor.FromRgb(0x25, 0x25, 0x25)),
        BorderThickness = new Thickness(0),
        Padding = new Thickness(20, 8, 20, 8),
        Margin = new Thickness(0, 0, 10, 0),
        MinWidth = 120,
        Height = 40,
        Cursor = System.Windows.Input.Cursors.Hand
    };
}
