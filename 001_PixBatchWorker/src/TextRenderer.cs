using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;
using ImageMagick;
using PixBatch.Contracts;

namespace PixBatch.Worker;

internal static class CompatibilityTextRenderer
{
    private const string VerifiedSrgbProfile = "480990839931430cf7830d23e5e102bcffb1dccb7471cc4513dd84ff3067d3f1";

    private static int Offset(int value, MeasureUnit unit, int extent) => unit == MeasureUnit.Percent ? checked((int)((long)value * extent / 100)) : value;
    private static bool TryColor(string? value, out Color color)
    {
        color = default;
        if (value is null || value.Length != 7 || value[0] != '#' || value.Skip(1).Any(character => !char.IsAsciiHexDigit(character)) || !uint.TryParse(value.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var argb)) return false;
        color = Color.FromArgb((int)(argb >> 16), (int)((argb >> 8) & 0xff), (int)(argb & 0xff));
        return true;
    }
    private static FontFamily ResolveFamily(string name, FontStyle style)
    {
        FontFamily? result = null;
        try
        {
            result = new FontFamily(name);
            if (result.IsStyleAvailable(style & (FontStyle.Bold | FontStyle.Italic))) return result;
            result.Dispose();
        }
        catch (ArgumentException)
        {
            result?.Dispose();
        }
        return FontFamily.GenericSansSerif;
    }
}
