/*
 * Converts 8-bit RGB to HSL doubles and back. FromRgb gives hue as a fraction of a turn, which can
 * be negative, with saturation and lightness in 0..1. ToRgb wraps any hue into one turn, so
 * negative hues need no normalising.
 */
namespace PixBatch.Worker;

// RGB/HSL conversions on 8-bit channels.
internal static class CompatibilityHsl
{
    internal readonly record struct Hsl(double Hue, double Saturation, double Lightness);
    internal static Hsl FromRgb(byte red, byte green, byte blue)
    {
        var maximum = Math.Max(red, Math.Max(green, blue));
        var minimum = Math.Min(red, Math.Min(green, blue));
        // Lightness is the mean of the largest and smallest channel scaled to 0..1, e.g. (255,0,0)
        // gives 0.5.
        var lightness = (maximum + minimum) * (1.0 / 510);
        double hue = 0, saturation = 0;
        if (maximum != minimum)
        {
            // The denominator is max+min below half lightness and 510-max-min above it, so
            // saturation stays within 0..1; e.g. (255,0,0) gives 255/255 = 1.
            var denominator = lightness < .5 ? lightness * 510.0 : 510.0 - lightness * 510;
            var difference = maximum - minimum;
            saturation = difference / denominator;
            var hueDifference = difference * 6.0;
            // Exactly one of these branches runs, so the added hue is always 0. Ties for the
            // maximum go red-green to green, green-blue to blue and blue-red to red.
            if (maximum == red && maximum != green) hue = (green - blue) / hueDifference;
            if (maximum == green && maximum != blue) hue = (blue - red) / hueDifference + hue + (1.0 / 3);
            if (maximum == blue && maximum != red) hue = (red - green) / hueDifference + hue + (2.0 / 3);
        }
        return new(hue, saturation, lightness);
    }

    internal static (byte Red, byte Green, byte Blue) ToRgb(Hsl hsl)
    {
        // Hue sectors first; the operand order below is kept as is because it affects rounding.
        var hue = (hsl.Hue - Math.Floor(hsl.Hue)) * 6.0;
        double red, green, blue;
        // Each sector gives full-saturation channel weights in 0..1, e.g. hue 0 gives red 1, green
        // 0, blue 0.
        if (hue < 2) { red = Math.Min(2 - hue, 1); green = Math.Min(hue, 1); blue = 0; }
        else if (hue < 4) { red = 0; green = Math.Min(4 - hue, 1); blue = Math.Min(hue - 2, 1); }
        else { red = Math.Min(hue - 4, 1); green = 0; blue = Math.Min(6 - hue, 1); }
        var saturation = hsl.Saturation;
        // Chroma runs from 1-s to 1+s. Below half lightness it is scaled by lightness, and above
        // it is blended toward white, e.g. hue 0, s 1, L 0.5 gives (255, 0, 0).
        var redChroma = saturation * red * 2 + 1 - saturation;
        var greenChroma = saturation * green * 2 + 1 - saturation;
        var blueChroma = saturation * blue * 2 + 1 - saturation;
        var lightness = hsl.Lightness;
        if (lightness < .5) return (
            (byte)(int)((redChroma * lightness) * 255 + .5),
            (byte)(int)((greenChroma * lightness) * 255 + .5),
            (byte)(int)((lightness * blueChroma) * 255 + .5));
        var complement = 1 - lightness;
        var doubleLightness = 2 * lightness;
        return (
            (byte)(int)(((complement * redChroma + doubleLightness - 1) * 255) + .5),
            (byte)(int)(((complement * greenChroma + doubleLightness - 1) * 255) + .5),
            (byte)(int)(((complement * blueChroma + doubleLightness - 1) * 255) + .5));
    }
}
