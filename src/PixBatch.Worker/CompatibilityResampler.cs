/*
 * Resizes an RGB image through GDI+ so the result can be compared with other resizing paths,
 * taking every GDI+ rendering and byte-conversion choice from an Options record. Resize exports
 * the source as 16-bit RGBA samples. CreateBitmap narrows them into a bitmap of the chosen input
 * format, and Render draws that bitmap onto a new bitmap of the target size and output format.
 * ReadBitmap then widens the result back to 16-bit RGBA, which is narrowed to bytes and imported
 * into a clone of the source. ResizeBitmap runs the same create-and-render path on a Bitmap
 * without ImageMagick, and both entry points validate dimensions and settings before any bitmap is
 * allocated.
 */
using System.Buffers.Binary;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using ImageMagick;

namespace PixBatch.Worker;

/// <summary>
/// Optional GDI+ comparison backend. It operates on a separate clone and exposes every
/// rendering and conversion setting as an option.
/// </summary>
internal static class CompatibilityResampler
{
    /// <summary>
    /// Three ways to narrow a 16-bit sample to a byte: for 200 they give 1 (rounded,
    /// (200+128)/257), 0 (floor) and 0 (high byte), and all three map 65535 to 255.
    /// </summary>
    internal enum ByteConversion { RoundBy257, FloorBy257, HighByte }
    /// <summary>
    /// Chooses how a 48 or 64 bpp result is read: NativeByte lets GDI+ convert it to 32bpp ARGB,
    /// while Linear13BitSrgb reads the raw 16-bit channels, treats 8192 as 1.0 linear light and
    /// encodes them to sRGB.
    /// </summary>
    internal enum WideReadback { NativeByte, Linear13BitSrgb }

    internal sealed record Options
    {
        public InterpolationMode Interpolation { get; init; } = InterpolationMode.Default;
        public PixelOffsetMode PixelOffset { get; init; } = PixelOffsetMode.Default;
        public CompositingQuality CompositingQuality { get; init; } = CompositingQuality.Default;
        /// <summary>
        /// SourceCopy makes DrawImage replace destination pixels, alpha included, instead of
        /// blending with the new bitmap's initial contents.
        /// </summary>
        public CompositingMode CompositingMode { get; init; } = CompositingMode.SourceCopy;
        /// <summary>
        /// When null, Render leaves the ImageAttributes without a wrap mode; otherwise the mode
        /// decides which samples the filter uses beyond the source edges.
        /// </summary>
        public WrapMode? Wrap { get; init; } = WrapMode.TileFlipXY;
        public PixelFormat InputFormat { get; init; } = PixelFormat.Format32bppPArgb;
        public PixelFormat OutputFormat { get; init; } = PixelFormat.Format32bppPArgb;
        public ByteConversion InputConversion { get; init; } = ByteConversion.RoundBy257;
        public ByteConversion OutputConversion { get; init; } = ByteConversion.RoundBy257;
        /// <summary>
        /// Has an effect only when OutputFormat is wider than 32 bits per pixel.
        /// </summary>
        public WideReadback WideOutput { get; init; } = WideReadback.NativeByte;
    }

    /// <summary>
    /// Returns a new image that the caller owns and must dispose; the source is only read and
    /// cloned.
    /// </summary>
    public static IMagickImage<byte> Resize(IMagickImage<byte> source, int width, int height, Options? options = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        ValidateDimensions(width, height);
        Options settings = options ?? new();
        Validate(settings);
        ColorSpace colorSpace = source.ColorSpace;
        // Samples reach GDI+ unchanged, with no color-space conversion, so every other color space
        // is rejected.
        if (colorSpace is not (ColorSpace.sRGB or ColorSpace.RGB))
        {
            throw new NotSupportedException("The GDI+ compatibility candidate accepts RGB samples only; convert the color space explicitly first.");
        }

        ushort[] input;
        using (var pixels = source.GetPixels())
        {
            input = pixels.ToShortArray(PixelMapping.RGBA)
                ?? throw new IOException("Unable to export Q16 RGBA pixels.");
        }

        // The checked casts throw OverflowException for unsigned sizes beyond int, and
        // CreateBitmap then rejects any side above 65535.
        using var sourceBitmap = CreateBitmap(input, checked((int)source.Width), checked((int)source.Height), settings);
        using var result = Render(sourceBitmap, width, height, settings);
        // The result is widened to 16 bits and narrowed again so that OutputConversion applies;
        // with NativeByte readback each byte b returns as b*257, which all three conversions map
        // back to b.
        ushort[] output = ReadBitmap(result, settings.WideOutput);
        byte[] eight = new byte[output.Length];
        for (int i = 0; i < output.Length; i++)
        {
            eight[i] = ToByte(output[i], settings.OutputConversion);
        }

        // Extent only sets the canvas size of the clone, because ImportPixels then overwrites the
        // whole width by height area.
        IMagickImage<byte> destination = source.Clone();
        try
        {
            destination.Extent((uint)width, (uint)height, Gravity.Northwest);
            // The color type is set before the import so the clone has an alpha channel for RGBA
            // data whenever the source had one; for opaque sources alpha is switched off again
            // afterwards.
            destination.ColorType = source.HasAlpha ? ColorType.TrueColorAlpha : ColorType.TrueColor;
            destination.ImportPixels(eight, new PixelImportSettings((uint)width, (uint)height, StorageType.Char, PixelMapping.RGBA));
            if (!source.HasAlpha) destination.Alpha(AlphaOption.Off);
            destination.Depth = 8;
            // Clears page geometry inherited from the source, which would not match the new size.
            destination.ResetPage();
            return destination;
        }
        catch
        {
            destination.Dispose();
            throw;
        }
    }

    /// <summary>Characterization helper without ImageMagick conversion.</summary>
    public static Bitmap ResizeBitmap(Bitmap source, int width, int height, Options? options = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        ValidateDimensions(width, height);
        Options settings = options ?? new();
        Validate(settings);
        using Bitmap normalized = CreateBitmap(ReadBitmap(source), source.Width, source.Height, settings);
        return Render(normalized, width, height, settings);
    }

    private static Bitmap Render(Bitmap source, int width, int height, Options settings)
    {
        var destination = new Bitmap(width, height, settings.OutputFormat);
        try
        {
            // Resolution is copied only when both values are finite and positive; otherwise the
            // new bitmap keeps its default.
            if (float.IsFinite(source.HorizontalResolution) && source.HorizontalResolution > 0 &&
                float.IsFinite(source.VerticalResolution) && source.VerticalResolution > 0)
            {
                destination.SetResolution(source.HorizontalResolution, source.VerticalResolution);
            }

            using Graphics graphics = Graphics.FromImage(destination);
            using var attributes = new ImageAttributes();
            graphics.PageUnit = GraphicsUnit.Pixel;
            graphics.InterpolationMode = settings.Interpolation;
            graphics.PixelOffsetMode = settings.PixelOffset;
            graphics.CompositingMode = settings.CompositingMode;
            graphics.CompositingQuality = settings.CompositingQuality;
            if (settings.Wrap is { } wrap) attributes.SetWrapMode(wrap);
            // Maps the whole source rectangle onto the whole destination, so a 200 pixel wide
            // source drawn at width 100 is scaled by one half horizontally.
            graphics.DrawImage(
                source,
                new Rectangle(0, 0, width, height),
                0, 0, source.Width, source.Height,
                GraphicsUnit.Pixel,
                attributes);
            // The caller owns the returned bitmap; it is disposed here only if drawing throws.
            return destination;
        }
        catch
        {
            destination.Dispose();
            throw;
        }
    }

    private static Bitmap CreateBitmap(ushort[] rgba, int width, int height, Options settings)
    {
        ValidateDimensions(width, height);
        // Expects four samples per pixel, in R, G, B, A order.
        if (rgba.Length != checked(width * height * 4))
        {
            throw new ArgumentException("RGBA sample count does not match dimensions.", nameof(rgba));
        }

        PixelFormat format = settings.InputFormat;
        // A format without alpha can only hold opaque pixels, so any alpha sample below 65535
        // fails the call instead of losing transparency; both the input and the output format are
        // checked.
        void ValidateAlpha(PixelFormat pixelFormat, string message)
        {
            if (HasAlpha(pixelFormat)) return;
            for (int i = 3; i < rgba.Length; i += 4)
            {
                if (rgba[i] != ushort.MaxValue)
                    throw new NotSupportedException(message);
            }
        }

        ValidateAlpha(format, "An RGB-only input format would discard alpha.");
        ValidateAlpha(settings.OutputFormat, "An RGB-only output format would discard alpha.");
        var bitmap = new Bitmap(width, height, format);
        try
        {
            // The bits are locked as 32bpp ARGB whatever the bitmap's own format, and GDI+
            // converts them into that format when they are unlocked.
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            try
            {
                // Each row is built in a managed buffer and copied to Scan0 plus y times Stride,
                // because Stride can exceed width*4.
                byte[] row = new byte[checked(width * 4)];
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        int idx = (y * width + x) * 4;
                        // Samples are swapped from R, G, B, A into the B, G, R, A byte order of
                        // the locked 32bpp ARGB layout.
                        row[x * 4 + 0] = ToByte(rgba[idx + 2], settings.InputConversion);
                        row[x * 4 + 1] = ToByte(rgba[idx + 1], settings.InputConversion);
                        row[x * 4 + 2] = ToByte(rgba[idx + 0], settings.InputConversion);
                        row[x * 4 + 3] = ToByte(rgba[idx + 3], settings.InputConversion);
                    }
                    Marshal.Copy(row, 0, IntPtr.Add(data.Scan0, checked(y * data.Stride)), row.Length);
                }
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
            return bitmap;
        }
        catch
        {
            bitmap.Dispose();
            throw;
        }
    }

    private static ushort[] ReadBitmap(Bitmap bitmap) => ReadBitmap(bitmap, WideReadback.NativeByte);
    private static ushort[] ReadBitmap(Bitmap bitmap, WideReadback readback)
    {
        // Raw channel reading happens only for a 48 or 64 bpp bitmap with Linear13BitSrgb
        // requested; every other case uses the 32bpp ARGB conversion GDI+ performs on lock.
        bool linear13 = IsWide(bitmap.PixelFormat) && readback == WideReadback.Linear13BitSrgb;
        PixelFormat lockFormat = linear13 ? bitmap.PixelFormat : PixelFormat.Format32bppArgb;
        // Gives 4 bytes per pixel for the converted lock and 6 or 8 for a raw 48 or 64 bpp lock.
        int bytesPerPixel = Image.GetPixelFormatSize(lockFormat) / 8;
        var output = new ushort[checked(bitmap.Width * bitmap.Height * 4)];
        BitmapData data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadOnly, lockFormat);
        try
        {
            byte[] row = new byte[checked(bitmap.Width * bytesPerPixel)];
            for (int y = 0; y < bitmap.Height; y++)
            {
                Marshal.Copy(IntPtr.Add(data.Scan0, checked(y * data.Stride)), row, 0, row.Length);
                for (int x = 0; x < bitmap.Width; x++)
                {
                    int outIndex = (y * bitmap.Width + x) * 4;
                    // In the raw layout alpha occupies the last two bytes of a 64 bpp pixel;
                    // formats without alpha count as fully opaque, 8192 raw or 255 as a byte.
                    int alphaRaw = HasAlpha(lockFormat)
                        ? (linear13 ? BinaryPrimitives.ReadUInt16LittleEndian(row.AsSpan(x * bytesPerPixel + 6, 2)) : row[x * bytesPerPixel + 3])
                        : (linear13 ? 8192 : byte.MaxValue);
                    // Byte alpha is widened by 257, so 255 becomes 65535.
                    output[outIndex + 3] = linear13 ? UnitToQuantum(alphaRaw / 8192d) : (ushort)(alphaRaw * 257);
                    // Channels come in B, G, R order, so index 2 - channel places them into the R,
                    // G, B, A output.
                    for (int channel = 0; channel < 3; channel++)
                    {
                        double raw = linear13
                            ? BinaryPrimitives.ReadUInt16LittleEndian(row.AsSpan(x * bytesPerPixel + channel * 2, 2))
                            : row[x * bytesPerPixel + channel];
                        if (linear13)
                        {
                            // Premultiplied channels are divided by alpha first, and a fully
                            // transparent pixel gets color 0.
                            if (IsPremultiplied(lockFormat)) raw = alphaRaw == 0 ? 0 : raw * 8192.0 / alphaRaw;
                            // The sRGB encoding curve turns linear light into stored values: 4096
                            // of 8192 is 0.5 linear, which becomes about 0.735 sRGB, or 48194 as a
                            // 16-bit quantum.
                            double linear = Math.Clamp(raw / 8192.0, 0, 1);
                            double srgb = linear <= 0.0031308
                                ? 12.92 * linear
                                : 1.055 * Math.Pow(linear, 1 / 2.4) - 0.055;
                            output[outIndex + 2 - channel] = UnitToQuantum(srgb);
                        }
                        else output[outIndex + 2 - channel] = (ushort)(raw * 257);
                    }
                }
            }
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
        return output;
    }

    /// <summary>
    /// Scales 0..1 to 0..65535 with rounding and clamps anything outside that range.
    /// </summary>
    private static ushort UnitToQuantum(double value)
        => (ushort)Math.Clamp((int)Math.Round(value * ushort.MaxValue), 0, ushort.MaxValue);

    /// <summary>
    /// The sum value + 128 is computed as an int, so 65535 rounds to 255 without overflowing.
    /// </summary>
    private static byte ToByte(ushort value, ByteConversion conversion) => conversion switch
    {
        ByteConversion.RoundBy257 => (byte)((value + 128) / 257),
        ByteConversion.FloorBy257 => (byte)(value / 257),
        ByteConversion.HighByte => (byte)(value >> 8),
        _ => throw new ArgumentOutOfRangeException(nameof(conversion))
    };

    private static bool HasAlpha(PixelFormat format) => (format & PixelFormat.Alpha) != 0;
    private static bool IsPremultiplied(PixelFormat format) => (format & PixelFormat.PAlpha) != 0;
    /// <summary>
    /// Among the supported formats, this is true only for the 48 and 64 bpp ones.
    /// </summary>
    private static bool IsWide(PixelFormat format) => Image.GetPixelFormatSize(format) > 32;

    private static bool IsSupported(PixelFormat format) => format is
        PixelFormat.Format24bppRgb or PixelFormat.Format32bppRgb or PixelFormat.Format32bppArgb or PixelFormat.Format32bppPArgb or
        PixelFormat.Format48bppRgb or PixelFormat.Format64bppArgb or PixelFormat.Format64bppPArgb;

    private static void ValidateDimensions(int width, int height)
    {
        // Each side must lie between 1 and 65535, and the checked product throws OverflowException
        // when width*height*4 exceeds int, as it does for 65535 by 65535.
        if (width is < 1 or > ushort.MaxValue || height is < 1 or > ushort.MaxValue)
            throw new ArgumentOutOfRangeException(nameof(width), "Dimensions must be between 1 and 65535.");
        _ = checked(width * height * 4);
    }

    private static void Validate(Options settings)
    {
        // The format list also limits ReadBitmap's raw reads to pixels of 6 or 8 bytes.
        if (!IsSupported(settings.InputFormat) || !IsSupported(settings.OutputFormat))
        {
            throw new ArgumentException("Only RGB24/32/48 and ARGB/PARGB32/64 formats are supported.", nameof(settings));
        }
        // Invalid is rejected separately because it is a defined member of these GDI+ enums, so
        // Enum.IsDefined alone would accept it.
        if (!Enum.IsDefined(settings.Interpolation) || settings.Interpolation == InterpolationMode.Invalid ||
            !Enum.IsDefined(settings.PixelOffset) || settings.PixelOffset == PixelOffsetMode.Invalid ||
            !Enum.IsDefined(settings.CompositingQuality) || settings.CompositingQuality == CompositingQuality.Invalid ||
            !Enum.IsDefined(settings.CompositingMode) ||
            settings.Wrap is { } wrap && !Enum.IsDefined(wrap) ||
            !Enum.IsDefined(settings.InputConversion) || !Enum.IsDefined(settings.OutputConversion) ||
            !Enum.IsDefined(settings.WideOutput))
        {
            throw new ArgumentException("Invalid GDI+ candidate setting.", nameof(settings));
        }
    }
}
