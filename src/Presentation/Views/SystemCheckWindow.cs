/*
 * Builds a borderless, draggable dialog that lists system warnings under an intro text and lets
 * the user continue or opt out of seeing it again. The constructor lays out a header strip, one
 * title-and-message block per warning, a checkbox and a continue button inside a single card, and
 * the window's height follows this content. Clicking the button sets DialogResult to true, and the
 * caller reads DontShowAgain from the checkbox after the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TelneBex.Infrastructure;

namespace TelneBex.Presentation.Views;

/// <summary>
/// Окно первичного системного чека (.NET / VC++ / DirectX / Visual Studio /
/// Secure Boot). Тёмный Border с контуром, полоска-шапка с заголовком.
/// Карточки-предупреждения в одну колонку с тонким отступом снизу,
/// галочка «больше не показывать» и зелёная кнопка «ПРОДОЛЖИТЬ».
/// </summary>
public sealed class SystemCheckWindow : Window
{
    /// <summary>
    /// Kept as a field because its state is read through DontShowAgain after construction, unlike
    /// every other control built here.
    /// </summary>
    private readonly CheckBox _dontShow;

    /// <summary>
    /// IsChecked is a nullable bool, so comparing it with true turns both false and null into
    /// false.
    /// </summary>
    public bool DontShowAgain => _dontShow.IsChecked == true;

    /// <summary>
    /// title and warnings must not be null, because title is upper-cased and warnings is enumerated
    /// with foreach; an empty list puts the checkbox directly after the intro.
    /// </summary>
    public SystemCheckWindow(
        string title,
        string intro,
        IReadOnlyList<SystemWarning> warnings,
        string continueText,
        string dontShowText)
    {
        Title = title;
        Width = 480;
        // Width is fixed and height is measured from the content, so each extra warning makes the
        // window taller rather than adding a scroll.
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ResizeMode = ResizeMode.NoResize;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent;

        // Карточка: тёмный Border + контур, окно целиком таскается.
        var card = new Border
        {
            Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(240, 0x31, 0x30, 0x30)),
            BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x31, 0x30, 0x30)),
            BorderThickness = new Thickness(2)
        };

        var rootPanel = new StackPanel();

        // Полоска-шапка: title полупрозрачным белым.
        var header = new Border
        {
            Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x31, 0x30, 0x30)),
            Height = 30,
            BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x22, 0x22, 0x22)),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(10, 0, 0, 0)
        };
        var headerText = new TextBlock
        {
            Text = title.ToUpper(),
            Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 255, 255)) { Opacity = 0.25 },
            FontFamily = new System.Windows.Media.FontFamily("RobotoCondensed"),
            FontWeight = FontWeights.SemiBold,
            FontSize = 16,
            VerticalAlignment = VerticalAlignment.Center
        };
        header.Child = headerText;
        rootPanel.Children.Add(header);

        var content = new StackPanel { Margin = new Thickness(30, 18, 30, 20) };

        // Вводный текст.
        content.Children.Add(new TextBlock
        {
            Text = intro,
            Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xD7, 0xD7, 0xD7)),
            FontFamily = new System.Windows.Media.FontFamily("RobotoCondensed"),
            FontSize = 14,
            FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        });

        // Карточки-предупреждения: ОДНА колонка, тонкий отступ снизу
        // (Margin=0,0,0,10).
        foreach (var w in warnings)
        {
            // Each warning becomes its own panel: a bulleted bold title, then the message indented
            // 12 pixels beneath it.
            var warningCard = new StackPanel
            {
                Margin = new Thickness(0, 0, 0, 10)
            };

            warningCard.Children.Add(new TextBlock
            {
                Text = "• " + w.Title,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xD0, 0x9B, 0x42)),
                FontFamily = new System.Windows.Media.FontFamily("RobotoCondensed"),
                FontWeight = FontWeights.Bold,
                FontSize = 14,
                TextWrapping = TextWrapping.Wrap
            });
            warningCard.Children.Add(new TextBlock
            {
                Text = w.Message,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 255, 255)) { Opacity = 0.75 },
                FontFamily = new System.Windows.Media.FontFamily("RobotoCondensed"),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(12, 2, 0, 0)
            });

            content.Children.Add(warningCard);
        }

        // Чекбокс «больше не показывать»
        _dontShow = new CheckBox
        {
            Content = dontShowText,
            Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 255, 255)) { Opacity = 0.6 },
            FontFamily = new System.Windows.Media.FontFamily("RobotoCondensed"),
            FontSize = 13,
            Margin = new Thickness(0, 8, 0, 16)
        };
        content.Children.Add(_dontShow);

        // Кнопка «ПРОДОЛЖИТЬ» — зелёная.
        var okButton = new Button
        {
            Content = new TextBlock
            {
                Text = continueText,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x00, 0x00, 0x00)),
                FontFamily = new System.Windows.Media.FontFamily("RobotoCondensed"),
                FontWeight = FontWeights.Bold,
                FontSize = 16
            },
            Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x5D, 0x72, 0x38)),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(20, 10, 20, 10),
            Cursor = System.Windows.Input.Cursors.Hand,
            HorizontalAlignment = HorizontalAlignment.Left,
            MinWidth = 120,
            Height = 40
        };
        // Setting DialogResult closes a window shown with ShowDialog and makes that call return
        // true; on a window opened with Show it throws InvalidOperationException.
        okButton.Click += (_, _) => DialogResult = true;
        content.Children.Add(okButton);
        rootPanel.Children.Add(content);

        card.Child = rootPanel;
        Content = card;
        // A left-button press anywhere starts a window drag, except on controls that handle the
        // press themselves, such as the button and the checkbox.
        MouseLeftButtonDown += (_, _) => DragMove();
    }
}
