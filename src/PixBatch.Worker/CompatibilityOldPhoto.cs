/*
 * Applies an aged-photo look in place to an 8-bit sRGB image with 3 or 4 channels. TryApply checks
 * the settings, then Admit checks the image's size, channels and embedded profile. The stages then
 * run in order: sepia, grayscale through a per-mode tone curve, bleach plus vignette or vignette
 * alone, then procedural dust, each skipped when its strength is zero. Grayscale mode 5 adds a
 * defocus blur that grows with distance from the top-left corner, and mode 8 adds a fixed
 * vignette. Transform and Vignette both read and write one pixel row at a time.
 */
using ImageMagick;
using PixBatch.Contracts;

namespace PixBatch.Worker;

internal static class CompatibilityOldPhoto
{
    /// <summary>
    /// One 256-entry lookup table per grayscale mode, 0 through 8, built once when the type is
    /// first used.
    /// </summary>
    static readonly byte[][] GrayCurves = BuildGrayCurves();

    static byte[][] BuildGrayCurves()
    {
        var curves = new byte[9][];
        for (int mode = 0; mode < 9; mode++)
        {
            // Modes 4, 5 and 8 raise contrast and modes 6 and 7 lower it. Other modes get the
            // identity curve unless a gamma applies.
            float contrast = mode switch { 4 or 8 => 0.9f, 5 => 0.8f, 6 or 7 => -0.37f, _ => 0f };
            var curve = contrast == 0 ? Enumerable.Range(0, 256).Select(x => (byte)x).ToArray() : ContrastCurve(contrast);
            float gamma = mode switch { 6 => -0.24f, 7 => 0.23f, _ => 0f };
            if (gamma != 0)
            {
                // Remaps v to 256·(1−(1−v/256)^10^gamma). Mode 7 has power ≈1.70 and sends 128 to
                // 177. Mode 6 has power ≈0.575 and sends 128 to 84.
                double power = Math.Pow(10, gamma);
                for (int i = 0; i < curve.Length; i++)
                    curve[i] = (byte)Math.Clamp((int)((1 - Math.Pow(1 - curve[i] / 256.0, power)) * 256 + .5), 0, 255);
            }
            curves[mode] = curve;
        }
        return curves;
    }

    static byte[] ContrastCurve(float amount)
    {
        // delta moves the two inner knots apart along the diagonal. At 0.9, delta = 14, giving
        // knots (78,50) and (178,206), a steeper middle. At −0.37, delta = −6, giving (58,70) and
        // (198,186), a flatter middle.
        var delta = (int)Math.Round(amount * 16f, MidpointRounding.AwayFromZero);
        (int X, int Y)[] control =
        [
            (0, 0),
            (64 + delta, 64 - delta),
            (192 - delta, 192 + delta),
            (255, 255)
        ];
        (int X, int Y)[] points =
        [
            (-control[1].X, -control[1].Y),
            control[0],
            control[1],
            control[2],
            control[3],
            (510 - control[2].X, 510 - control[2].Y)
        ];
        // The two mirrored end points give the first and last segments a neighbour, so the curve
        // runs exactly from (0,0) to (255,255).
        var curve = new byte[256];
        for (int segment = 0; segment < 3; segment++)
        {
            var weights = new float[4];
            for (int i = 1; i < 4; i++)
            {
                int dx = points[segment + i].X - points[segment + i - 1].X;
                int dy = points[segment + i].Y - points[segment + i - 1].Y;
                // Knot spacing is the square root of the distance between neighbouring points, the
                // centripetal Catmull–Rom parameterization. Mix and Coordinate below evaluate it
                // by nested linear interpolation.
                weights[i] = (float)(weights[i - 1] + Math.Pow(dx * dx + dy * dy, .25));
            }
            // One parameter step per x unit in the segment's span, so every integer x is normally
            // hit at least once.
            int steps = points[segment + 2].X - points[segment + 1].X;
            int previousX = points[segment + 1].X;
            for (int step = 0; step <= steps; step++)
            {
                double v = (float)((double)(weights[2] - weights[1]) * step / steps + weights[1]);
                double Mix(double a, double b, int i, int j) => ((weights[j] - v) * a + (v - weights[i]) * b) / ((double)weights[j] - weights[i]);
                double Coordinate(bool x)
                {
                    double P(int i) => x ? points[segment + i].X : points[segment + i].Y;
                    var a = Mix(P(0), P(1), 0, 1);
                    var b = Mix(P(1), P(2), 1, 2);
                    var c = Mix(P(2), P(3), 2, 3);
                    return Mix(Mix(a, b, 0, 2), Mix(b, c, 1, 3), 1, 2);
                }
                var x = Math.Clamp((int)((float)Coordinate(true) + .5f), 0, 255);
                var y = Math.Clamp((int)((float)Coordinate(false) + .5f), 0, 255);
                // When two samples round to the same x, the stored value is averaged with the new
                // y. This includes the first sample of each segment, which repeats the previous
                // segment's end x.
                curve[x] = (byte)(x == previousX ? (curve[x] + y) / 2 : y);
                // Any x skipped by rounding takes the average of the two filled neighbours.
                for (int gap = previousX + 1; gap < x; gap++) curve[gap] = (byte)((curve[previousX] + curve[x]) / 2);
                previousX = x;
            }
        }
        return curve;
    }

    /// <summary>
    /// Returns false without changing pixels when Admit rejects the image. Settings are checked
    /// before admission, so bad settings are caught even for images that would be rejected.
    /// </summary>
    internal static bool TryApply(IMagickImage<byte> image, OldPhotoSettings? settings = null)
    {
        ArgumentNullException.ThrowIfNull(image);
        settings ??= new OldPhotoSettings();
        FilterState.ValidateParameters(new FilterSettings { Type = FilterPreset.OldPhoto, OldPhoto = settings });
        if (!Admit(image)) return false;
        image.Evaluate(Channels.All, EvaluateOperator.Add, 0);
        if (settings.SepiaStrength != 0) Sepia(image, settings.SepiaStrength);
        if (settings.GrayscaleStrength != 0) Grayscale(image, settings.GrayscaleStrength, settings.GrayscaleFilter);
        if (settings.BleachStrength != 0)
        {
            // The Vintage path handles both bleach and vignette here. Its refusal after Admit
            // passed is reported as an exception carrying the image's depth, colour space and
            // channel count.
            if (!CompatibilityVintage.TryApplyForOldPhoto(image, new VintageSettings
            {
                BleachEnabled = true,
                BleachStrength = settings.BleachStrength,
                VignetteEnabled = true,
                VignetteSize = settings.VignetteSize,
                VignetteStrength = settings.VignetteStrength
            })) throw new InvalidOperationException($"Old Photo preflight and Vintage admission disagree (depth={image.Depth}, space={image.ColorSpace}, channels={image.ChannelCount}).");
        }
        else Vignette(image, settings.VignetteSize, settings.VignetteStrength);
        if (settings.DustStrength != 0) ApplyProceduralWear(image, settings.DustStrength);
        return true;
    }

    /// <summary>
    /// Hex SHA-256 that an embedded colour profile must match. An image with no profile is
    /// admitted.
    /// </summary>
    const string LegacySrgbProfileSha256 = "480990839931430cf7830d23e5e102bcffb1dccb7471cc4513dd84ff3067d3f1";

    static bool Admit(IMagickImage<byte> image)
    {
        // Rejects depth above 8, non-sRGB, width 0, height below 2, either side above 32767, over
        // 32,000,000 pixels, or a channel count other than 3 or 4. For example, 8000×4000 passes
        // and 8000×4001 fails.
        if (image.Depth > 8 || image.ColorSpace != ColorSpace.sRGB || image.Width == 0 || image.Height < 2 || image.Width > 32767
            || image.Height > 32767 || (ulong)image.Width * image.Height > 32_000_000uL || image.ChannelCount is < 3 or > 4) return false;
        var profile = image.GetColorProfile();
        if (profile is not null && Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(profile.ToByteArray())) != LegacySrgbProfileSha256) return false;
        using var pixels = image.GetPixels();
        // Red, green and blue must each exist at distinct indices, because Transform, Vignette and
        // the blur address pixels through these indices.
        if (pixels.GetChannelIndex(PixelChannel.Red) is not uint red || pixels.GetChannelIndex(PixelChannel.Green) is not uint green
            || pixels.GetChannelIndex(PixelChannel.Blue) is not uint blue || red == green || red == blue || green == blue) return false;
        uint? alpha = pixels.GetChannelIndex(PixelChannel.Alpha);
        return true;
    }

    static void Sepia(IMagickImage<byte> image, double percent)
    {
        // Blends each pixel toward a sepia matrix result by percent/100. At 50% with r=g=b=100,
        // the matrix gives 109, 96 and 71, and the blend truncates to 104, 98 and 85.
        var amount = percent / 100;
        Transform(image, (r, g, b, _, _) =>
        {
            var red = Math.Min(255, g * .623 + r * .311 + b * .156);
            var green = Math.Min(255, b * .16 + g * .56 + r * .24);
            var blue = Math.Min(255, g * .394 + r * .237 + b * .079);
            return ((byte)(r + (red - r) * amount), (byte)(g + (green - g) * amount), (byte)(b + (blue - b) * amount));
        });
    }

    static void Grayscale(IMagickImage<byte> image, double percent, int mode)
    {
        // Converts percent to a 0–255 blend weight. For example, 40% gives 102.
        var weight = (int)((float)((float)(percent / 100) * 255f) + .5f);
        Transform(image, (r, g, b, _, _) =>
        {
            // Picks the gray source: red for modes 1 and 5, a green/blue mix for mode 2, blue for
            // mode 3, and BT.709 luma weights otherwise.
            var gray = mode switch
            {
                1 or 5 => r,
                2 => (int)(g * (2.0 / 3) + b * (1.0 / 3)),
                3 => b,
                _ => (int)(g * .7152 + r * .2126 + b * .0722)
            };
            // Mixes each channel toward gray by weight/255, then maps the result through the
            // mode's curve. The mix is a convex combination, so the index stays within 0–255.
            byte Channel(int channel) => GrayCurves[mode][((255 - weight) * channel + weight * gray) / 255];
            return (Channel(r), Channel(g), Channel(b));
        });
        if (mode == 5) SantoriniDefocus(image);
        if (mode == 8) Vignette(image, 14.000000059604645, 100);
    }

    /// <summary>
    /// Darkens RGB by Field/255. The same factor pulls alpha toward 255, so fully darkened edges
    /// also become opaque.
    /// </summary>
    static void Vignette(IMagickImage<byte> image, double size, double strength)
    {
        using var pixels = image.GetPixels();
        var r = (int)pixels.GetChannelIndex(PixelChannel.Red)!.Value;
        var g = (int)pixels.GetChannelIndex(PixelChannel.Green)!.Value;
        var b = (int)pixels.GetChannelIndex(PixelChannel.Blue)!.Value;
        var alphaIndex = pixels.GetChannelIndex(PixelChannel.Alpha);
        var a = alphaIndex is null ? -1 : (int)alphaIndex.Value;
        int n = (int)image.ChannelCount;
        for (int y = 0; y < image.Height; y++)
        {
            var area = pixels.GetArea(0, y, image.Width, 1) ?? throw new IOException("Unable to read Old Photo pixels.");
            for (int p = 0, x = 0; p < area.Length; p += n, x++)
            {
                var field = Field(x, y, (int)image.Width, (int)image.Height, size, strength);
                area[p + r] = (byte)(area[p + r] * field / 255);
                area[p + g] = (byte)(area[p + g] * field / 255);
                area[p + b] = (byte)(area[p + b] * field / 255);
                if (a >= 0) area[p + a] = (byte)((area[p + a] * field + 255 * (255 - field)) / 255);
            }
            pixels.SetArea(0, y, image.Width, 1, area);
        }
    }

    /// <summary>
    /// Returns 255 inside an inner ellipse and 0 beyond an outer one, with a ramp scaled by
    /// strength in between. dx is divided by the aspect ratio so the ellipse follows the image
    /// shape. For example, at 1000×500 with size 10, inner = 200 and outer = 400. Pixel (0,0) then
    /// gives normalized ≈0.708, and at strength 100 the result is 75.
    /// </summary>
    static int Field(int x, int y, int width, int height, double size, double strength)
    {
        int dx = (int)((x - width / 2) / ((double)width / height)), dy = y - height / 2;
        long inner = (long)((.5 - (float)(size / 100)) * height), outer = (long)(.8 * height);
        var normalized = (double)((long)dy * dy + (long)dx * dx - inner * inner) / (outer * outer - inner * inner);
        if (normalized >= 1) return 0;
        if (normalized <= 0) return 255;
        return 255 - (int)Math.Clamp(Math.Truncate(normalized * (float)(strength / 100) * 255), 0, 255);
    }

    /// <summary>
    /// Replaces only the RGB values, row by row. The callback also gets x and y, and alpha and any
    /// other channel are left as they are.
    /// </summary>
    static void Transform(IMagickImage<byte> image, Func<int, int, int, int, int, (byte Red, byte Green, byte Blue)> transform)
    {
        using var pixels = image.GetPixels();
        var r = (int)pixels.GetChannelIndex(PixelChannel.Red)!.Value;
        var g = (int)pixels.GetChannelIndex(PixelChannel.Green)!.Value;
        var b = (int)pixels.GetChannelIndex(PixelChannel.Blue)!.Value;
        int n = (int)image.ChannelCount;
        for (int y = 0; y < image.Height; y++)
        {
            var area = pixels.GetArea(0, y, image.Width, 1) ?? throw new IOException("Unable to read Old Photo pixels.");
            for (int p = 0, x = 0; p < area.Length; p += n, x++)
            {
                var (red, green, blue) = transform(area[p + r], area[p + g], area[p + b], x, y);
                area[p + r] = red;
                area[p + g] = green;
                area[p + b] = blue;
            }
            pixels.SetArea(0, y, image.Width, 1, area);
        }
    }

    /// <summary>
    /// data holds the whole image as interleaved channels, and scratch receives each axis pass
    /// before the two are swapped. inner and outer are the blur ramp's radii from the top-left
    /// corner.
    /// </summary>
    struct SdState
    {
        public int height;
        public int width;
        public int n;
        public byte[] data;
        public double inner;
        public double outer;
        public byte[] scratch;
    }

    /// <summary>
    /// prefix holds per-channel running sums along the current row or column. Entry 0 stays zero.
    /// </summary>
    struct SdAxis
    {
        public bool vertical;
        public int[] prefix;
        public int length;
    }

    struct SdLine
    {
        public int line;
    }

    struct SdCoordinate
    {
        public int position;
    }

    struct SdChannel
    {
        public int k;
    }

    /// <summary>
    /// Copies the pixels out, runs three horizontal-then-vertical passes of variable-radius box
    /// blur, and writes the result back. Repeated box passes give a smoother falloff than a single
    /// pass.
    /// </summary>
    static void SantoriniDefocus(IMagickImage<byte> image)
    {
        var state = new SdState
        {
            width = (int)image.Width,
            height = (int)image.Height,
            n = (int)image.ChannelCount,
            data = new byte[checked(image.Width * image.Height * image.ChannelCount)],
            scratch = new byte[image.Width * image.Height * image.ChannelCount]
        };

        using (var pixels = image.GetPixels())
        {
            for (int y = 0; y < state.height; y++)
            {
                var read = pixels.GetArea(0, y, image.Width, 1)!;
                for (int i = 0; i < read.Length; i++)
                    state.data[y * state.width * state.n + i] = read[i];
            }

            // With width 1000, pixels within distance 500 of the corner get radius 0 and beyond
            // 600 get radius 12. At distance 550 the radius is 6.
            state.inner = (float)(state.width * .5);
            state.outer = (float)(state.width * .6000000238418579);
            for (int pass = 0; pass < 3; pass++)
            {
                ApplyAxis(false, ref state);
                ApplyAxis(true, ref state);
            }

            for (int y = 0; y < state.height; y++)
            {
                var write = pixels.GetArea(0, y, image.Width, 1)!;
                for (int i = 0; i < write.Length; i++)
                    write[i] = state.data[y * state.width * state.n + i];
                pixels.SetArea(0, y, image.Width, 1, write);
            }
        }
    }

    static int Offset(int position, ref SdState s, ref SdAxis ax, ref SdLine l)
    {
        return ax.vertical ? (position * s.width + l.line) * s.n : (l.line * s.width + position) * s.n;
    }

    /// <summary>
    /// Returns the mean of the 2r+1 samples centred on the position, using prefix sums.
    /// Out-of-range samples repeat the edge pixel. For example, r=2 at position 0 sums pixels 0 to
    /// 2 plus twice pixel 0, then divides by 5. r=0 returns the pixel itself.
    /// </summary>
    static int Window(int r, ref SdState s, ref SdAxis ax, ref SdLine l, ref SdCoordinate c, ref SdChannel h)
    {
        int a = c.position - r, b = c.position + r + 1;
        int sum = ax.prefix[Math.Clamp(b, 0, ax.length) * s.n + h.k] - ax.prefix[Math.Clamp(a, 0, ax.length) * s.n + h.k];
        if (a < 0) sum += -a * s.data[Offset(0, ref s, ref ax, ref l) + h.k];
        if (b > ax.length) sum += (b - ax.length) * s.data[Offset(ax.length - 1, ref s, ref ax, ref l) + h.k];
        return sum / (2 * r + 1);
    }

    static void ApplyAxis(bool vertical, ref SdState s)
    {
        var ax = new SdAxis
        {
            vertical = vertical,
            length = vertical ? s.height : s.width,
            prefix = new int[((vertical ? s.height : s.width) + 1) * s.n]
        };
        int limit = vertical ? s.width : s.height;
        var l = default(SdLine);

        while (l.line < limit)
        {
            // Prefix sums are built from data, which stays unchanged during the pass because
            // results go to scratch.
            for (int i = 0; i < ax.length; i++)
                for (int k = 0; k < s.n; k++)
                    ax.prefix[(i + 1) * s.n + k] = ax.prefix[i * s.n + k] + s.data[Offset(i, ref s, ref ax, ref l) + k];

            var c = default(SdCoordinate);
            while (c.position < ax.length)
            {
                int x = ax.vertical ? l.line : c.position, y = ax.vertical ? c.position : l.line;
                // Maps distance to a fractional radius from 0 to 12. For example, 6.4 gives
                // 0.6·Window(6) + 0.4·Window(7).
                float scaled = (float)((float)Math.Clamp((Math.Sqrt((x + .5) * (x + .5) + (y + .5) * (y + .5)) - s.inner) / (s.outer - s.inner), 0, 1) * 12d);
                int low = (int)Math.Floor(scaled);
                double share = scaled - low;
                var h = default(SdChannel);
                while (h.k < s.n)
                {
                    s.scratch[Offset(c.position, ref s, ref ax, ref l) + h.k] =
                        (byte)((1 - share) * Window(low, ref s, ref ax, ref l, ref c, ref h) +
                        share * Window(low + 1, ref s, ref ax, ref l, ref c, ref h));
                    h.k++;
                }
                c.position++;
            }
            l.line++;
        }

        (s.scratch, s.data) = (s.data, s.scratch);
    }

    /// <summary>
    /// weight is how far a pixel is pulled toward tone, a light or dark speck value.
    /// </summary>
    struct OldPhotoGrain
    {
        public double weight;
        public int tone;
    }

    /// <summary>
    /// Dust and scratches depend only on pixel position and image size, so repeated runs give
    /// identical output. At 100%, a dot blends at most ≈0.45 toward its tone.
    /// </summary>
    static void ApplyProceduralWear(IMagickImage<byte> image, double percent)
    {
        var strength = percent / 150;
        int width = (int)image.Width, height = (int)image.Height;
        Transform(image, (r, g, b, x, y) =>
        {
            // Each 12×12 cell hashes to a dot centre, a radius of 1 or 2, and a one-in-eight
            // chance of having a dot at all.
            var noise = Hash((uint)(x / 12), (uint)(y / 12), 0x50495842U);
            int dx = x % 12 - (int)(noise % 12), dy = y % 12 - (int)((noise >> 8) % 12);
            int radius = 1 + (int)(noise >> 20 & 1);
            double dot = (noise & 7) == 0 && dx * dx + dy * dy <= radius * radius ? .68 : 0;
            // Each 72-pixel column band gets one vertical streak, seeded by width XOR height. Its
            // x shifts by −1, 0 or +1 every 47 rows, and it shows in 89 of every 113 rows.
            var line = Hash((uint)(x / 72), (uint)(width ^ height), 0x4F4C4450U);
            int lineX = (int)(line % 72) + (y / 47 + (int)(line >> 24)) % 3 - 1;
            double streak = x % 72 == lineX && (y + (long)(line >> 12)) % 113 < 89 ? .38 : 0;
            // Bit 16 of the hash that produced the mark picks a light (236) or dark (24) tone.
            var dark = new OldPhotoGrain { weight = Math.Max(dot, streak) * strength, tone = (((dot > 0 ? noise : line) & 1 << 16) != 0 ? 236 : 24) };
            byte Tint(int value) => (byte)Math.Clamp(Math.Round(value * (1 - dark.weight) + dark.tone * dark.weight), 0, 255);
            return (Tint(r), Tint(g), Tint(b));
        });
    }

    /// <summary>
    /// Integer mixing hash: equal inputs always give equal output.
    /// </summary>
    static uint Hash(uint x, uint y, uint seed)
    {
        uint n = seed ^ x * 0x9E3779B9U ^ y * 0x85EBCA6BU;
        n = (n ^ n >> 16) * 0x7feb352dU;
        n = (n ^ n >> 15) * 0x846ca68bU;
        return n ^ n >> 16;
    }
}
