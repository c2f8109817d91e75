/*
 * Recolours 8-bit sRGB images with the Orchid tone by passing each pixel's red, green and blue
 * bytes through three precomputed level curves, one per channel. TryApply first checks depth,
 * colour space, channel count and any embedded ICC profile, and returns false without touching the
 * image when any check fails. It then edits the pixel cache one row at a time and writes each row
 * back.
 */
using System.Security.Cryptography;
using ImageMagick;

namespace PixBatch.Worker;

// Orchid on 8-bit sRGB pixels: a violet tone from per-channel level curves. Other images return false.
internal static class CompatibilityOrchid
{
    private const string LegacySrgbProfileSha256 = "480990839931430cf7830d23e5e102bcffb1dccb7471cc4513dd84ff3067d3f1";
    private static readonly byte[][] Curves = [CompatibilityCurveBuilder.Levels(0, 255, .5f, 24, 250), CompatibilityCurveBuilder.Levels(0, 255, .53f, 0, 226), CompatibilityCurveBuilder.Levels(0, 255, .47f, 30, 255)];

    internal static bool TryApply(IMagickImage<byte> image)
    {
        ArgumentNullException.ThrowIfNull(image);
        if (image.Depth > 8 || image.ColorSpace != ColorSpace.sRGB || image.ChannelCount is < 3 or > 4) return false;
        var profile = image.GetColorProfile();
        // An image with no profile passes, but an embedded profile must hash to the pinned legacy
        // sRGB profile.
        if (profile != null && Convert.ToHexStringLower(SHA256.HashData(profile.ToByteArray())) != LegacySrgbProfileSha256) return false;
        image.Evaluate(Channels.All, EvaluateOperator.Add, 0);
        using var pixels = image.GetPixels();
        int[] channel = [(int)pixels.GetChannelIndex(PixelChannel.Red)!, (int)pixels.GetChannelIndex(PixelChannel.Green)!, (int)pixels.GetChannelIndex(PixelChannel.Blue)!];
        for (var y = 0; y < image.Height; y++)
        {
            var row = pixels.GetArea(0, y, image.Width, 1) ?? throw new IOException("Unable to read Orchid pixels.");
            // Stepping by ChannelCount moves one pixel per pass, and only the red, green and blue
            // slots are remapped, so a fourth channel is left as it was.
            for (var x = 0; x < row.Length; x += (int)image.ChannelCount)
                for (var c = 0; c < 3; c++) row[x + channel[c]] = Curves[c][row[x + channel[c]]];
            pixels.SetArea(0, y, image.Width, 1, row);
        }
        return true;
    }
}
