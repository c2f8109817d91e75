/*
 * Replays a measured colour mapping on 8-bit sRGB images by table lookup, blended with the
 * original by a strength weight. TryApply checks depth, colour space, any embedded profile's
 * SHA-256 and the RGB channel layout, then rewrites pixels row by row through Lookup. The table is
 * loaded once through Measured. It is either a full RGB-indexed table or three per-channel tables
 * indexed by channel value with the pixel's minimum and maximum.
 */
#nullable enable
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using ImageMagick;

namespace PixBatch.Worker;

/// <summary>
/// Applies the colour action measured on legacy Redwood to 8-bit sRGB pixels
/// through an exhaustive 256^3 reference table.
/// </summary>
internal static partial class CompatibilityRedwood
{
    internal const string TableResourceName = "PixBatch.CompatibilityRedwood.bin.br";
    internal const string ProvenanceResourceName = "PixBatch.CompatibilityRedwood.provenance.json";
    private const int DomainSize = 16_777_216;
    private const int FactorEntries = 2_829_056;
    private const string LegacySrgbProfileSha256 =
        "480990839931430cf7830d23e5e102bcffb1dccb7471cc4513dd84ff3067d3f1";
    private const string ReferenceSha256 =
        "47497624ae61b24fdde176f58bfc8865364cc06647e5264a3dcbc06e97c95f49";
    /// <summary>
    /// Default Lazy mode runs Load once across threads; an exception from Load is cached and
    /// rethrown on every later access.
    /// </summary>
    private static readonly Lazy<Table> Measured = new(Load);

    internal static bool TryApply(
        IMagickImage<byte> image,
        double strength = 100.0)
    {
        ArgumentNullException.ThrowIfNull(image);
        int weight = CompatibilityBlend.Weight(strength);
        // Lookup indexes 0–255 per channel, so only sRGB images of at most 8 bits are accepted.
        if (image.Depth > 8 || image.ColorSpace != ColorSpace.sRGB)
        {
            return false;
        }

        IColorProfile? profile = image.GetColorProfile();
        // An image without a profile is accepted; one with a profile must match the expected
        // digest exactly.
        if (profile is not null &&
            !Convert.ToHexStringLower(SHA256.HashData(profile.ToByteArray())).Equals(LegacySrgbProfileSha256, StringComparison.Ordinal))
        {
            return false;
        }

        image.Evaluate(Channels.All, EvaluateOperator.Add, 0);
        using IPixelCollection<byte> pixels = image.GetPixels();
        uint? red = pixels.GetChannelIndex(PixelChannel.Red);
        uint? green = pixels.GetChannelIndex(PixelChannel.Green);
        uint? blue = pixels.GetChannelIndex(PixelChannel.Blue);
        if (red is null || green is null || blue is null)
        {
            return false;
        }

        int redIndex = (int)red.Value;
        int greenIndex = (int)green.Value;
        int blueIndex = (int)blue.Value;
        int channelCount = (int)image.ChannelCount;
        // The channel count is the stride through each row; only the three colour samples are
        // rewritten, so a fourth channel keeps its values.
        if (channelCount is < 3 or > 4 || redIndex == greenIndex ||
            redIndex == blueIndex || greenIndex == blueIndex)
        {
            return false;
        }

        // Zero weight leaves every sample as it is, so the table is never loaded.
        if (weight == 0)
        {
            return true;
        }

        if (Measured.Value is not Table table) return false;
        for (int y = 0; y < (int)image.Height; y++)
        {
            byte[] samples = pixels.GetArea(0, y, image.Width, 1)
                ?? throw new IOException("Unable to read Redwood source pixels.");
            for (int index = 0; index < samples.Length; index += channelCount)
            {
                int inputRed = samples[index + redIndex];
                int inputGreen = samples[index + greenIndex];
                int inputBlue = samples[index + blueIndex];
                var output = Lookup(table, inputRed, inputGreen, inputBlue);
                // Blend ((255 − w) × input + w × table) / 255, truncated. Example: w = 128, input
                // 200, table 100 gives 38,200 / 255 = 149; w = 255 returns the table value
                // exactly.
                samples[index + redIndex] = (byte)((((255 - weight) * inputRed) + (weight * output.Red)) / 255);
                samples[index + greenIndex] = (byte)((((255 - weight) * inputGreen) + (weight * output.Green)) / 255);
                samples[index + blueIndex] = (byte)((((255 - weight) * inputBlue) + (weight * output.Blue)) / 255);
            }

            pixels.SetArea(0, y, image.Width, 1, samples);
        }

        return true;
    }

    /// <summary>
    /// Unblended lookup with no image checks.
    /// </summary>
    internal static (byte Red, byte Green, byte Blue) Transform(byte red, byte green, byte blue) =>
        Lookup(Measured.Value, red, green, blue);

    private static (byte Red, byte Green, byte Blue) Lookup(
        Table table,
        int red,
        int green,
        int blue)
    {
        // Layout 1 stores three output bytes per RGB input. Example: (1, 2, 3) reads bytes 198,153
        // to 198,155.
        if (table.Layout == 1)
        {
            int offset = ((red << 16) | (green << 8) | blue) * 3;
            return (table.Bytes[offset], table.Bytes[offset + 1], table.Bytes[offset + 2]);
        }

        // Other layouts keep three tables of FactorEntries bytes, so each output channel depends
        // only on its own value and the pixel's minimum and maximum.
        int minimum = Math.Min(red, Math.Min(green, blue));
        int maximum = Math.Max(red, Math.Max(green, blue));
        return (
            table.Bytes[Index(red, minimum, maximum)],
            table.Bytes[FactorEntries + Index(green, minimum, maximum)],
            table.Bytes[(2 * FactorEntries) + Index(blue, minimum, maximum)]);
    }

    /// <summary>
    /// Ranks (channel, min, max) among triples with min ≤ channel ≤ max: max(max+1)(max+2)/6 for
    /// smaller maxima, then min(max+1) − min(min−1)/2 for smaller minima, then channel − min.
    /// Example: (5, 2, 7) gives 84 + 16 − 1 + 3 = 102; (255, 255, 255) gives 2,829,055, one below
    /// FactorEntries.
    /// </summary>
    private static int Index(int channel, int min, int max) =>
        ((max * (max + 1) * (max + 2)) / 6) + (min * (max + 1)) -
        (min * (min - 1) / 2) + channel - min;

    /// <summary>
    /// Compares the lowercase hex SHA-256 with the expected string and throws InvalidDataException
    /// on mismatch.
    /// </summary>
    private static void VerifyDigest(ReadOnlySpan<byte> bytes, string expected)
    {
        string actual = Convert.ToHexStringLower(SHA256.HashData(bytes));
        if (!actual.Equals(expected, StringComparison.Ordinal))
        {
            throw new InvalidDataException("The measured Redwood resource digest does not match its provenance.");
        }
    }

    private sealed record Table(int Layout, byte[] Bytes);
}
