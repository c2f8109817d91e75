using System.Text;
using System.Text.RegularExpressions;
using ImageMagick;
using PixBatch.Contracts;

namespace PixBatch.Worker;

/// <summary>
/// The legacy renderer shows camera RAW at the size dcraw 9.28 gives it (its sensor crop and pixel aspect). Under
/// that profile a RAW that Magick decoded itself (16-bit output, or no dcraw) is brought to that size.
/// </summary>
internal static class CompatibilityRawAspect
{
    static readonly HashSet<string> Extensions = new([".cr2", ".nef", ".dng", ".arw", ".orf", ".rw2", ".pef"], StringComparer.OrdinalIgnoreCase);

    internal static bool IsRaw(string path) => Extensions.Contains(Path.GetExtension(path));

    internal static bool TryApply(IMagickImage<byte> image, string path, EffectSettings effects)
    {
        // Skips other behaviour profiles, files without a RAW extension, and images already
        // decoded by dcraw (marked by the pixbatch:dcraw928 artifact).
        if (effects.Behavior != BehaviorProfile.Pixillion13_02 || !IsRaw(path) || image.GetArtifact("pixbatch:dcraw928") == "1") return false;
        var info = CompatibilityRawDecoder.Dcraw("-i", "-v", path);
        // If dcraw is missing or prints no "Output size" line, the image is left as Magick decoded
        // it.
        var size = info is null ? null : Regex.Match(Encoding.ASCII.GetString(info), @"Output size:\s+(\d+) x (\d+)");
        if (size is not { Success: true }) return false;
        uint width = uint.Parse(size.Groups[1].Value), height = uint.Parse(size.Groups[2].Value);
        // dcraw reports the upright size; Magick's frame is still in sensor orientation.
        if (image.Orientation is OrientationType.LeftTop or OrientationType.RightTop or OrientationType.RightBottom or OrientationType.LeftBottom)
            (width, height) = (height, width);
        // Example: a RightTop frame of 4000 x 3000 with dcraw reporting 3000 x 4000 swaps to 4000
        // x 3000 and returns false.
        if (image.Width == width && image.Height == height) return false;
        // IgnoreAspectRatio makes both sides exact, so non-square pixels are stretched rather than
        // fitted.
        image.Resize(new MagickGeometry(width, height) { IgnoreAspectRatio = true });
        return true;
    }
}
