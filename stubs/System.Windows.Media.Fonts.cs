// Stand-in for WPF's installed-font list (Fonts, Typeface, GlyphTypeface) on non-Windows hosts: reads the machine's fonts through fontconfig.
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;

namespace System.Windows.Media;

public enum StyleSimulations
{
    None = 0
}

public static class Fonts
{
    /// <summary>
    /// Each read runs fc-list and builds a new collection from its output, where WPF lists the
    /// typefaces of the fonts installed in the Windows fonts folder.
    /// </summary>
    public static ICollection<Typeface> SystemTypefaces => [.. GlyphTypeface.Query("fc-list").Select(glyph => new Typeface(glyph))];
}

public class Typeface
{
    private readonly GlyphTypeface _glyph;

    internal Typeface(GlyphTypeface glyph) => _glyph = glyph;

    /// <summary>
    /// This stub always hands back its face and returns true, while WPF returns false where no
    /// single glyph typeface backs the typeface, as with a composite font.
    /// </summary>
    public bool TryGetGlyphTypeface(out GlyphTypeface glyphTypeface)
    {
        glyphTypeface = _glyph;
        return true;
    }
}

public class GlyphTypeface
{
    private const string Format = @"%{file}\t%{index}\t%{weight}\t%{width}\t%{slant}\t%{family}\t%{familylang}\n";

    private GlyphTypeface()
    {
    }

    public GlyphTypeface(Uri typefaceSource)
    {
        var face = Query("fc-query", "-i", typefaceSource.Fragment is ['#', .. var index] ? index : "0",
            typefaceSource.LocalPath).FirstOrDefault() ?? throw new FileFormatException($"No font face in {typefaceSource}.");
        (FontUri, Style, Weight, Stretch, FamilyNames, Win32FamilyNames) =
            (face.FontUri, face.Style, face.Weight, face.Stretch, face.FamilyNames, face.Win32FamilyNames);
    }

    public Uri FontUri { get; private init; }

    // fontconfig lists the faces that font files hold, never simulated ones.
    public StyleSimulations StyleSimulations => StyleSimulations.None;

    public FontStyle Style { get; private init; }

    public FontWeight Weight { get; private init; }

    public FontStretch Stretch { get; private init; }

    // Per language: the first family fontconfig names (the typographic one) and the last (the Win32 one).
    public IDictionary<CultureInfo, string> FamilyNames { get; private init; }

    public IDictionary<CultureInfo, string> Win32FamilyNames { get; private init; }

    internal static List<GlyphTypeface> Query(string tool, params string[] arguments)
    {
        var start = new ProcessStartInfo(tool) { RedirectStandardOutput = true };
        foreach (string argument in (string[])["--format=" + Format, .. arguments])
            start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        string[] lines = process.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
        process.WaitForExit();
        var faces = new List<GlyphTypeface>();
        foreach (string[] field in lines.Select(line => line.Split('\t')))
        {
            if (field.Length != 7 || !double.TryParse(field[2], CultureInfo.InvariantCulture, out double weight) ||
                !double.TryParse(field[3], CultureInfo.InvariantCulture, out double width) || !int.TryParse(field[4], out int slant))
                continue;
            string[] names = field[5].Split(','), languages = field[6].Split(',');
            var family = new Dictionary<CultureInfo, string>();
            var win32 = new Dictionary<CultureInfo, string>();
            for (int i = 0; i < names.Length; i++)
            {
                var culture = CultureInfo.GetCultureInfo(i < languages.Length ? languages[i] : "en");
                family.TryAdd(culture, names[i]);
                win32[culture] = names[i];
            }
            faces.Add(new GlyphTypeface
            {
                FontUri = new Uri(new Uri(field[0]), field[1] == "0" ? "" : "#" + field[1]),
                Style = slant >= 110 ? FontStyles.Oblique : slant >= 100 ? FontStyles.Italic : FontStyles.Normal,
                Weight = new FontWeight((int)Math.Round(FcWeightToOpenTypeDouble(weight))),
                Stretch = new FontStretch(1 + new[] { 57, 69, 81, 94, 107, 119, 138, 175 }.Count(limit => width >= limit)),
                FamilyNames = family,
                Win32FamilyNames = win32
            });
        }
        return faces;
    }

    [DllImport("libfontconfig.so.1")]
    private static extern double FcWeightToOpenTypeDouble(double weight);
}
