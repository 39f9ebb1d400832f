/*
 * Shows a small borderless, transparent splash window centred on screen, with a logo that slides
 * back and forth inside a clipped dark card. The constructor builds the card and the logo. The
 * Loaded handler then starts an endless animation on the translate transform the logo shares. A
 * 15-second dispatcher timer closes the window as a fallback.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using WpfWindow = System.Windows.Window;
using WpfImage = System.Windows.Controls.Image;
using WpfColor = System.Windows.Media.Color;
using WpfColors = System.Windows.Media.Colors;

namespace TelneBex.Presentation.Views
{
    public sealed class SplashWindow : WpfWindow
    {
        public SplashWindow()
        {
            WindowStyle = WindowStyle.None;
            // WPF requires WindowStyle None whenever AllowsTransparency is true, so these two
            // settings have to stay together.
            AllowsTransparency = true;
            Background = System.Windows.Media.Brushes.Transparent;
            ShowInTaskbar = false;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Topmost = false;
            Width = 200;
            Height = 80;

            // Прямоугольник под капсулу: скругления 0 + clip.
            var card = new Border
            {
                Width = 200,
                Height = 80,
                Background = new System.Windows.Media.SolidColorBrush(WpfColor.FromRgb(0x31, 0x30, 0x30)),
                CornerRadius = new CornerRadius(0),
                BorderBrush = new System.Windows.Media.SolidColorBrush(WpfColor.FromRgb(0x22, 0x22, 0x22)),
                BorderThickness = new Thickness(1),
                ClipToBounds = true
            };

            // НИКАКИХ фоновых текстур в кадре — иначе вся текстура уезжает.
            // Только логотип слева, который двигается внутри фиксированной
            // прямоугольной области (clip у родителя).
            var move = new System.Windows.Media.TranslateTransform(0, 0);
            // If building the image throws, the exception is swallowed and the card is shown
            // empty; the transform is still animated later but has nothing to move.
            try
            {
                var logo = new WpfImage
                {
                    Source = new System.Windows.Media.Imaging.BitmapImage(
                        new Uri("pack://application:,,,/Icons/Icon.jpg", UriKind.Absolute)),
                    Width = 50, Height = 50,
                    Stretch = System.Windows.Media.Stretch.Uniform,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new Thickness(15, 0, 0, 0),
                    RenderTransform = move
                };
                // Fant is WPF's highest-quality bitmap scaling mode, chosen because the source is
                // drawn into a fixed 50x50 box whatever its own size.
                System.Windows.Media.RenderOptions.SetBitmapScalingMode(
                    logo, System.Windows.Media.BitmapScalingMode.Fant);
                card.Child = logo;
            }
            catch { }

            Content = card;

            // ping-pong: логотип мягко елозит в фиксированной капсуле,
            // даже когда идёт прелоад.
            Loaded += (s, e) =>
            {
                // The logo's left edge starts at the 15-pixel margin, so at full travel it sits at
                // 135 and its right edge at 185, still inside the 200-pixel card; a larger travel
                // would push part of it past the clip.
                double travel = 120;
                var anim = new DoubleAnimation
                {
                    From = 0, To = travel,
                    Duration = TimeSpan.FromSeconds(0.85),
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
                };
                move.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, anim);
            };

            // Страховка на случай, если прелоадер завис — не вечный сплеш.
            var safety = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(15)
            };
            // The timer is stopped first so it fires only once; any exception from Close is
            // swallowed, and the tick still runs if the window was already closed elsewhere.
            safety.Tick += (s, e) => { safety.Stop(); try { Close(); } catch { } };
            safety.Start();
        }
    }

}
