/*
 * Writes the light or dark palette picked by UiThemes.IsDark into the application resources. It
 * sets three named brushes and type-keyed styles that set the foreground of windows, check boxes,
 * radio buttons and expanders, plus the window background. Applying again replaces the same keys.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PixBatch.App;

/// <summary>Puts the brushes and window styles of the chosen UiThemes theme into the application resources.</summary>
public static class ThemeManager
{
    public static void Apply(string? theme)
    {
        bool dark = UiThemes.IsDark(theme);
        var resources = Application.Current.Resources;
        static SolidColorBrush Brush(string color)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
            // A frozen brush is read-only and can be shared across elements and threads.
            brush.Freeze();
            return brush;
        }
        resources["ErrorForeground"] = Brush(dark ? "#FF8A80" : "#B3261E");
        resources["SuccessForeground"] = Brush(dark ? "#7BD88F" : "#1E7B34");
        resources["PreviewBackground"] = Brush(dark ? "#141517" : "#E6E7E9");
        var foreground = Brush(dark ? "#ECECEC" : "#1B1B1B");
        foreach (var type in new[] { typeof(Window), typeof(CheckBox), typeof(RadioButton), typeof(Expander) })
        {
            var style = new Style(type);
            style.Setters.Add(new Setter(Control.ForegroundProperty, foreground));
            if (type == typeof(Window)) style.Setters.Add(new Setter(Control.BackgroundProperty, Brush(dark ? "#232427" : "#F7F7F8")));
            // Keyed by the Type, so the style becomes the implicit style for that control type.
            resources[type] = style;
        }
    }
}
