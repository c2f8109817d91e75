/*
 * Builds a Windows .ico file from one source image, with one entry for each configured size and
 * bit depth. Write validates the entries and renders each one into a blob, either a PNG stream or
 * a DIB built by Dib. It then writes the 6-byte header, the 16-byte directory records and the
 * blobs in the same order, so blobs[i] must belong to entries[i].
 */
using ImageMagick;
using PixBatch.Contracts;

namespace PixBatch.Worker;

internal static class IconWriter
{
    public static void Write(string path, IMagickImage<byte> source, EncodeSettings settings)
    {
        var entries = settings.IconEntries;
        if (entries.Length == 0 || entries.Length > 256 || entries.Any(e => e is null || e.Size is < 1 or > 256 || e.BitsPerPixel is not (1 or 4 or 8 or 24 or 32) || !Enum.IsDefined(e.Payload)))
        {
            throw new ArgumentException("ICO requires 1–256 entries, sizes 1–256 and supported pixel depths.");
        }
        // Sizes or depths may repeat on their own, so (32, 8) and (32, 32) are accepted together,
        // but two (32, 32) entries are rejected.
        if (entries.Select(e => (e.Size, e.BitsPerPixel)).Distinct().Count() != entries.Length)
        {
            throw new ArgumentException("ICO entries must have distinct size/depth pairs.");
        }

        var blobs = new List<byte[]>();
        foreach (var entry in entries)
        {
            using var frame = source.Clone();
            frame.Depth = 8;
            frame.Resize(new MagickGeometry((uint)entry.Size, (uint)entry.Size) { IgnoreAspectRatio = true });
            // Auto picks PNG only for a 256-pixel 32-bit entry and turns every other Auto entry
            // into a DIB. An explicit Png request at any depth other than 32 throws.
            if (entry.Payload == IconPayload.Png || (entry.Payload == IconPayload.Auto && entry.Size == 256 && entry.BitsPerPixel == 32))
            {
                if (entry.BitsPerPixel != 32)
                {
                    throw new ArgumentException("PNG icon payloads currently require 32 bpp.");
                }
                frame.Alpha(AlphaOption.Set);
                frame.ColorType = ColorType.TrueColorAlpha;
                frame.Settings.SetDefine(MagickFormat.Png, "color-type", "6");
                blobs.Add(frame.ToByteArray(MagickFormat.Png));
            }
            else
            {
                blobs.Add(Dib(frame, entry, settings));
            }
        }

        using var writer = new BinaryWriter(File.Create(path));
        writer.Write((ushort)0);
        writer.Write((ushort)1);
        writer.Write((ushort)entries.Length);
        // Blob data starts right after the directory, so with 3 entries the first blob sits at 6 +
        // 48 = 54. Each later offset adds the previous blob's length, and the checked addition
        // throws if the total overflows.
        var offset = 6 + 16 * entries.Length;
        for (var i = 0; i < entries.Length; i++)
        {
            var entry = entries[i];
            // A size of 256 does not fit in a byte and is stored as 0. The colour count is 2 or 16
            // for 1 and 4 bpp and 0 otherwise.
            writer.Write((byte)(entry.Size == 256 ? 0 : entry.Size));
            writer.Write((byte)(entry.Size == 256 ? 0 : entry.Size));
            writer.Write((byte)(entry.BitsPerPixel < 8 ? 1 << entry.BitsPerPixel : 0));
            writer.Write((byte)0);
            writer.Write((ushort)1);
            writer.Write((ushort)entry.BitsPerPixel);
            writer.Write(blobs[i].Length);
            writer.Write(offset);
            offset = checked(offset + blobs[i].Length);
        }
        foreach (var blob in blobs)
        {
            writer.Write(blob);
        }
    }

    /// <summary>
    /// Returns the ICO form of a bitmap: a 40-byte info header whose height is doubled to cover
    /// both masks, the palette and pixel rows copied from a temporary BMP, then a 1-bit mask. The
    /// RGBA copy is taken before Flatten, so the mask follows the alpha of the resized frame.
    /// </summary>
    private static byte[] Dib(IMagickImage<byte> image, IconEntrySettings entry, EncodeSettings settings)
    {
        var rgba = image.ToByteArray(MagickFormat.Rgba);
        var size = entry.Size;
        var bits = entry.BitsPerPixel;
        var temp = Path.Combine(Path.GetTempPath(), "pixbatch-icon-" + Guid.NewGuid().ToString("N") + ".bmp");
        try
        {
            if (bits != 32)
            {
                ImageEffects.Flatten(image, settings);
            }
            FormatOptions.WriteBmp(temp, image, bits switch { 1 => BmpPixelFormat.Indexed1, 4 => BmpPixelFormat.Indexed4, 8 => BmpPixelFormat.Indexed8, 24 => BmpPixelFormat.Rgb24, _ => BmpPixelFormat.Rgba32 });
            var bmp = File.ReadAllBytes(temp);
            var pixelOffset = BitConverter.ToInt32(bmp, 10);
            var palette = bits <= 8 ? 1 << bits : 0;
            // Rows pad to 4-byte multiples. For a 16-pixel 4 bpp image, a pixel row takes (64 +
            // 31) / 32 * 4 = 8 bytes and a mask row takes (16 + 31) / 32 * 4 = 4 bytes.
            var rowBytes = (size * bits + 31) / 32 * 4;
            var mask = (size + 31) / 32 * 4;
            using var output = new MemoryStream();
            using var writer = new BinaryWriter(output);
            writer.Write(40);
            writer.Write(size);
            writer.Write(size * 2);
            writer.Write((ushort)1);
            writer.Write((ushort)bits);
            writer.Write(0);
            writer.Write(rowBytes * size + mask * size);
            writer.Write(0);
            writer.Write(0);
            writer.Write(palette);
            writer.Write(0);
            if (palette > 0)
            {
                // The palette is read from byte 54, where it begins when a 14-byte file header is
                // followed by a 40-byte info header.
                writer.Write(bmp, 54, palette * 4);
            }
            writer.Write(bmp, pixelOffset, rowBytes * size);
            // Mask rows go out bottom row first, as DIB rows do, while rgba is indexed top-down. A
            // pixel with alpha 0 sets its bit, most significant bit first.
            for (var y = size - 1; y >= 0; y--)
            {
                var row = new byte[mask];
                for (var x = 0; x < size; x++)
                {
                    if (rgba[(y * size + x) * 4 + 3] == 0)
                    {
                        row[x / 8] |= (byte)(1 << (7 - x % 8));
                    }
                }
                writer.Write(row);
            }
            return output.ToArray();
        }
        finally
        {
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }
}
