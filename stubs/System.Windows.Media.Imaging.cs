// Stand-in for WPF's WIC imaging on non-Windows hosts: decodes and PNG-encodes with Magick.NET, JPEG XR with libjxr-tools (JxrEncApp, JxrDecApp).
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using ImageMagick;

namespace System.Windows.Media.Imaging;

public enum BitmapCreateOptions
{
    PreservePixelFormat = 1
}

public enum BitmapCacheOption
{
    OnLoad = 1
}

public sealed class BitmapPalette;

public class BitmapSource
{
    private readonly byte[] _pixels;

    private BitmapSource(int pixelWidth, int pixelHeight, double dpiX, double dpiY, PixelFormat format, byte[] pixels)
    {
        (PixelWidth, PixelHeight, DpiX, DpiY, Format, _pixels) = (pixelWidth, pixelHeight, dpiX, dpiY, format, pixels);
    }

    private protected BitmapSource(BitmapSource source)
        : this(source.PixelWidth, source.PixelHeight, source.DpiX, source.DpiY, source.Format, source._pixels)
    {
    }

    public int PixelWidth { get; }

    public int PixelHeight { get; }

    public double DpiX { get; }

    public double DpiY { get; }

    public PixelFormat Format { get; }

    public BitmapPalette Palette => null;

    public void CopyPixels(Array pixels, int stride, int offset)
    {
        int row = (PixelWidth * Format.BitsPerPixel + 7) / 8;
        for (int y = 0; y < PixelHeight; y++)
            Buffer.BlockCopy(_pixels, y * row, pixels, offset + y * stride, row);
    }

    public static BitmapSource Create(int pixelWidth, int pixelHeight, double dpiX, double dpiY,
        PixelFormat pixelFormat, BitmapPalette palette, Array pixels, int stride)
    {
        int row = (pixelWidth * pixelFormat.BitsPerPixel + 7) / 8;
        byte[] packed = new byte[checked(row * pixelHeight)];
        for (int y = 0; y < pixelHeight; y++)
            Buffer.BlockCopy(pixels, y * stride, packed, y * row, row);
        return new(pixelWidth, pixelHeight, dpiX, dpiY, pixelFormat, packed);
    }

    internal static BitmapSource FromImage(IMagickImage<byte> image, PixelFormat format)
    {
        image.ColorSpace = ColorSpace.sRGB;
        var density = image.Density.Units == DensityUnit.PixelsPerCentimeter
            ? image.Density.ChangeUnits(DensityUnit.PixelsPerInch) : image.Density;
        return new((int)image.Width, (int)image.Height, density.X, density.Y, format,
            image.GetPixels().ToByteArray(format.Mapping));
    }

    internal MagickImage ToImage()
    {
        var image = new MagickImage();
        image.ReadPixels(_pixels, new PixelReadSettings((uint)PixelWidth, (uint)PixelHeight, StorageType.Char, Format.Mapping));
        image.Density = new Density(DpiX, DpiY, DensityUnit.PixelsPerInch);
        return image;
    }
}

public sealed class BitmapFrame : BitmapSource
{
    private BitmapFrame(BitmapSource source)
        : base(source)
    {
    }

    public static BitmapFrame Create(BitmapSource source) => new(source);
}

public sealed class FormatConvertedBitmap : BitmapSource
{
    /// <summary>
    /// The palette and alpha threshold are ignored here, where WPF uses them for an indexed
    /// destination format; only Bgr24 and Bgra32 exist in this stub.
    /// </summary>
    public FormatConvertedBitmap(BitmapSource source, PixelFormat destinationFormat, BitmapPalette destinationPalette, double alphaThreshold)
        : base(Convert(source, destinationFormat))
    {
    }

    private static BitmapSource Convert(BitmapSource source, PixelFormat format)
    {
        using var image = source.ToImage();
        return FromImage(image, format);
    }
}

public sealed class BitmapDecoder
{
    private BitmapDecoder(ReadOnlyCollection<BitmapFrame> frames) => Frames = frames;

    public ReadOnlyCollection<BitmapFrame> Frames { get; }

    /// <summary>
    /// The options change nothing in either overload: the whole file is decoded at once, as WPF
    /// does only with BitmapCacheOption.OnLoad, and each frame is converted to Bgr24 or Bgra32 even
    /// under PreservePixelFormat, which in WPF keeps the file's own pixel format.
    /// </summary>
    public static BitmapDecoder Create(Uri bitmapUri, BitmapCreateOptions createOptions, BitmapCacheOption cacheOption)
    {
        using var input = File.OpenRead(bitmapUri.LocalPath);
        return Create(input, createOptions, cacheOption);
    }

    // Frames keep 8-bit BGR, or BGRA where the image has alpha.
    public static BitmapDecoder Create(Stream bitmapStream, BitmapCreateOptions createOptions, BitmapCacheOption cacheOption)
    {
        using var data = new MemoryStream();
        bitmapStream.CopyTo(data);
        byte[] bytes = data.ToArray();
        using var images = new MagickImageCollection(bytes is [0x49, 0x49, 0xBC, ..]
            ? JpegXr.Run("JxrDecApp", bytes, ".jxr", ".tif") : bytes);
        return new(images.Select(image => BitmapFrame.Create(BitmapSource.FromImage(
            image, image.HasAlpha ? PixelFormats.Bgra32 : PixelFormats.Bgr24))).ToList().AsReadOnly());
    }
}

public abstract class BitmapEncoder
{
    public IList<BitmapFrame> Frames { get; } = new List<BitmapFrame>();

    public void Save(Stream stream)
    {
        using var image = Frames[0].ToImage();
        stream.Write(Encode(image));
    }

    private protected abstract byte[] Encode(MagickImage image);
}

public sealed class PngBitmapEncoder : BitmapEncoder
{
    private protected override byte[] Encode(MagickImage image) => image.ToByteArray(MagickFormat.Png);
}

public sealed class WmpBitmapEncoder : BitmapEncoder
{
    public float ImageQualityLevel { get; set; } = 0.9f;

    public bool Lossless { get; set; }

    // Quality 1.0 or Lossless encodes losslessly, as WIC does.
    private protected override byte[] Encode(MagickImage image)
    {
        image.ColorType = image.HasAlpha ? ColorType.TrueColorAlpha : ColorType.TrueColor;
        image.Settings.Compression = CompressionMethod.NoCompression;
        string quality = Lossless || ImageQualityLevel >= 1 ? "1" : ImageQualityLevel.ToString(CultureInfo.InvariantCulture);
        return JpegXr.Run("JxrEncApp", image.ToByteArray(MagickFormat.Tiff), ".tif", ".jxr",
            ["-q", quality, .. image.HasAlpha ? (string[])["-a", "2"] : []]);
    }
}

internal static class JpegXr
{
    internal static byte[] Run(string tool, byte[] input, string from, string to, params string[] options)
    {
        string directory = Directory.CreateTempSubdirectory("pixbatch-jxr-").FullName;
        try
        {
            string source = Path.Combine(directory, "in" + from), target = Path.Combine(directory, "out" + to);
            File.WriteAllBytes(source, input);
            var start = new ProcessStartInfo(tool) { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (string argument in (string[])["-i", source, "-o", target, .. options])
                start.ArgumentList.Add(argument);
            using var process = Process.Start(start)!;
            var errors = process.StandardError.ReadToEndAsync();
            process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0 || !File.Exists(target))
                throw new IOException($"{tool} failed ({process.ExitCode}): {errors.Result.Trim()}");
            return File.ReadAllBytes(target);
        }
        finally
        {
            Directory.Delete(directory, true);
        }
    }
}
