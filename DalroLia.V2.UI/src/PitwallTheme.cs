/*
 * Supplies the shared dark colour palette and small factory helpers that build a bordered panel
 * and an orange action button. Pages get consistent styling from code without XAML resources.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DalroLia.V2.UI
{
    public static class PitwallTheme
    {
        public static readonly Color Carbon = Color.FromRgb(9, 13, 18);
        public static readonly Color Panel = Color.FromRgb(16, 23, 31);
        public static readonly Color PanelRaised = Color.FromRgb(22, 31, 42);
        public static readonly Color GridLine = Color.FromRgb(45, 58, 72);
        public static readonly Color Text = Color.FromRgb(239, 244, 248);
        public static readonly Color Muted = Color.FromRgb(145, 160, 175);
        public static readonly Color RacingOrange = Color.FromRgb(255, 82, 28);
        public static readonly Color SignalGreen = Color.FromRgb(63, 224, 139);
        public static readonly Color WarningAmber = Color.FromRgb(255, 188, 66);
        public static readonly Color FaultRed = Color.FromRgb(255, 76, 92);

        /// <summary>
        /// Each call makes a new, unfrozen brush, so a caller may assign or change the returned
        /// brush without affecting others. ShiftAssistPage calls this on every colour change.
        /// </summary>
        public static SolidColorBrush Brush(Color color)
        {
            return new SolidColorBrush(color);
        }

        /// <summary>
        /// Wraps the content in a rounded Panel-coloured border with a 1-unit GridLine outline and
        /// 22 units of padding. Callers set Width and Margin themselves, as CarCard does.
        /// </summary>
        public static Border Card(UIElement content)
        {
            return new Border
            {
                Background = Brush(Panel),
                BorderBrush = Brush(GridLine),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(22),
                Child = content
            };
        }

        /// <summary>
        /// The caption is upper-cased with the invariant culture, so "Opslaan" shows as OPSLAAN
        /// whatever the UI culture is, and text must not be null. The orange background is only a
        /// default, which the reset button and the toggle refresh overwrite.
        /// </summary>
        public static Button ActionButton(string text)
        {
            return new Button
            {
                Content = text.ToUpperInvariant(),
                Height = 38,
                Padding = new Thickness(18, 0, 18, 0),
                Background = Brush(RacingOrange),
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0),
                FontFamily = new FontFamily("Segoe UI Semibold"),
                FontSize = 12
            };
        }
    }
}
