// Stand-in for WPF's font style, weight and stretch values (System.Windows) on non-Windows hosts.
namespace System.Windows;

public readonly record struct FontStyle
{
    private readonly string _name;

    internal FontStyle(string name) => _name = name;

    public override string ToString() => _name;
}

public static class FontStyles
{
    public static FontStyle Normal { get; } = new("Normal");

    public static FontStyle Oblique { get; } = new("Oblique");

    public static FontStyle Italic { get; } = new("Italic");
}

public readonly record struct FontWeight
{
    private readonly int _weight;

    internal FontWeight(int weight) => _weight = weight;

    /// <summary>
    /// A default FontWeight gives 0 here, unlike WPF, where a default value is Normal (400).
    /// </summary>
    public int ToOpenTypeWeight() => _weight;
}

public readonly record struct FontStretch
{
    private readonly int _stretch;

    internal FontStretch(int stretch) => _stretch = stretch;

    public int ToOpenTypeStretch() => _stretch;
}
