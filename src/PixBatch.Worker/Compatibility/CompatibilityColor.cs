/*
 * Color adjustments applied per pixel on the red, green and blue channels through one shared
 * row-by-row transform. Brightness, Preset and Nocturnal read byte tables from an embedded JSON
 * resource. That resource is loaded once on first use and decoded from base64. Saturation goes
 * through HSL, while Grayscale and Sepia use fixed channel weights.
 */
using System.IO.Compression;
using System.Text.Json;
using ImageMagick;

namespace PixBatch.Worker;

internal static class CompatibilityColor
{
    /// <summary>
    /// Maps each table name to its decoded bytes. A missing resource fails on first access.
    /// </summary>
    private static readonly Lazy<Dictionary<string, byte[]>> Curves = new(() =>
    {
        using var stream = typeof(CompatibilityColor).Assembly.GetManifestResourceStream("PixBatch.CompatibilityCurves.json")
            ?? throw new IOException("The color transfer curves are missing.");
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!
            .ToDictionary(static x => x.Key, static x => Convert.FromBase64String(x.Value));
    });

    public static void Brightness(IMagickImage<byte> image, double value)
    {
        if (!double.IsFinite(value) || value is < -100 or > 100)
            throw new ArgumentException("Brightness must be between -100 and 100.");
        // The sampled brightness levels come from the numbers in the "brightness-" table names,
        // sorted.
        int[] samples = Curves.Value.Keys.Where(static x => x.StartsWith("brightness-", StringComparison.Ordinal))
            .Select(static x => int.Parse(x.AsSpan(11), System.Globalization.CultureInfo.InvariantCulture)).Order().ToArray();
        int lower = samples.Last(x => x <= value), upper = samples.First(x => x >= value);
        // The two nearest sampled tables are blended linearly. Example: with samples at 20 and 40,
        // a value of 25 uses a quarter of the way from the first table to the second.
        double fraction = lower == upper ? 0 : (value - lower) / (upper - lower);
        byte[] from = Curves.Value[$"brightness-{lower}"], to = Curves.Value[$"brightness-{upper}"];
        Transform(image, (r,g,b) => ((byte)Math.Round(from[r] + (to[r]-from[r])*fraction),(byte)Math.Round(from[g] + (to[g]-from[g])*fraction),(byte)Math.Round(from[b] + (to[b]-from[b])*fraction)));
    }

    public static void Saturation(IMagickImage<byte> image, double value)
    {
        if (!double.IsFinite(value) || value is < -100 or > 100)
            throw new ArgumentException("Saturation must be between -100 and 100.");
        double adjustment = value / 100;
        // Pixels with zero saturation, the grays, are left alone. Others shift saturation by
        // value/100, clamped to 0 to 1.
        Transform(image, (r,g,b) => { var hsl = CompatibilityHsl.FromRgb(r,g,b); if (hsl.Saturation > 0) hsl = hsl with { Saturation = Math.Clamp(hsl.Saturation + adjustment, 0, 1) }; return CompatibilityHsl.ToRgb(hsl); });
    }

    /// <summary>
    /// The integer weights sum to 256, so shifting right by 8 keeps white at 255.
    /// </summary>
    public static void Grayscale(IMagickImage<byte> image) => Transform(image, static (r,g,b) => { byte y = (byte)((r * 76 + g * 155 + b * 25) >> 8); return (y,y,y); });
    /// <summary>
    /// Sums above 255 are truncated and clamped by Clip.
    /// </summary>
    public static void Sepia(IMagickImage<byte> image) => Transform(image, static (r,g,b) => (Clip(g*0.623+r*0.311+b*0.156),Clip(b*0.160+g*0.560+r*0.240),Clip(g*0.394+r*0.237+b*0.079)));

    public static void Preset(IMagickImage<byte> image, int id)
    {
        byte[] curve = Curves.Value[$"filter-{id}"];
        // A preset table holds three 256-byte sections, for red, green and blue in that order.
        Transform(image,(r,g,b)=>(curve[r],curve[256+g],curve[512+b]));
    }

    public static void Nocturnal(IMagickImage<byte> image)
    {
        byte[] curve = Curves.Value["nocturnal"];
        // The index is the sum of the smallest and largest channel, 0 to 510, times 3. It selects
        // an output triple, so the table holds 511 triples.
        Transform(image, (r,g,b)=>{ int o=(Math.Min(r,Math.Min(g,b))+Math.Max(r,Math.Max(g,b)))*3; return (curve[o],curve[o+1],curve[o+2]); });
    }

    private static byte Clip(double value)
        => (byte)Math.Clamp((int)value, 0, 255);

    private static void Transform(IMagickImage<byte> image, Func<byte,byte,byte,(byte,byte,byte)> transform)
    {
        // Gray images are moved to sRGB so that red, green and blue channel indices exist.
        if (image.ColorSpace == ColorSpace.Gray) image.ColorSpace = ColorSpace.sRGB;
        image.Evaluate(Channels.All, EvaluateOperator.Add, 0);
        using var pixels = image.GetPixels();
        int red = (int)pixels.GetChannelIndex(PixelChannel.Red)!, green = (int)pixels.GetChannelIndex(PixelChannel.Green)!,
            blue = (int)pixels.GetChannelIndex(PixelChannel.Blue)!, channels = (int)image.ChannelCount;
        for (int row = 0; row < (int)image.Height; row++)
        {
            byte[] values = pixels.GetArea(0, row, image.Width, 1)
                ?? throw new IOException("Unable to read image pixels.");
            // Steps one pixel at a time by the channel count, so alpha and any other channels pass
            // through unchanged.
            for (int i = 0; i < values.Length; i += channels)
            {
                var (r, g, b) = transform(values[i + red],
                    values[i + green],
                    values[i + blue]);
                values[i + red] = r;
                values[i + green] = g;
                values[i + blue] = b;
            }
            pixels.SetArea(0, row, image.Width, 1, values);
        }
    }
}
