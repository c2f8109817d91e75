/*
 * Converts a qualifying 16-bit PNG to 8-bit BGRA pixels in place, and returns false without
 * modifying the image whenever any condition fails.
 */
using ImageMagick;
using PixBatch.Contracts;

namespace PixBatch.Worker;

// Reduces a 16-bit sRGB PNG to 8-bit BGRA data for the first renderer profile when 8-bit output is requested.
internal static class CompatibilityNativeInputPrecision
{
    /// <summary>
    /// This limit also bounds the images CompatibilityNativeFilters admits.
    /// </summary>
    internal const long MaxPixels = 32_000_000;
    internal static bool TryPrepare(IMagickImage<byte> image, EffectSettings effects, EncodeSettings encoding)
    {
        ArgumentNullException.ThrowIfNull(image); ArgumentNullException.ThrowIfNull(effects); ArgumentNullException.ThrowIfNull(encoding);
        // Every check runs, and the whole BGRA buffer is filled, before the image is changed, so
        // any false return leaves the image untouched.
        if (!OperatingSystem.IsWindows() || effects.Behavior != BehaviorProfile.Pixillion13_02 || encoding.BitDepth != 8 || image.Format != MagickFormat.Png48 || image.Depth != 16 ||
            image.ColorSpace != ColorSpace.sRGB || image.Width is < 1 or > 65535 || image.Height is < 1 or > 65535 || (long)image.Width * image.Height > MaxPixels) return false;
        var profile = image.GetColorProfile();
        if (profile != null && !CompatibilityResampler32.IsNativeSrgbProfile(profile.ToByteArray())) return false;

        int width = (int)image.Width, height = (int)image.Height; bool alpha = image.HasAlpha; var bytes = new byte[checked(width * height * 4)];
        using (var pixels = image.GetPixels())
        {
            var red = pixels.GetChannelIndex(PixelChannel.Red); var green = pixels.GetChannelIndex(PixelChannel.Green); var blue = pixels.GetChannelIndex(PixelChannel.Blue); var transparency = pixels.GetChannelIndex(PixelChannel.Alpha);
            int channels = (int)image.ChannelCount;
            // Requires 3 or 4 channels with distinct color offsets, plus an alpha offset whenever
            // the image reports alpha or has a fourth channel.
            if (channels is < 3 or > 4 || red is null || green is null || blue is null || red == green || red == blue || green == blue || (alpha && transparency is null) || (channels == 4 && transparency is null)) return false;
            for (int y = 0; y < height; y++)
            {
                var row = pixels.GetArea(0, y, image.Width, 1);
                // A missing or short row aborts before anything is written to the image.
                if (row == null || row.Length != width * channels) return false;
                for (int x = 0; x < width; x++)
                {
                    int source = x * channels, destination = (y * width + x) * 4;
                    // Keeps each sample's most-significant byte rather than rounding by 257.
                    bytes[destination] = row[source + blue.Value]; bytes[destination + 1] = row[source + green.Value]; bytes[destination + 2] = row[source + red.Value]; bytes[destination + 3] = alpha ? row[source + transparency!.Value] : (byte)255;
                }
            }
        }
        image.ColorType = alpha ? ColorType.TrueColorAlpha : ColorType.TrueColor;
        // Pixels are imported as 8-bit BGRA. Without source alpha every alpha byte is 255, and the
        // alpha channel is then switched off.
        image.ImportPixels(bytes, new PixelImportSettings((uint)width, (uint)height, StorageType.Char, PixelMapping.BGRA));
        if (!alpha) image.Alpha(AlphaOption.Off);
        image.Depth = 8; return true;
    }
}
