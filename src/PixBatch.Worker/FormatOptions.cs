/*
 * Prepares ImageMagick images for format-specific encoding and writes BMP files by hand. Prepare
 * checks the per-format option objects, then adjusts the image in place for PNG color modes,
 * palette TIFF and PNM variants, and uses Quantize for palette reduction. WriteBmp works on a
 * clone of the image and quantizes it for indexed formats. It then builds the palette from the
 * resulting RGBA bytes and writes the headers, masks, palette and bottom-up padded rows itself.
 */
using ImageMagick;
using PixBatch.Contracts;

namespace PixBatch.Worker;

internal static class FormatOptions
{
    /// <summary>
    /// Changes the image in place and must run before encoding. It throws ArgumentException, before
    /// touching the image, when any option object is null or an enum holds an undefined value. Only
    /// the branch that matches settings.Format acts, so any other format passes through unchanged.
    /// </summary>
    public static void Prepare(IMagickImage<byte> image, EncodeSettings settings)
    {
        if (settings.Png == null || settings.Bmp == null || settings.Tiff == null)
            throw new ArgumentException("Format options cannot be null.");
        if (!Enum.IsDefined(settings.Png.ColorMode)
            || !Enum.IsDefined(settings.Bmp.PixelFormat)
            || !Enum.IsDefined(settings.Pnm))
            throw new ArgumentException("Unknown encoder subtype.");
        // Each PNG mode sets both ColorType and the "color-type" define so the encoder does not
        // pick a different type. The digits are the PNG standard's color type codes and match the
        // ColorType set beside them.
        if (settings.Format == "png") switch (settings.Png.ColorMode)
        {
            case PngColorMode.TrueColor:
                ImageEffects.Flatten(image, settings);
                image.ColorType = ColorType.TrueColor;
                image.Settings.SetDefine(MagickFormat.Png, "color-type", "2");
                break;
            case PngColorMode.TrueColorAlpha:
                image.Alpha(AlphaOption.Set);
                image.ColorType = ColorType.TrueColorAlpha;
                image.Settings.SetDefine(MagickFormat.Png, "color-type", "6");
                break;
            case PngColorMode.Grayscale:
                image.ColorSpace = ColorSpace.Gray;
                // Alpha is checked after the switch to gray, so a transparent image gets type 4
                // and an opaque one gets type 0.
                image.ColorType = image.HasAlpha ? ColorType.GrayscaleAlpha : ColorType.Grayscale;
                image.Settings.SetDefine(MagickFormat.Png, "color-type", image.HasAlpha ? "4" : "0");
                break;
            case PngColorMode.Palette:
                Quantize(image, settings.Png.PaletteColors, settings.Png.Dither);
                image.Depth = 8;
                image.ColorType = image.HasAlpha ? ColorType.PaletteAlpha : ColorType.Palette;
                // With alpha the define is removed rather than set, so no fixed type is forced on
                // a palette that carries transparency.
                if (image.HasAlpha) image.Settings.RemoveDefine(MagickFormat.Png, "color-type");
                else image.Settings.SetDefine(MagickFormat.Png, "color-type", "3");
                break;
        }
        // A PaletteColors value of 0 leaves TIFF output untouched. Any other value must be from 2
        // to 256, or Quantize throws after Flatten has already run on the image.
        if (settings.Format == "tiff" && settings.Tiff.PaletteColors != 0)
        {
            ImageEffects.Flatten(image, settings);
            Quantize(image, settings.Tiff.PaletteColors, settings.Tiff.Dither);
            image.Depth = 8;
            image.ColorType = ColorType.Palette;
        }
        if ((settings.Format is "pbm" or "pgm" or "ppm" or "pnm") && settings.Pnm != PnmVariant.Auto)
        {
            // P1 and P4 map to pbm, P2 and P5 to pgm, and the rest to ppm. For example, P5 with
            // Format "ppm" throws, while P5 with "pgm" or "pnm" passes.
            var needed = settings.Pnm is PnmVariant.P1 or PnmVariant.P4 ? "pbm"
                : settings.Pnm is PnmVariant.P2 or PnmVariant.P5 ? "pgm" : "ppm";
            if (settings.Format != "pnm" && settings.Format != needed)
                throw new ArgumentException($"{settings.Pnm} requires the {needed} output format.");
            // Only the generic "pnm" format has its pixels converted to match the variant, because
            // the specific formats already imply the type.
            if (settings.Format == "pnm")
            {
                ImageEffects.Flatten(image, settings);
                if (needed == "pbm") image.ColorType = ColorType.Bilevel;
                if (needed == "pgm") image.ColorSpace = ColorSpace.Gray;
            }
            // The plain-text variants P1 to P3 get NoCompression. P4 to P6 leave compression
            // Undefined, which is the encoder default.
            image.Settings.Compression = settings.Pnm is PnmVariant.P1 or PnmVariant.P2
                or PnmVariant.P3 ? CompressionMethod.NoCompression : CompressionMethod.Undefined;
        }
    }

    /// <summary>
    /// Throws for palette sizes outside 2 to 256 before touching the image. When dither is set,
    /// Floyd–Steinberg error diffusion is used; otherwise no dithering is applied.
    /// </summary>
    public static void Quantize(IMagickImage<byte> image, int colors, bool dither)
    {
        if (colors is < 2 or > 256) throw new ArgumentException("Palette size must be from 2 to 256 colors.");
        image.Quantize(new QuantizeSettings { Colors = (uint)colors, DitherMethod = dither ? DitherMethod.FloydSteinberg : DitherMethod.No });
    }

    /// <summary>
    /// Leaves source unchanged and reads only its Density afterwards. Any format outside the six
    /// listed cases throws before a file is created, and the file is created only after the palette
    /// check passes.
    /// </summary>
    public static void WriteBmp(string path, IMagickImage<byte> source, BmpPixelFormat format)
    {
        using var image = source.Clone();
        image.Depth = 8;
        image.ColorSpace = ColorSpace.sRGB;
        int bits = format switch
        {
            BmpPixelFormat.Indexed1 => 1,
            BmpPixelFormat.Indexed4 => 4,
            BmpPixelFormat.Indexed8 => 8,
            BmpPixelFormat.Rgb565 => 16,
            BmpPixelFormat.Rgb24 => 24,
            BmpPixelFormat.Rgba32 => 32,
            _ => throw new ArgumentException("Explicit BMP pixel format required."),
        };
        // Indexed formats get 2^bits palette entries, so 4 bits gives 16. The 16-, 24- and 32-bit
        // formats get 0 and skip quantizing.
        int colors = bits <= 8 ? 1 << bits : 0;
        if (colors > 0) Quantize(image, colors, false);
        var pixels = image.ToByteArray(MagickFormat.Rgba);
        int w = (int)image.Width, h = (int)image.Height;
        // Rows are padded to a multiple of 4 bytes: width 10 at 4 bits gives (40 + 31) / 32 * 4 =
        // 8 bytes. Checked arithmetic turns a huge image into OverflowException instead of a
        // wrapped size.
        int stride = checked((w * bits + 31) / 32 * 4);
        int pixelSize = checked(stride * h);
        // The 32-bit format uses the 108-byte header, which holds its masks itself. The 16-bit
        // format adds three separate 4-byte masks after the 40-byte header.
        int infoSize = bits == 32 ? 108 : 40;
        int masks = bits == 16 ? 12 : 0;
        // Pixel data begins after the 14-byte file header, the info header, the masks and the
        // 4-byte palette entries. For 8 bits that is 14 + 40 + 1024 = 1078; 16 bits gives 66 and
        // 32 bits gives 122.
        int offset = 14 + infoSize + masks + colors * 4;
        // Maps each packed RGB value to its palette index in first-seen order; alpha is ignored
        // when building keys.
        var palette = new Dictionary<int, int>();
        if (colors > 0)
            for (int i = 0; i < pixels.Length; i += 4)
            {
                int key = pixels[i] << 16 | pixels[i + 1] << 8 | pixels[i + 2];
                if (!palette.ContainsKey(key)) palette.Add(key, palette.Count);
            }
        // Indexes at or past colors would not fit the bit field, so having more distinct colors
        // than entries stops the write before any file is created.
        if (palette.Count > colors) throw new IOException("BMP palette exceeds the selected depth.");
        using var stream = File.Create(path);
        using var writer = new BinaryWriter(stream);
        // Written little-endian, this value gives the "BM" signature. It is followed by the total
        // file size, a reserved zero and the pixel data offset.
        writer.Write((ushort)0x4d42);
        writer.Write(checked(offset + pixelSize));
        writer.Write(0);
        writer.Write(offset);
        writer.Write(infoSize);
        writer.Write(w);
        writer.Write(h);
        writer.Write((ushort)1);
        writer.Write((ushort)bits);
        // Bitfields compression is used for 16 and 32 bits so that the masks written below define
        // the channel positions. Other depths are written uncompressed.
        writer.Write(bits is 16 or 32 ? 3 : 0);
        writer.Write(pixelSize);
        // Density is converted to dots per inch, with per-centimeter values multiplied by 2.54,
        // and then to pixels per meter. A missing density falls back to 72 dpi, giving 72 / 0.0254
        // ≈ 2835.
        double xDpi = source.Density.X * (source.Density.Units == DensityUnit.PixelsPerCentimeter ? 2.54 : 1);
        int metric = GeometryResolver.Round((xDpi > 0 ? xDpi : 72) / 0.0254);
        writer.Write(metric);
        writer.Write(metric);
        writer.Write(colors);
        writer.Write(0);
        if (bits == 16) { writer.Write(0xF800u); writer.Write(0x7E0u); writer.Write(0x1Fu); }
        // After the four masks for red, green, blue and alpha and a color-space value, 48 zero
        // bytes fill the header: 40 + 16 + 4 + 48 = 108.
        if (bits == 32) { writer.Write(0x00ff0000u); writer.Write(0x0000ff00u); writer.Write(0x000000ffu); writer.Write(0xff000000u); writer.Write(0x73524742u); writer.Write(new byte[48]); }
        // Palette entries are stored as blue, green, red and then a zero byte. Unused entries up
        // to colors are zero-filled next so the offset computed above stays exact.
        foreach (int key in palette.Keys) { writer.Write((byte)key); writer.Write((byte)(key >> 8)); writer.Write((byte)(key >> 16)); writer.Write((byte)0); }
        if (colors > 0) writer.Write(new byte[(colors - palette.Count) * 4]);
        var row = new byte[stride];
        // Rows are written bottom-up because the height is written as a positive value.
        for (int y = h - 1; y >= 0; y--)
        {
            // The row is cleared each time because indexed pixels are OR-ed into shared bytes and
            // the padding must stay zero.
            Array.Clear(row);
            for (int x = 0; x < w; x++)
            {
                int p = (y * w + x) * 4;
                byte r = pixels[p], g = pixels[p + 1], b = pixels[p + 2];
                if (bits <= 8)
                {
                    // For 4 bits the even pixel takes the high nibble. For 1 bit, pixel x lands at
                    // bit 7 - x % 8, so x = 3 sets bit 4 of byte 0.
                    int table = palette[r << 16 | g << 8 | b];
                    if (bits == 8) row[x] = (byte)table;
                    else if (bits == 4) row[x / 2] |= (byte)(table << (x % 2 == 0 ? 4 : 0));
                    else row[x / 8] |= (byte)(table << (7 - x % 8));
                }
                else if (bits == 16)
                {
                    // Keeps the top 5, 6 and 5 bits: r 255, g 128, b 0 gives 0xFC00, which is
                    // stored low byte first.
                    ushort value = (ushort)(r >> 3 << 11 | g >> 2 << 5 | b >> 3);
                    row[x * 2] = (byte)value;
                    row[x * 2 + 1] = (byte)(value >> 8);
                }
                else
                {
                    // The 24- and 32-bit rows store blue, green and red, with alpha as the fourth
                    // byte for 32 bits.
                    int q = x * (bits / 8);
                    row[q] = b;
                    row[q + 1] = g;
                    row[q + 2] = r;
                    if (bits == 32) row[q + 3] = pixels[p + 3];
                }
            }
            writer.Write(row);
        }
    }
}
