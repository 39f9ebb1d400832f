/*
 * Builds a fixed-size, borderless progress window: a header with a title and a close button, a
 * large caption, a horizontal bar and a stage line below it. The caption is set once from the
 * constructor argument. After that, the caller drives the window through UpdateProgress, which
 * stretches the bar's fill and can replace the stage text. The fill is a left-aligned Border whose
 * width is computed against a 350-pixel track, so that constant and the track's width must match.
 * The close button closes the window directly and reports nothing back.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TelneBex.Presentation.Views;

/// <summary>
/// Окно с прогрессом обновления. Border-обёртка 2px (#313030), без скруглений,
/// шрифт RobotoCondensed, кнопка закрытия в шапке. Внутри главный текст,
/// горизонтальная прогресс-полоса и подпись этапа.
/// </summary>
public class UpdateProgressWindow : Window
{
    /// <summary>
    /// Both are created in the constructor and changed later by UpdateProgress, which is why they
    /// are fields.
    /// </summary>
    private Border progressIndicator;
    private TextBlock statusText;
    private readonly string _progressText;

    public UpdateProgressWindow(string progressText)
    {
        _progressText = progressText;

        // With WindowStyle None this title is not drawn inside the window; the header shows its
        // own upper-case text instead.
        Title = "AlriNo Launcher";
        Width = 450;
        Height = 180;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ResizeMode = ResizeMode.NoResize;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent;

        // Обёртка-карточка как у SystemCheckWindow.
        var card = new Border
        {
            Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x31, 0x30, 0x30)),
            CornerRadius = new CornerRadius(0),
            BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x31, 0x30, 0x30)),
            BorderThickness = new Thickness(2)
        };

        // Корневой контент: шапка + прогресс + статус.
        var rootPanel = new Grid();
        // Row 0 sizes to the 30-pixel header and row 1 takes the rest: 180 minus the 2-pixel
        // border on top and bottom leaves 176, so the content row gets 146.
        rootPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        rootPanel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        // Шапка 30px в едином стиле с SystemCheckWindow.
        var header = new Border
        {
            Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x31, 0x30, 0x30)),
            Height = 30,
            VerticalAlignment = VerticalAlignment.Top,
            CornerRadius = new CornerRadius(0),
            BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x22, 0x22, 0x22)),
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
        Grid.SetRow(header, 0);
        var headerContent = new Grid();
        var titleText = new TextBlock
        {
            Text = "ALRINO LAUNCHER",
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 255, 255)) { Opacity = 0.25 },
            FontFamily = new System.Windows.Media.FontFamily("RobotoCondensed")
        };
        var headerButtons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0)
        };
        // BrushConverter.ConvertFrom returns object, so the result is cast to a brush.
        var closeBtn = new Button
        {
            Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#CE421F"),
            Content = "✕",
            Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(37, 37, 37)),
            Width = 40,
            Height = 30,
            BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand,
            FontSize = 14,
            FontWeight = FontWeights.Bold
        };
        closeBtn.Click += (s, e) => Close();
        headerButtons.Children.Add(closeBtn);
        headerContent.Children.Add(headerButtons);
        // The title and the buttons share one Grid cell. The title is added last so it is drawn
        // above; it is left-aligned and the button panel right-aligned, so the title does not
        // cover the close button.
        headerContent.Children.Add(titleText);
        header.Child = headerContent;
        rootPanel.Children.Add(header);

        // Контент: крупная надпись + горизонтальная полоса + подпись этапа.
        var content = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 10)
        };
        Grid.SetRow(content, 1);

        // Главный текст — крупный, светлый, жирный.
        var mainText = new TextBlock
        {
            Text = _progressText,
            Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#D7D7D7"),
            FontSize = 20,
            FontWeight = FontWeights.Black,
            FontFamily = new System.Windows.Media.FontFamily("RobotoCondensed"),
            Margin = new Thickness(0, 0, 0, 20),
            TextAlignment = TextAlignment.Center
        };

        // This 350 is the full track width, and UpdateProgress multiplies by the same number;
        // changing one without the other makes 100 percent miss the end of the track.
        var progressPanel = new Grid
        {
            Width = 350,
            Height = 15
        };

        var progressBackground = new Border
        {
            Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#252525"),
            CornerRadius = new CornerRadius(0)
        };

        // The fill starts at zero width. It sits left-aligned in the same cell as the background,
        // so it grows from the left edge, and because it is added second it is drawn over the
        // background.
        progressIndicator = new Border
        {
            Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#D09B42"),
            CornerRadius = new CornerRadius(0),
            HorizontalAlignment = HorizontalAlignment.Left,
            Width = 0,
            RenderTransform = new TranslateTransform()
        };

        progressPanel.Children.Add(progressBackground);
        progressPanel.Children.Add(progressIndicator);

        statusText = new TextBlock
        {
            Text = "",
            Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 255, 255)) { Opacity = 0.5 },
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            FontFamily = new System.Windows.Media.FontFamily("RobotoCondensed"),
            Margin = new Thickness(0, 12, 0, 0),
            TextAlignment = TextAlignment.Center
        };

        content.Children.Add(mainText);
        content.Children.Add(progressPanel);
        content.Children.Add(statusText);
        rootPanel.Children.Add(content);

        card.Child = rootPanel;
        Content = card;
        MouseLeftButtonDown += (s, e) => DragMove();
    }

    /// <summary>
    /// Sets the fill width to 350 × percent / 100, so 40 gives 140 pixels and 100 fills the track.
    /// A negative percent gives a negative width, which WPF rejects with an ArgumentException, and
    /// values above 100 exceed the track. Like any change to these controls, it has to run on the
    /// window's UI thread.
    /// </summary>
    public void UpdateProgress(double percent, string status = null)
    {
        progressIndicator.Width = 350 * (percent / 100);
        // A null status keeps the previous stage text, while an empty string clears it.
        if (status != null)
        {
            statusText.Text = status;
        }
    }
}
