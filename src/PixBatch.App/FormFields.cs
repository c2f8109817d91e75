/*
 * Builds labeled input rows inside WPF panels and keeps each control under a string key, so
 * dialogs can later read typed values back by key or refill them from an object's properties.
 * Every control raises the shared Edited event when it changes. Numeric reads try the invariant
 * culture first and then the current culture. They throw ArgumentException naming the field's
 * label when the text fails to parse or falls outside the range.
 */
using System.Globalization;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace PixBatch.App;

/// <summary>Labeled fields kept by key; the dialogs read their values back with range checks.</summary>
public sealed class FormFields
{
    /// <summary>
    /// Maps a key to its control and label, using ordinal comparison. A repeated key replaces the
    /// earlier entry, but the earlier row stays in its panel.
    /// </summary>
    private readonly Dictionary<string, (Control Field, string Label)> _fields = new(StringComparer.Ordinal);

    public event Action? Edited;

    private T Add<T>(Panel parent, string key, string label, T field, UIElement? row = null) where T : Control
    {
        _fields[key] = (field, label);
        // Check boxes show their label as Content, so they get no separate label column.
        if (field is CheckBox) { parent.Children.Add(field); return field; }
        var line = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
        var text = new TextBlock { Text = label, Width = 190, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(text, Dock.Left);
        line.Children.Add(text);
        // File passes the text box and browse button together as the row, but the key still maps
        // to the text box itself.
        line.Children.Add(row ?? field);
        parent.Children.Add(line);
        return field;
    }

    public TextBox Text(Panel parent, string key, string label, string value, bool readOnly = false, bool multiline = false)
    {
        var box = new TextBox { Text = value ?? "", IsReadOnly = readOnly, AcceptsReturn = multiline, MinHeight = multiline ? 54 : 0,
            TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap };
        box.TextChanged += (_, _) => Edited?.Invoke();
        return Add(parent, key, label, box);
    }

    public CheckBox Check(Panel parent, string key, string label, bool value)
    {
        var box = new CheckBox { Content = label, IsChecked = value, Margin = new Thickness(0, 4, 0, 4) };
        box.Checked += (_, _) => Edited?.Invoke();
        box.Unchecked += (_, _) => Edited?.Invoke();
        return Add(parent, key, label, box);
    }

    public ComboBox Choice(Panel parent, string key, string label, object[] values, object selected)
    {
        // SelectedIndex becomes -1 (nothing selected) when selected is not in values; IndexOf
        // matches with Equals.
        var box = new ComboBox { ItemsSource = values, SelectedIndex = Array.IndexOf(values, selected) };
        box.SelectionChanged += (_, _) => Edited?.Invoke();
        return Add(parent, key, label, box);
    }

    public TextBox File(Panel parent, string key, string label, string value, bool folder)
    {
        var box = new TextBox { Text = value ?? "" };
        box.TextChanged += (_, _) => Edited?.Invoke();
        var browse = new Button { Content = UiText.T("common.browse"), Margin = new Thickness(4, 0, 0, 0) };
        browse.Click += (_, _) =>
        {
            if (folder)
            {
                // The current text seeds the start folder, and cancelling the dialog leaves the
                // text unchanged.
                var dialog = new OpenFolderDialog { InitialDirectory = box.Text };
                if (dialog.ShowDialog() == true) box.Text = dialog.FolderName;
            }
            else
            {
                var dialog = new OpenFileDialog { FileName = box.Text };
                if (dialog.ShowDialog() == true) box.Text = dialog.FileName;
            }
        };
        var row = new DockPanel();
        DockPanel.SetDock(browse, Dock.Right);
        row.Children.Add(browse);
        row.Children.Add(box);
        return Add(parent, key, label, box, row);
    }

    public static void Note(Panel parent, string text) =>
        parent.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Opacity = 0.75, Margin = new Thickness(0, 2, 0, 6) });

    /// <summary>
    /// Each reader casts to the control type it expects. It throws KeyNotFoundException for an
    /// unknown key and InvalidCastException for the wrong kind of control. C returns default when
    /// nothing is selected or the item isn't a T.
    /// </summary>
    public string S(string key) => ((TextBox)_fields[key].Field).Text;
    public bool B(string key) => ((CheckBox)_fields[key].Field).IsChecked == true;
    public T C<T>(string key) => ((ComboBox)_fields[key].Field).SelectedItem is T value ? value : default!;
    public double D(string key, double minimum, double maximum) => Number(key, minimum, maximum);
    public int I(string key, int minimum, int maximum) => Number(key, minimum, maximum);

    // Numbers are written in the invariant culture; what the user types in the UI culture is read too.
    private T Number<T>(string key, T minimum, T maximum) where T : INumber<T>
    {
        string text = S(key).Trim();
        // Example: "1,5" fails in the invariant culture because NumberStyles.Float has no
        // thousands separator, then parses as 1.5 in a culture with a comma decimal; "1.5" parses
        // on the first try. Both bounds are inclusive: I(key, 1, 100) accepts 1 and 100.
        return (T.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
                || T.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value)) && value >= minimum && value <= maximum
            ? value
            : throw new ArgumentException(UiText.Tf("fields.range", _fields[key].Label, minimum, maximum));
    }

    /// <summary>Shows the values of <paramref name="source"/>'s properties in the fields keyed prefix + property name.</summary>
    public void UpdateFrom(object source, string prefix)
    {
        foreach (var property in source.GetType().GetProperties())
        {
            if (!_fields.TryGetValue(prefix + property.Name, out var entry)) continue;
            var value = property.GetValue(source);
            switch (entry.Field)
            {
                // The value is written in the invariant culture to match the culture Number tries
                // first; null becomes an empty string.
                case TextBox box: box.Text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""; break;
                case CheckBox box: box.IsChecked = value is true; break;
                // Matches by Equals against ItemsSource, which must be an object[] as Choice sets
                // it; a value that isn't found clears the selection.
                case ComboBox box: box.SelectedIndex = Array.IndexOf((object[])box.ItemsSource, value); break;
            }
        }
    }
}
