/*
 * Applies a vintage look to 8-bit sRGB images in place. The steps are an optional bleach that
 * blends each channel with an overlay against stretched luminance, fixed per-channel colour
 * curves, an optional radial darkening and a final HSL shift. TryApply and TryApplyWithSettings
 * validate the values as Vintage settings and skip the work when both effects are off.
 * TryApplyForOldPhoto validates the same numbers as OldPhoto settings and then runs the core
 * whatever the flags are. TryApplyCore makes two passes over the rows: the first finds the
 * luminance range and the second rewrites each pixel, with Field supplying a shade for each pixel.
 */
using System.Numerics;
using System.Security.Cryptography;
using ImageMagick;
using PixBatch.Contracts;

namespace PixBatch.Worker;

internal static class CompatibilityVintage
{
    private const string LegacySrgbProfileSha256 = "480990839931430cf7830d23e5e102bcffb1dccb7471cc4513dd84ff3067d3f1";
    private static readonly byte[][] Curves = BuildCurves();

    internal static bool TryApply(IMagickImage<byte> image) => TryApplyWithSettings(image, new VintageSettings());
    internal static bool TryApplyWithSettings(IMagickImage<byte> image, VintageSettings settings)
    {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentNullException.ThrowIfNull(settings);
        FilterState.ValidateParameters(new FilterSettings { Type = FilterPreset.Vintage, Vintage = settings });
        // With bleach and vignette both off, the image is left untouched but reported as done;
        // TryApplyForOldPhoto has no such shortcut, so there the curves and the HSL shift still
        // run.
        if (!settings.BleachEnabled && !settings.VignetteEnabled) return true;
        return TryApplyCore(image, settings);
    }

    internal static bool TryApplyForOldPhoto(IMagickImage<byte> image, VintageSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        FilterState.ValidateParameters(new FilterSettings { Type = FilterPreset.OldPhoto, OldPhoto = new OldPhotoSettings { BleachStrength = settings.BleachStrength, VignetteSize = settings.VignetteSize, VignetteStrength = settings.VignetteStrength } });
        return TryApplyCore(image, settings);
    }

    private static bool TryApplyCore(IMagickImage<byte> image, VintageSettings settings)
    {
        ArgumentNullException.ThrowIfNull(image);
        // Width of at least 1 and height of at least 2 also mean the first pass sees pixels, so
        // min and max are always set before they are used.
        if (image.Depth > 8 || image.ColorSpace != ColorSpace.sRGB || image.Width > 32767 || image.Height > 32767 || (ulong)image.Width * image.Height > 32000000UL || image.Width == 0 || image.Height < 2) return false;
        var profile = image.GetColorProfile();
        if (profile != null && System.Convert.ToHexStringLower(SHA256.HashData(profile.ToByteArray())) != LegacySrgbProfileSha256) return false;
        image.Evaluate(Channels.All, EvaluateOperator.Add, 0);
        using var pixels = image.GetPixels();
        var red = pixels.GetChannelIndex(PixelChannel.Red);
        var green = pixels.GetChannelIndex(PixelChannel.Green);
        var blue = pixels.GetChannelIndex(PixelChannel.Blue);
        var alpha = pixels.GetChannelIndex(PixelChannel.Alpha);
        if (red == null || green == null || !blue.HasValue || red == green || red == blue || green == blue || image.ChannelCount is < 3 or > 4) return false;
        // a is -1 when there is no alpha channel, which skips the alpha update below.
        int r = (int)red.Value, g = (int)green.Value, b = (int)blue.Value, channels = (int)image.ChannelCount, a = alpha is null ? -1 : (int)alpha.Value;
        var min = 255; var max = 0;
        // The bleach strength percent becomes a 0–255 weight, e.g. 50 gives 128.
        var bleachWeight = (int)(Math.Clamp((float)(settings.BleachStrength / 100), 0F, 1F) * 255F + .5F);
        for (var y = 0; y < image.Height; y++)
        {
            var row = pixels.GetArea(0, y, image.Width, 1) ?? throw new IOException("Unable to read Vintage pixels.");
            for (var x = 0; x < row.Length; x += channels)
            {
                // The weights sum to 256, so shifting by 8 keeps luma within 0–255; this pass only
                // records its extremes.
                var luma = (76 * row[x + r] + 155 * row[x + g] + 25 * row[x + b]) >> 8;
                min = Math.Min(min, luma); max = Math.Max(max, luma);
            }
        }
        for (var y = 0; y < image.Height; y++)
        {
            var row = pixels.GetArea(0, y, image.Width, 1) ?? throw new IOException("Unable to read Vintage pixels.");
            for (int x = 0, column = 0; x < row.Length; x += channels, column++)
            {
                var rr = row[x + r]; var gg = row[x + g]; var bb = row[x + b];
                var luma = (76 * rr + 155 * gg + 25 * bb) >> 8;
                // Stretches luma over the image's own range, e.g. 100 with min 50 and max 150
                // gives 127; an image with a single luma value gives 0.
                var normalized = max == min ? 0 : (int)((luma - min) / (double)(max - min) * 255);
                var shade = settings.VignetteEnabled ? Field(column, y, (int)image.Width, (int)image.Height, settings.VignetteSize, settings.VignetteStrength) : 255;

                byte Channel(int value, int channel)
                {
                    // This is an overlay of the channel with the stretched luma: below 128 it
                    // multiplies and from 128 up it screens, e.g. value 100 with normalized 127
                    // gives 99.
                    var target = value < 128 ? value * normalized >> 7 : 255 - (((255 - value) * (255 - normalized)) >> 7);
                    // Bleach mixes the original and the overlay by bleachWeight; the channel's own
                    // curve is applied next and the result is scaled by the vignette shade.
                    var toned = settings.BleachEnabled ? ((255 - bleachWeight) * value + bleachWeight * target) / 255 : value;
                    return (byte)(Curves[channel][toned] * shade / 255);
                }
                var tuned = CompatibilityHsl.FromRgb(Channel(rr, 0), Channel(gg, 1), Channel(bb, 2));
                var adjusted = CompatibilityHsl.ToRgb(new CompatibilityHsl.Hsl(tuned.Hue - .0138, tuned.Saturation * .8, tuned.Lightness + .018));
                row[x + r] = adjusted.Red; row[x + g] = adjusted.Green; row[x + b] = adjusted.Blue;
                // As shade falls the alpha moves toward 255, so darkened areas also become opaque;
                // a shade of 255 keeps the alpha unchanged.
                if (a >= 0) row[x + a] = (byte)((row[x + a] * shade + 255 * (255 - shade)) / 255);
            }
            pixels.SetArea(0, y, image.Width, 1, row);
        }
        return true;
    }

    private static byte[][] BuildCurves()
    {
        var result = new byte[3][] { new byte[256], new byte[256], new byte[256] };
        for (var value = 0; value < 256; value++)
        {
            double x = value;
            // Red 100 maps to 88, and red reaches 255 from 232 upward; the blue line maps 0 to 39
            // and 255 to 225, lifting shadows and capping highlights.
            result[0][value] = (byte)Math.Clamp((int)Math.Floor(x * .71 + x * x * .00167 + .5), 0, 255);
            result[1][value] = (byte)Math.Clamp((int)Math.Floor(x * x * .007645 + x * .3487 + x * x * x * -.00001997 + .5), 0, 255);
            result[2][value] = (byte)Math.Clamp((int)Math.Floor(x * .729 + 39 + .5), 0, 255);
        }
        return result;
    }

    private static int Field(int x, int y, int width, int height, double size, double strength)
    {
        // Dividing the x distance by width/height makes the falloff circular in units of height.
        var xOffset = (int)((x - width / 2) / ((double)width / height)); var yOffset = y - height / 2;
        // Size 0 puts the inner radius at half the height and size 100 or more puts it at zero, so
        // a larger size starts the darkening nearer the centre; the outer radius stays at 0.8 of
        // the height.
        long low = (int)((.5 - Math.Clamp((float)(size / 100), 0, .5)) * height);
        long high = (int)(.8 * height);
        var raw = (yOffset * (double)yOffset + xOffset * (double)xOffset - low * low) / (double)(high * high - low * low);
        if (raw >= 1) return 0; if (!(raw > 0)) return 255;
        // Between the radii the darkening scales with the fraction and the strength; halfway at
        // strength 50 gives 255-63=192.
        return 255 - (int)Math.Clamp(Math.Truncate(raw * (float)(strength / 100) * 255), 0, 255);
    }
}
