/*
 * Applies a fixed set of legacy color presets directly to 8-bit sRGB RGB or RGBA pixels. It
 * returns false when the preset or the image falls outside what it handles, so the caller can fall
 * back. TryApply validates the arguments and lets Admit screen the image. It then chooses a
 * per-pixel formula, a chain of precomputed curves, or a whole-image pass (AutoLevels or
 * ColorBoost). Every per-pixel change goes through Transform, which walks the rows in order and
 * writes each row back; ColorBoost relies on that order to pair pixels with its mask. Curve tables
 * are built once when the type initializes, except the Nocturnal table, which is loaded lazily
 * from an embedded resource.
 */
using ImageMagick;
using PixBatch.Contracts;
using System.Linq;
using System.Text.Json;

namespace PixBatch.Worker;

// Native implementations of the legacy fixed-curve filter presets for 8-bit data stored at depth 16.
// Unsupported presets or images return false so the ordinary native implementation is used.
internal static class CompatibilityNativeFilters
{
    /// <summary>
    /// Lowercase hex SHA-256 of the only embedded color profile Admit accepts; images with no
    /// profile pass that check as well.
    /// </summary>
    private const string LegacySrgbProfileSha256 = "480990839931430cf7830d23e5e102bcffb1dccb7471cc4513dd84ff3067d3f1";

    internal static bool TryApply(IMagickImage<byte> image, FilterPreset type, double strength, double brightness = 50)
    {
        ArgumentNullException.ThrowIfNull(image);
        // NaN would slip through the `is < 0 or > 100` pattern because every comparison with it is
        // false, so IsFinite is what rejects it.
        if (!double.IsFinite(strength) || strength is < 0 or > 100) throw new ArgumentOutOfRangeException(nameof(strength));
        if (!double.IsFinite(brightness) || brightness is < 0 or > 100) throw new ArgumentOutOfRangeException(nameof(brightness));
        // Any other preset is declined before the image is touched.
        if (type is not (FilterPreset.BlackAndWhite or FilterPreset.Negative or FilterPreset.Sepia or FilterPreset.AutoLevels or FilterPreset.Electric or FilterPreset.Aqua or FilterPreset.ColorBoost or FilterPreset.Amber or FilterPreset.Nocturnal))
            return false;
        if (!Admit(image)) return false;
        image.Evaluate(Channels.All, EvaluateOperator.Add, 0);
        // AutoLevels ignores both strength and brightness.
        if (type == FilterPreset.AutoLevels) { AutoLevels(image); return true; }
        float weight = (float)(strength / 100);
        if (type is FilterPreset.BlackAndWhite or FilterPreset.Negative or FilterPreset.Sepia)
        {
            double scalar = strength / 100;
            // Each formula moves a channel from its value toward the full-effect value by the
            // strength fraction. For Negative, r + round((255 - 2r) * s) gives 255 - r at s = 1,
            // and r = 0 at s = 0.5 gives round(127.5) = 128 because midpoints round away from
            // zero. Black-and-white uses integer luma (76r + 155g + 25b) >> 8, whose weights sum
            // to 256, so white stays 255. Sepia caps each target at 255, and the byte cast
            // truncates.
            Transform(image, (r, g, b) => type switch
            {
                FilterPreset.Negative => ((byte)(r + (int)Math.Round((255 - 2 * r) * scalar, MidpointRounding.AwayFromZero)), (byte)(g + (int)Math.Round((255 - 2 * g) * scalar, MidpointRounding.AwayFromZero)), (byte)(b + (int)Math.Round((255 - 2 * b) * scalar, MidpointRounding.AwayFromZero))),
                FilterPreset.BlackAndWhite => ((byte)(r + (int)((76 * r + 155 * g + 25 * b >> 8) - r) * scalar), (byte)(g + (int)((76 * r + 155 * g + 25 * b >> 8) - g) * scalar), (byte)(b + (int)((76 * r + 155 * g + 25 * b >> 8) - b) * scalar)),
                _ => ((byte)(r + (Math.Min(255, g * .623 + r * .311 + b * .156) - r) * scalar), (byte)(g + (Math.Min(255, b * .160 + g * .560 + r * .240) - g) * scalar), (byte)(b + (Math.Min(255, g * .394 + r * .237 + b * .079) - b) * scalar)),
            });
            return true;
        }
        // This weight is truncated, unlike the rounded weight ColorBoost uses: strength 50 gives
        // 127 here but 128 there.
        int weightByte = (int)(weight * 255d);
        if (type is FilterPreset.Electric or FilterPreset.Aqua)
            Transform(image, (r, g, b) => { var target = type == FilterPreset.Electric ? ElectricTarget(r, g, b) : AquaTarget(r, g, b); return (Blend(r, target.R, weightByte), Blend(g, target.G, weightByte), Blend(b, target.B, weightByte)); });
        else
        {
            // One shared curve is applied before Amber, Nocturnal and ColorBoost. Its gamma
            // argument is 1 - brightness/100, so the default brightness of 50 passes 0.5.
            byte[] gamma = CompatibilityCurveBuilder.Levels(0, 255, 1 - (float)(brightness / 100), 0, 255);
            if (type == FilterPreset.ColorBoost)
            {
                Transform(image, (r, g, b) => (gamma[r], gamma[g], gamma[b]));
                int ColorWeight = (int)Math.Round(strength / 100 * 255, MidpointRounding.AwayFromZero);
                // A zero weight would make every Screen blend return its source, so the blur pass
                // is skipped; the gamma curve above is still applied.
                if (ColorWeight > 0) ColorBoost(image, ColorWeight);
            }
            else
                Transform(image, (r, g, b) =>
                {
                    int red = gamma[r], green = gamma[g], blue = gamma[b];
                    // Red passes through curves 0, 3 and 4, green through 1 then 3, and blue
                    // through 2 then 3, innermost index first.
                    if (type == FilterPreset.Amber) (red, green, blue) = (Amber[4][Amber[3][Amber[0][red]]], Amber[3][Amber[1][green]], Amber[3][Amber[2][blue]]);
                    else
                    {
                        // min + max lies in 0..510, so multiplying by 3 addresses one RGB triple
                        // among the 511 that the Nocturnal loader requires.
                        int index = ((Math.Min(red, Math.Min(green, blue)) + Math.Max(red, Math.Max(green, blue))) * 3);
                        var table = Nocturnal.Value;
                        (red, green, blue) = (table[index], table[index + 1], table[index + 2]);
                    }
                    // The blend is against the original pixel, not the gamma-adjusted one, so at
                    // weight 0 the output equals the input.
                    return (Blend(r, red, weightByte), Blend(g, green, weightByte), Blend(b, blue, weightByte));
                });
        }
        return true;
    }

    /// <summary>
    /// Accepts only sRGB images with depth at most 8, each side 1 to 32767, no more than MaxPixels
    /// pixels, and 3 or 4 channels. The embedded profile must be absent or hash-equal to
    /// LegacySrgbProfileSha256, and the red, green and blue channel offsets must be distinct.
    /// Transform and the other passes use those offsets without checking them again.
    /// </summary>
    private static bool Admit(IMagickImage<byte> image)
    {
        if (image.Depth > 8 || image.ColorSpace != ColorSpace.sRGB ||
            image.Width is 0 or > 32767 || image.Height is 0 or > 32767 ||
            (long)image.Width * image.Height > CompatibilityNativeInputPrecision.MaxPixels ||
            image.ChannelCount is < 3 or > 4) return false;
        var profile = image.GetColorProfile();
        if (profile != null && Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(profile.ToByteArray())) != LegacySrgbProfileSha256) return false;
        using var pixels = image.GetPixels();
        uint? red = pixels.GetChannelIndex(PixelChannel.Red), green = pixels.GetChannelIndex(PixelChannel.Green), blue = pixels.GetChannelIndex(PixelChannel.Blue);
        if (red is null || green is null || blue is null || red == green || red == blue || green == blue) return false;
        return true;
    }
    /// <summary>
    /// Integer weighted mix with weight 0..255, where 0 returns the source and 255 returns the
    /// target. For example, source 100, target 200 and weight 127 give (128*100 + 127*200)/255 =
    /// 149 after truncation.
    /// </summary>
    private static byte Blend(int source, int target, int weight) => (byte)(((255 - weight) * source + weight * target) / 255);
    /// <summary>
    /// Builds one curve per tuple, in order, so each tuple's position is the index ElectricTarget
    /// and AquaTarget use.
    /// </summary>
    private static byte[][] Levels(params (int InputLow, int InputHigh, float Gamma, int OutputLow, int OutputHigh)[] settings) =>
        settings.Select(p => CompatibilityCurveBuilder.Levels(p.InputLow, p.InputHigh, p.Gamma, p.OutputLow, p.OutputHigh)).ToArray();
    /// <summary>
    /// Runs each channel through its own chain of Electric curves, innermost index first. It then
    /// scales each result by a fixed fraction of 256, for example 255 * 252 &gt;&gt; 8 = 251.
    /// </summary>
    private static (int R, int G, int B) ElectricTarget(int r, int g, int b)
    {
        r = Electric[9][Electric[5][Electric[6][Electric[4][Electric[0][Electric[1][r]]]]]];
        g = Electric[9][Electric[5][Electric[7][Electric[4][Electric[0][Electric[2][g]]]]]];
        b = Electric[10][Electric[9][Electric[5][Electric[8][Electric[4][Electric[0][Electric[3][b]]]]]]];
        return (r * 252 >> 8, g * 255 >> 8, b * 235 >> 8);
    }
    /// <summary>
    /// Uses the same scheme with the Aqua curves; a blue result of 255 ends at 255 * 174 &gt;&gt; 8
    /// = 173.
    /// </summary>
    private static (int R, int G, int B) AquaTarget(int r, int g, int b)
    {
        r = Aqua[7][Aqua[6][Aqua[3][Aqua[0][r]]]];
        g = Aqua[6][Aqua[4][Aqua[3][Aqua[0][Aqua[1][g]]]]];
        b = Aqua[8][Aqua[6][Aqua[5][Aqua[3][Aqua[0][Aqua[2][b]]]]]];
        return (r * 247 >> 8, g * 218 >> 8, b * 174 >> 8);
    }
    /// <summary>
    /// Rewrites only the red, green and blue samples of each pixel and leaves any fourth channel as
    /// read. It reads a full row, steps through it by the channel count, and writes the row back
    /// before moving on. The delegate is called once per pixel in row-major order.
    /// </summary>
    private static void Transform(IMagickImage<byte> image, Func<int, int, int, (byte R, byte G, byte B)> transform)
    {
        using var pixels = image.GetPixels();
        int r = (int)pixels.GetChannelIndex(PixelChannel.Red)!, g = (int)pixels.GetChannelIndex(PixelChannel.Green)!, b = (int)pixels.GetChannelIndex(PixelChannel.Blue)!, channels = (int)image.ChannelCount;
        for (int y = 0; y < image.Height; y++)
        {
            var row = pixels.GetArea(0, y, image.Width, 1)!;
            for (int x = 0; x < row.Length; x += channels)
            {
                var result = transform(row[x + r], row[x + g], row[x + b]);
                row[x + r] = result.R; row[x + g] = result.G; row[x + b] = result.B;
            }
            pixels.SetArea(0, y, image.Width, 1, row);
        }
    }

    /// <summary>
    /// Builds a 256-bin histogram per color channel and sets a low and a high cut point from it.
    /// Low is the first value where the cumulative count from 0 reaches width*height/99; high is
    /// the matching value counted down from 255. Values at or below low map to 0, values at or
    /// above high map to 255, and values between map to (value - low) * 256 / range. For example,
    /// low 10 and high 200 map 105 to 24320/191 = 127. With fewer than 99 pixels the target is 0,
    /// so the full range is kept.
    /// </summary>
    private static void AutoLevels(IMagickImage<byte> image)
    {
        using var pixels = image.GetPixels();
        int[] channelIndices = [(int)pixels.GetChannelIndex(PixelChannel.Red)!, (int)pixels.GetChannelIndex(PixelChannel.Green)!, (int)pixels.GetChannelIndex(PixelChannel.Blue)!];
        int[][] histograms = new int[3][]; for (int i = 0; i < 3; i++) histograms[i] = new int[256];
        int channels = (int)image.ChannelCount;
        for (int y = 0; y < image.Height; y++)
        {
            var row = pixels.GetArea(0, y, image.Width, 1)!;
            for (int x = 0; x < row.Length; x += channels)
                for (int channel = 0; channel < 3; channel++) histograms[channel][row[x + channelIndices[channel]]]++;
        }
        int target = (int)((long)image.Width * image.Height / 99);
        var curves = new byte[3][];
        for (int channel = 0; channel < 3; channel++)
        {
            int low = 0, high = 255, cumulative = histograms[channel][0];
            while (cumulative < target && low < 255) cumulative += histograms[channel][++low];
            cumulative = histograms[channel][255];
            while (cumulative < target && high > 0) cumulative += histograms[channel][--high];
            int range = high - low + 1;
            curves[channel] = new byte[256];
            // When high - low + 1 is below 2, the curve becomes a step: low maps to 128, anything
            // above it to 255, and anything below it to 0.
            for (int value = 0; value < 256; value++) curves[channel][value] = (byte)(range < 2 ? value == low ? 128 : value > low ? 255 : 0 : value <= low ? 0 : value >= high ? 255 : (value - low << 8) / range);
        }
        Transform(image, (r, g, b) => (curves[0][r], curves[1][g], curves[2][b]));
    }
    /// <summary>
    /// Builds an inverted BT.709 luminance mask (255 - luma) and blurs it. Each blurred mask value
    /// then serves as the gray input to Screen for all three channels of the matching pixel.
    /// </summary>
    private static void ColorBoost(IMagickImage<byte> image, int weight)
    {
        int width = (int)image.Width, height = (int)image.Height;
        var mask = new byte[checked(width * height)]; var temporary = new byte[mask.Length];
        using (var pixels = image.GetPixels())
        {
            int red = (int)pixels.GetChannelIndex(PixelChannel.Red)!, green = (int)pixels.GetChannelIndex(PixelChannel.Green)!, blue = (int)pixels.GetChannelIndex(PixelChannel.Blue)!, channels = (int)image.ChannelCount;
            for (int y = 0; y < height; y++)
            {
                var row = pixels.GetArea(0, y, image.Width, 1)!; int x = 0;
                for (int source = 0; x < width; x++, source += channels)
                    mask[y * width + x] = (byte)(255 - (int)(row[source + red] * .2126 + row[source + green] * .7152 + row[source + blue] * .0722));
            }
        }
        // Runs three box-blur passes horizontally, then three vertically. Each pass averages a
        // window of up to 41 samples, clamped at the line ends and computed from prefix sums, and
        // writes into temporary. The buffers then swap, so mask always holds the latest pass. For
        // a line of 10 samples the radius is 4, and position 0 averages samples 0 to 4.
        for (int axis = 0; axis < 2; axis++)
        {
            for (int plane = 0; plane < 3; plane++)
            {
                int length = axis == 0 ? width : height, lines = axis == 0 ? height : width, radius = Math.Min(20, (length - 1) / 2);
                int[] sums = new int[length + 1];
                for (int line = 0; line < lines; line++)
                {
                    int At(int position) => axis == 0 ? line * width + position : position * width + line;
                    for (int i = 0; i < length; i++) sums[i + 1] = sums[i] + mask[At(i)];
                    for (int i = 0; i < length; i++)
                    {
                        int start = Math.Max(0, i - radius), end = Math.Min(length, i + radius + 1);
                        temporary[At(i)] = (byte)((sums[end] - sums[start]) / (end - start));
                    }
                }
                (mask, temporary) = (temporary, mask);
            }
        }
        int index = 0;
        // index counts pixels in the same row-major order Transform visits them, which matches the
        // y * width + x layout of the mask.
        Transform(image, (r, g, b) => { byte gray = mask[index++]; return (Screen(r, gray, weight), Screen(g, gray, weight), Screen(b, gray, weight)); });
    }
    /// <summary>
    /// Computes an overlay-style value from value and gray, clamps it to 0..255, and blends it with
    /// the original by weight. For example, value 100 and gray 128 give base8 = 100, then 200 + 100
    /// - 255 = 45.
    /// </summary>
    private static byte Screen(int value, int gray, int weight) { int base8 = value < 128 ? value * gray >> 7 : 255 - ((255 - value) * (255 - gray) >> 7); return Blend(value, Math.Clamp(2 * base8 + value - (base8 < 128 ? 255 : 256), 0, 255), weight); }
    /// <summary>
    /// Eleven level curves, indexed 0 to 10 by ElectricTarget.
    /// </summary>
    private static readonly byte[][] Electric = Levels(
        (0, 255, .555f, 0, 255), (28, 255, .482f, 0, 255), (0, 255, .488f, 0, 255), (0, 255, .472f, 45, 255),
        (52, 190, .5f, 0, 255), (15, 243, .494f, 0, 238), (49, 255, .319f, 11, 232), (0, 255, .472f, 0, 250),
        (0, 255, .619f, 56, 238), (36, 219, .5f, 0, 255), (0, 255, .5f, 14, 241));
    /// <summary>
    /// Nine level curves, indexed 0 to 8 by AquaTarget.
    /// </summary>
    private static readonly byte[][] Aqua = Levels(
        (0, 236, .445f, 0, 255), (0, 255, .5f, 37, 255), (0, 255, .5f, 133, 255), (58, 191, .5f, 0, 255),
        (13, 255, .5f, 0, 255), (88, 255, .5f, 0, 255), (45, 216, .5f, 0, 255), (0, 255, .5f, 4, 255),
        (0, 255, .5f, 14, 255));
    /// <summary>
    /// Three spline curves (indices 0 to 2) followed by two level curves (3 and 4), in the order
    /// the Amber branch indexes them.
    /// </summary>
    private static readonly byte[][] Amber = [CompatibilityCurveBuilder.Spline( [(0, 43), (53, 134), (107, 198), (255, 255)]), CompatibilityCurveBuilder.Spline([(0, 27), (56, 87), (214, 219), (255, 219)]), CompatibilityCurveBuilder.Spline([(0, 85), (49, 85), (122, 100), (201, 167), (255, 167)]), CompatibilityCurveBuilder.Levels(0, 255, .513f, 0, 250), CompatibilityCurveBuilder.Levels(0, 225, .492f, 0, 255)];
    /// <summary>
    /// Loaded on first Nocturnal use from an embedded JSON resource whose nocturnal property holds
    /// Base64. A missing resource or a wrong length throws, and in Lazy's default mode that
    /// exception is cached and rethrown on every later access.
    /// </summary>
    private static readonly Lazy<byte[]> Nocturnal = new(() =>
    {
        using var stream = typeof(CompatibilityNativeFilters).Assembly.GetManifestResourceStream("PixBatch.CompatibilityCurves.json") ?? throw new IOException("The measured Nocturnal target is missing.");
        using var document = JsonDocument.Parse(stream);
        var bytes = Convert.FromBase64String(document.RootElement.GetProperty("nocturnal").GetString()!);
        if (bytes.Length != 511 * 3) throw new IOException("Invalid Nocturnal target length.");
        return bytes;
    });
}
