/*
 * Draws watermark text onto an ImageMagick image with GDI+ in one narrow case and returns false,
 * leaving the image unchanged, in every other case. TryApply exports the pixels as BGRA bytes,
 * copies them into a 32-bit ARGB Bitmap, measures the text and places it with GeometryResolver,
 * then draws an optional background box and the text at the chosen opacity. It copies the bitmap
 * back into the same byte array and imports that into the image. ResolveFamily, TryColor and
 * Offset turn the font name, the hex colours and the offsets into GDI+ values.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Globalization;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using ImageMagick;
using PixBatch.Contracts;

namespace PixBatch.Worker;

internal static class CompatibilityTextRenderer
{
    private const string VerifiedSrgbProfile = "480990839931430cf7830d23e5e102bcffb1dccb7471cc4513dd84ff3067d3f1";

    /// <summary>
    /// Percent offsets are scaled through a long, so 10% of 800 is 80; if the result falls outside
    /// int range, the checked cast throws OverflowException. Pixel offsets pass through unchanged.
    /// </summary>
    private static int Offset(int value, MeasureUnit unit, int extent) => unit == MeasureUnit.Percent ? checked((int)((long)value * extent / 100)) : value;
    private static bool TryColor(string? value, out Color color)
    {
        color = default;
        // Only the exact form #RRGGBB passes; six hex digits keep argb at or below 0xFFFFFF, so
        // each shifted part fits 0–255, e.g. #FF8000 gives 255, 128, 0 with full opacity.
        if (value is null || value.Length != 7 || value[0] != '#' || value.Skip(1).Any(character => !char.IsAsciiHexDigit(character)) || !uint.TryParse(value.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var argb)) return false;
        color = Color.FromArgb((int)(argb >> 16), (int)((argb >> 8) & 0xff), (int)(argb & 0xff));
        return true;
    }
    private static FontFamily ResolveFamily(string name, FontStyle style)
    {
        FontFamily? result = null;
        try
        {
            result = new FontFamily(name);
            // Only the bold and italic bits are tested; if the family lacks that style, it is
            // disposed and the generic sans-serif family is returned.
            if (result.IsStyleAvailable(style & (FontStyle.Bold | FontStyle.Italic))) return result;
            result.Dispose();
        }
        catch (ArgumentException)
        {
            // If the name is not an installed family, the constructor throws ArgumentException
            // before result is assigned, hence the conditional dispose.
            result?.Dispose();
        }
        return FontFamily.GenericSansSerif;
    }
    // Pixillion 13.02 text: drawn with GDI+ onto 8-bit sRGB pixels at a plain pixel font size; anything else returns false.
    internal static bool TryApply(IMagickImage<byte> image, EffectSettings e)
    {
        if (e.Behavior != BehaviorProfile.Pixillion13_02 || image.Depth > 8 || image.ColorSpace != ColorSpace.sRGB || image.Width > 32767 || image.Height > 32767 ||
            e.TextSizeDimension != TextSizeDimension.FontHeight || e.TextSizeUnit != MeasureUnit.Pixels || e.TextOffsetUnit is not (MeasureUnit.Pixels or MeasureUnit.Percent) ||
            !TryColor(e.TextColor, out var color) || !TryColor(e.TextBackgroundColor, out var background)) return false;
        var profile = image.GetColorProfile();
        if (profile != null && Convert.ToHexStringLower(SHA256.HashData(profile.ToByteArray())) != VerifiedSrgbProfile) return false;
        // The opacity percent becomes a 0–255 alpha, e.g. 50 gives 127. hasAlpha is captured
        // before the BGRA import so the image can be set back to no alpha afterwards.
        int width = (int)image.Width, height = (int)image.Height, alpha = Math.Clamp(e.TextOpacity, 0, 100) * 255 / 100; bool hasAlpha = image.HasAlpha;
        byte[] bgra;
        // BGRA byte order matches the in-memory layout of Format32bppArgb pixels, so rows can be
        // block-copied without reordering.
        using (var pixels = image.GetPixels()) bgra = pixels.ToByteArray(PixelMapping.BGRA) ?? throw new IOException("Unable to read text watermark pixels.");
        using var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        void Copy(bool toBitmap)
        {
            var data = bitmap.LockBits(new Rectangle(0, 0, width, height), toBitmap ? ImageLockMode.WriteOnly : ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            // Rows are copied one at a time because the bitmap stride may be wider than width*4.
            try { for (int y = 0; y < height; y++) if (toBitmap) Marshal.Copy(bgra, y * width * 4, data.Scan0 + y * data.Stride, width * 4); else Marshal.Copy(data.Scan0 + y * data.Stride, bgra, y * width * 4, width * 4); }
            finally { bitmap.UnlockBits(data); }
        }
        // The original pixels must be in the bitmap before drawing so the text blends over them;
        // Copy(false) afterwards reads the result back into bgra.
        Copy(true);
        var style = (e.Bold ? FontStyle.Bold : FontStyle.Regular) | (e.Italic ? FontStyle.Italic : FontStyle.Regular) | (e.Underline ? FontStyle.Underline : FontStyle.Regular);
        using (var family = ResolveFamily(e.FontFamily, style))
        using (var font = new Font(family, Math.Clamp(e.FontSize, 1, 1024), style, GraphicsUnit.Pixel))
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.TextRenderingHint = TextRenderingHint.AntiAlias; graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // Removing carriage returns makes CRLF line breaks measure and draw as single line
            // feeds.
            var text = e.WatermarkText.Replace("\r", "");
            var size = graphics.MeasureString(text, font);
            // The measured box is rounded up to whole pixels for placement, while the background
            // rectangle uses the unrounded size.
            var (x, y) = GeometryResolver.Position(e.TextAnchor, width, height, (int)Math.Ceiling(size.Width), (int)Math.Ceiling(size.Height),
                Offset(e.TextOffsetX, e.TextOffsetUnit, width), Offset(e.TextOffsetY, e.TextOffsetUnit, height));
            // The box uses the same alpha as the text and is filled first, so the text is drawn on
            // top of it.
            if (e.TextBackgroundEnabled) { using var fill = new SolidBrush(Color.FromArgb(alpha, background)); graphics.FillRectangle(fill, x, y, size.Width, size.Height); }
            using var brush = new SolidBrush(Color.FromArgb(alpha, color));
            graphics.DrawString(text, font, brush, x, y);
        }
        Copy(false);
        image.ImportPixels(bgra, new PixelImportSettings((uint)width, (uint)height, StorageType.Char, PixelMapping.BGRA));
        if (!hasAlpha) image.Alpha(AlphaOption.Off);
        return true;
    }
}
