/*
 * Mixes a filtered image back toward its unfiltered original by a strength from 0 to 100. The
 * strength becomes a 0 to 255 weight, and every non-alpha channel becomes a weighted average of
 * the two images, row by row. Weight accepts only whole strengths and uses integer rounding;
 * NativeWeight accepts fractions and rounds in single precision. Both feed the same per-pixel
 * blend.
 */
using ImageMagick;
using PixBatch.Contracts;

namespace PixBatch.Worker;

internal static class CompatibilityBlend
{
    /// <summary>
    /// True for the contiguous range of presets from BlackAndWhite to Nocturnal.
    /// </summary>
    internal static bool Supports(FilterPreset preset) => preset is >= FilterPreset.BlackAndWhite and <= FilterPreset.Nocturnal;

    internal static int Weight(double strength)
    {
        if (!double.IsFinite(strength) || strength is < 0 or > 100 || strength != Math.Truncate(strength))
            throw new ArgumentException("Pixillion 13.02 filter strength must be an integer from 0 to 100.");
        // Rounds half up. Example: strength 50 gives (12750+50)/100 = 128.
        return (255 * (int)strength + 50) / 100;
    }

    internal static int NativeWeight(double strength)
    {
        if (!double.IsFinite(strength) || strength is < 0 or > 100) throw new ArgumentOutOfRangeException(nameof(strength));
        // Example: strength 50 gives 0.5*255+0.5 = 128.
        return (int)((float)(strength / 100d) * 255f + 0.5f);
    }

    internal static void ApplyNative(IMagickImage<byte> image, IMagickImage<byte> original, double strength)
        => ApplyWeight(image, original, NativeWeight(strength));

    internal static byte Channel(byte original, byte filtered, double strength)
    { int weight = Weight(strength); return (byte)(((255 - weight) * original + weight * filtered) / 255); }

    internal static void Apply(IMagickImage<byte> image, IMagickImage<byte> original, double strength)
        => ApplyWeight(image, original, Weight(strength));

    private static void ApplyWeight(IMagickImage<byte> image, IMagickImage<byte> original, int weight)
    {
        if (image.Width != original.Width || image.Height != original.Height || image.ChannelCount != original.ChannelCount)
            throw new InvalidOperationException("Filter blend requires identical geometry and channel layout.");
        image.Evaluate(Channels.All, EvaluateOperator.Add, 0);
        using var current = image.GetPixels();
        using var baseline = original.GetPixels();
        int channels = (int)image.ChannelCount;
        uint? alpha = current.GetChannelIndex(PixelChannel.Alpha);
        if (image.Width != original.Width || image.Height != original.Height || image.ChannelCount != original.ChannelCount)
            throw new InvalidOperationException("Filter blend requires identical geometry and channel layout.");
        for (int row = 0; row < (int)image.Height; row++)
        {
            byte[] result = current.GetArea(0,row,image.Width,1)!, source = baseline.GetArea(0,row,image.Width,1)!;
            // Alpha keeps the filtered image's value. Other channels blend with integer
            // truncation. Example: weight 128, original 0 and filtered 255 give 128.
            for (int p=0;p<result.Length;p++) if (!alpha.HasValue || p % channels != (int)alpha.Value)
            { int left=source[p], right=result[p]; result[p]=(byte)(((255-weight)*left+weight*right)/255); }
            current.SetArea(0,row,image.Width,1,result);
        }
    }
}
