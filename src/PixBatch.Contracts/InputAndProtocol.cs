/*
 * Holds shared request rules for batch image conversion: when settings need the newer protocol
 * version, the output format catalog with alias normalization, and turning unit-based crop, anchor
 * and resize values into whole pixels. Resize first asks PixillionCliResizeGeometry.TryResolve,
 * then validates the mode and applies either truncating or half-away-from-zero rounding under a
 * pixel budget. Order validates any custom effect order through EffectOrder.Resolve before
 * choosing between it and a fixed sequence. Protocol holds the version numbers and the JSON
 * options.
 */
using System.Collections.Frozen;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PixBatch.Contracts;
public static class SettingsContract
{
    /// <summary>
    /// Returns true as soon as any effect or encoding value differs from the baseline it is
    /// compared with. For example, default settings with TextSize 24 give false, while setting
    /// Italic alone gives true.
    /// </summary>
    public static bool RequiresVersion2(EncodeSettings encoding, EffectSettings e) =>
        e.Behavior != BehaviorProfile.PixBatch04 || e.Filters.Length != 0 || e.Crop is not null ||
        e.UpscaleSampler != ResamplingMode.Inherit || e.DownscaleSampler != ResamplingMode.Inherit ||
        !e.TextEnabled || !e.ImageEnabled || e.Italic || e.Underline || e.TextBackgroundEnabled ||
        e.TextBackgroundColor != "#ffffff" || e.TextSizeDimension != TextSizeDimension.Height ||
        e.TextSizeUnit != MeasureUnit.Pixels || e.TextSize != 24 || e.TextOffsetUnit != MeasureUnit.Pixels ||
        e.ImageOffsetUnit != MeasureUnit.Pixels || e.ImageSampler != ResamplingMode.Inherit ||
        encoding.Png != new PngOptions() || encoding.Bmp != new BmpOptions() ||
        encoding.Tiff != new TiffOptions() || encoding.Pnm != PnmVariant.Auto || encoding.PdfLayout is not null ||
        encoding.Metafile != MetafileMode.Auto || encoding.IconEntries.Length != 0;
}
public sealed record IconEntrySettings
{
    /// <summary>
    /// System.Text.Json puts unmatched JSON properties here and writes them back when serializing,
    /// so unknown icon fields survive a round trip.
    /// </summary>
    [JsonExtensionData] public Dictionary<string, JsonElement> AdditionalSettings { get; init; } = [];
    public int Size { get; init; } = 32;
    public int BitsPerPixel { get; init; } = 32;
    public IconPayload Payload { get; init; }
}
public sealed record OutputFormat(string Key, string Label, string Description, bool Popular = false);
public static class FormatCatalog
{
    /// <summary>
    /// Keys are the normalized names that Normalize and IsKnown compare against. The first eleven
    /// entries are flagged Popular.
    /// </summary>
    public static readonly IReadOnlyList<OutputFormat> All =
    [
        new("jpeg", ".jpg / .jpeg", "JPEG", true), new("png", ".png", "PNG", true), new("pdf", ".pdf", "PDF", true),
        new("tiff", ".tif", "TIFF", true), new("webp", ".webp", "WebP", true), new("jp2", ".jp2", "JPEG 2000", true),
        new("gif", ".gif", "GIF", true), new("bmp", ".bmp", "Bitmap", true), new("ico", ".ico", "Windows icon", true),
        new("heif", ".heif", "HEIF", true), new("svg", ".svg", "SVG", true),
        new("apng", ".apng", "Animated PNG"), new("avif", ".avif", "AVIF"), new("dib", ".dib", "DIB"),
        new("docx", ".docx", "Word image document"), new("emf", ".emf", "Enhanced metafile"), new("eps", ".eps", "Encapsulated PostScript"),
        new("html5", ".html5", "HTML image gallery"), new("iff", ".iff", "IFF"), new("jxr", ".jxr", "JPEG XR"),
        new("pbm", ".pbm", "Portable bitmap"), new("pcx", ".pcx", "PCX"), new("pgf", ".pgf", "Progressive Graphics"),
        new("pgm", ".pgm", "Portable graymap"), new("pnm", ".pnm", "Portable anymap"), new("ppm", ".ppm", "Portable pixmap"),
        new("psd", ".psd", "Photoshop image"), new("ras", ".ras", "Sun raster"), new("tga", ".tga", "Targa"),
        new("wbmp", ".wbmp", "Wireless bitmap"), new("wmf", ".wmf", "Windows metafile")
    ];
    /// <summary>
    /// Built from All, so All must stay declared above it for static initialization order.
    /// Extension maps "tiff" to ".tif", and the extra list adds aliases. The comparer makes ".JPG"
    /// match.
    /// </summary>
    public static readonly HashSet<string> InputExtensions = new(
        All.Where(x => x.Key is not "docx" and not "html5").Select(x => "." + Extension(x.Key))
            .Concat([".jpg", ".jpeg", ".tiff", ".heic", ".jpe", ".jfif", ".rle", ".pict", ".pct", ".j2k", ".jpf", ".jpx", ".dds", ".exr", ".hdr", ".cr2", ".nef", ".dng", ".arw", ".orf", ".rw2", ".pef"]),
        StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Trims spaces and leading dots, lowercases, then maps aliases; " .JPG " becomes "jpeg".
    /// Unknown values pass through unchanged.
    /// </summary>
    public static string Normalize(string value) => value.Trim().TrimStart('.').ToLowerInvariant() switch
    { "jpg" or "jpg/.jpeg" or "jpg / .jpeg" => "jpeg", "tif" => "tiff", "heic" => "heif", var x => x };
    public static bool IsKnown(string value) => All.Any(x => x.Key == Normalize(value));
    public static string Extension(string value) => Normalize(value) == "tiff" ? "tif" : Normalize(value);
}
public readonly record struct PixelRectangle(int X, int Y, int Width, int Height);
public static class GeometryResolver
{
    /// <summary>
    /// Percent is taken of extent; Inches, Centimeters and Millimeters go through dpi. For example,
    /// 2 cm at 72 dpi is 2 × 72 / 2.54 ≈ 56.7 pixels.
    /// </summary>
    public static double Pixels(double value, MeasureUnit unit, double extent, double dpi = 72) =>
        !double.IsFinite(value) || !Enum.IsDefined(unit) || !double.IsFinite(dpi) || dpi <= 0 ? throw new ArgumentException("Geometry values must be finite and use a known unit and positive density.") :
        unit switch { MeasureUnit.Pixels => value, MeasureUnit.Percent => value * extent / 100, MeasureUnit.Inches => value * dpi, MeasureUnit.Centimeters => value * dpi / 2.54, MeasureUnit.Millimeters => value * dpi / 25.4, _ => throw new ArgumentException("Unknown geometry unit.") };
    public static (int X, int Y) Position(Anchor anchor, int width, int height, int overlayWidth, int overlayHeight, int x, int y)
    {
        if (!Enum.IsDefined(anchor)) throw new ArgumentException("Unknown anchor.");
        // Reads the anchor ordinal as a 3×3 grid: h is the column and v the row. Ordinal 5 gives h
        // = 2, v = 1, which is right-middle.
        int h = (int)anchor % 3, v = (int)anchor / 3;
        // On the far column the offset is measured inward from the right edge: width 100, overlay
        // 20, x 5 gives 75. Centering divides with integer truncation.
        int ax = h == 0 ? x : h == 1 ? (width - overlayWidth) / 2 + x : width - overlayWidth - x;
        int ay = v == 0 ? y : v == 1 ? (height - overlayHeight) / 2 + y : height - overlayHeight - y;
        return (ax, ay);
    }
    public static PixelRectangle Crop(CropSettings crop, int width, int height, double dpi = 72)
    {
        if (width <= 0 || height <= 0 || !Enum.IsDefined(crop.Orientation))
            throw new ArgumentException("Invalid crop context.");
        // For pixel crops with a reference size, offsets and sizes scale to the actual image. A
        // crop set on a 1000-wide reference and applied to a 2000-wide image doubles horizontally.
        double propX = crop.Unit == MeasureUnit.Pixels && crop.ReferenceWidth > 0 ? (double)width / crop.ReferenceWidth : 1;
        double propY = crop.Unit == MeasureUnit.Pixels && crop.ReferenceHeight > 0 ? (double)height / crop.ReferenceHeight : 1;
        double rw = Pixels(crop.Width, crop.Unit, width, dpi) * propX, rh = Pixels(crop.Height, crop.Unit, height, dpi) * propY;
        if (crop.LockAspect)
        {
            if (!double.IsFinite(crop.AspectWidth) || !double.IsFinite(crop.AspectHeight) || crop.AspectWidth <= 0 || crop.AspectHeight <= 0)
                throw new ArgumentException("Crop aspect dimensions must be positive.");
            double ratio = crop.AspectWidth / crop.AspectHeight;
            // Landscape forces ratio ≥ 1 and other orientations ≤ 1, so 3:4 becomes 4/3 for
            // landscape. The height is then derived from the width, which overrides crop.Height.
            ratio = crop.Orientation == CropOrientation.Landscape ? Math.Max(ratio, 1 / ratio) : Math.Min(ratio, 1 / ratio);
            rh = rw / ratio;
        }
        int cropWidth = Round(rw), cropHeight = Round(rh);
        var (x, y) = Position(crop.Anchor, width, height, cropWidth, cropHeight, Round(Pixels(crop.OffsetX, crop.Unit, width, dpi) * propX), Round(Pixels(crop.OffsetY, crop.Unit, height, dpi) * propY));
        // Out-of-bounds crops throw rather than being clamped. The long casts keep x + width from
        // overflowing int.
        if (cropWidth <= 0 || cropHeight <= 0 || x < 0 || y < 0 || (long)x + cropWidth > width || (long)y + cropHeight > height)
            throw new ArgumentException("Committed crop rectangle is outside the image.");
        return new(x, y, cropWidth, cropHeight);
    }
    public static (int Width, int Height) Resize(EffectSettings e, int width, int height)
    {
        // When the native resolver succeeds, its size is returned without the range and budget
        // checks below.
        if (PixillionCliResizeGeometry.TryResolve(e, width, height, out var native)) return native;
        double w = width, h = height;
        // Native rounding truncates toward zero and applies only to Percentage and LongSide under
        // the Pixillion13_02 profile.
        bool nativeRounding = e.Behavior == BehaviorProfile.Pixillion13_02 && e.Resize is ResizeMode.Percentage or ResizeMode.LongSide;
        switch (e.Resize)
        {
            case ResizeMode.None: return (width, height);
            case ResizeMode.Percentage:
                {
                    int percentageLimit = e.Behavior == BehaviorProfile.Pixillion13_02 ? 1_000 : 3_200;
                    if (!double.IsFinite(e.Percentage) || e.Percentage <= 0 || e.Percentage > percentageLimit)
                        throw new ArgumentException($"Resize percentage must be greater than 0 and at most {percentageLimit}.");
                    if (nativeRounding && e.Percentage != Math.Truncate(e.Percentage))
                        throw new ArgumentException("Pixillion resize percentage must be an integer.");
                    // Multiplying by 0.01 can differ in the last bit from dividing by 100, which
                    // matters because the native path truncates.
                    double percentageScale = nativeRounding ? e.Percentage * 0.01 : e.Percentage / 100;
                    w *= percentageScale;
                    h *= percentageScale;
                    break;
                }
            case ResizeMode.Fit:
                // Scales by the smaller ratio to keep the aspect. For example, 4000×3000 into
                // 800×800 uses 0.2 and gives 800×600.
                Dimension(e.Width); Dimension(e.Height); double ratio = Math.Min((double)e.Width / width, (double)e.Height / height); w *= ratio; h *= ratio; break;
            case ResizeMode.Stretch:
                w = Dimension(e.Width); h = Dimension(e.Height); break;
            case ResizeMode.LongSide:
                // For example, 4000×3000 with LongSide 1000 scales by 0.25 and gives 1000×750.
                double longScale = (double)Dimension(e.LongSide) / Math.Max(width, height); w *= longScale; h *= longScale; break;
            // Any scale other than 2 or 4 falls through to the next case, which throws.
            case ResizeMode.SuperResolution when e.SuperResolutionScale is 2 or 4:
                w *= e.SuperResolutionScale; h *= e.SuperResolutionScale; break;
            case ResizeMode.SuperResolution: throw new ArgumentException("Super resolution scale must be 2 or 4.");
            default: throw new ArgumentException("Unknown resize mode.");
        }
        // The non-native path rounds half away from zero and never returns less than 1.
        var (rw, rh) = nativeRounding
            ? NativeResizeDimensions(w, h, width, height)
            : (Math.Max(1, Round(w)), Math.Max(1, Round(h)));
        Dimension(rw);
        Dimension(rh);
        // Each side is already limited to 65535, so the product is computed as long before
        // comparing against the 160 million pixel budget.
        if ((long)rw * rh > 160_000_000) throw new ArgumentException("Output exceeds the pixel budget.");
        return (rw, rh);
    }
    private static (int Width, int Height) NativeResizeDimensions(double w, double h, int sourceWidth, int sourceHeight)
    {
        if (!double.IsFinite(w) || !double.IsFinite(h) || w < 0 || h < 0 || w > int.MaxValue || h > int.MaxValue || sourceWidth < 1 || sourceHeight < 1)
            throw new ArgumentException("Resize dimensions are outside the supported range.");
        int nativeWidth = (int)w;
        int nativeHeight = (int)h;
        // A width that truncates to zero becomes 1, and the height becomes the integer source
        // ratio. A 10×1000 source at 5% gives w = 0.5 and h = 50, which resolves to 1×100.
        if (nativeWidth == 0)
        {
            nativeHeight = sourceHeight / sourceWidth;
            nativeWidth = 1;
        }
        if (nativeHeight == 0)
        {
            nativeWidth = sourceWidth / sourceHeight;
            nativeHeight = 1;
        }
        // Falls back to the source dimension if an integer ratio came out as zero.
        return (nativeWidth == 0 ? sourceWidth : nativeWidth, nativeHeight == 0 ? sourceHeight : nativeHeight);
    }
    public static EffectKind[] Order(EffectSettings e)
    {
        if (!Enum.IsDefined(e.Behavior)) throw new ArgumentException("Unknown behavior profile.");
        // Resolving before the profile check means unknown or duplicate entries throw under every
        // profile.
        var order = EffectOrder.Resolve(e.Order);
        if (e.Behavior == BehaviorProfile.PixBatch04) return order;
        // Profiles other than PixBatch04 accept only an empty order and use this fixed sequence.
        if (e.Order.Length != 0) throw new ArgumentException("Custom order requires the PixBatch04 behavior profile.");
        return [EffectKind.Resize, EffectKind.Flip, EffectKind.Crop, EffectKind.Rotation, EffectKind.Filter,
            EffectKind.OilPaint, EffectKind.Vignette, EffectKind.AutoColor, EffectKind.Brick, EffectKind.Border,
            EffectKind.Sharpen, EffectKind.BrightnessContrast, EffectKind.Saturation, EffectKind.Pixelate,
            EffectKind.Deblur, EffectKind.NoiseReduction, EffectKind.WatermarkImage, EffectKind.WatermarkText,
            EffectKind.OutputDpi];
    }
    /// <summary>
    /// Range is checked before the cast. Rounding is half away from zero, so 2.5 gives 3 and -2.5
    /// gives -3.
    /// </summary>
    public static int Round(double value) => !double.IsFinite(value) || value is < int.MinValue or > int.MaxValue ? throw new ArgumentException("Geometry is outside the supported range.") : (int)Math.Round(value, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Returns its argument so it can be used inline, as in Stretch.
    /// </summary>
    static int Dimension(int n) => n is > 0 and <= 65_535 ? n : throw new ArgumentException("Dimensions must be from 1 to 65535 pixels.");
}
public static class Protocol
{
    /// <summary>
    /// RequiresVersion2 decides which of these a request needs.
    /// </summary>
    public const int Version = 2, LegacyVersion = 1;
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads, and enums are written as their
    /// names. This one static instance is shared.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false, Converters = { new JsonStringEnumConverter() }
    };
}
public static class EffectOrder
{
    public static EffectKind[] Resolve(EffectKind[] order)
    {
        ArgumentNullException.ThrowIfNull(order);
        if (order.Any(x => !Enum.IsDefined(x)) || order.Distinct().Count() != order.Length)
            throw new ArgumentException("Effect order contains an unknown or duplicate effect.");
        // The caller's effects come first, then every remaining effect in declaration order.
        // [Crop, Resize] yields Crop, Resize, then the rest, and an empty order yields all
        // effects.
        return [.. order, .. Enum.GetValues<EffectKind>().Except(order)];
    }
}
