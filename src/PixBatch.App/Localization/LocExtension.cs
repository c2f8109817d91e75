/*
 * Supplies localized text to XAML: the key given in markup is looked up through UiText.T when the
 * markup is evaluated.
 */
using System.Windows.Markup;

namespace PixBatch.App;

/// <summary>Markup extension for XAML: <c>{l:Loc Toolbar.Add}</c>.</summary>
[MarkupExtensionReturnType(typeof(string))]
public sealed class LocExtension : MarkupExtension
{
    public LocExtension()
    {
    }

    public LocExtension(string key) => Key = key;

    [ConstructorArgument("key")]
    public string Key { get; set; } = "";

    /// <summary>
    /// Returns a plain string, so the text is fixed when the XAML loads and does not follow a later
    /// Initialize call.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) => UiText.T(Key);
}
