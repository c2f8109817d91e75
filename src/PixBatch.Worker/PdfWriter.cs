/*
 * Builds a PDF 1.4 file by hand, writing each object straight to the file stream and recording its
 * byte offset for the cross-reference table. Each image is cloned, set to 8-bit sRGB, then
 * optionally rotated, cropped and flattened. It is split into an RGB stream plus, when any pixel
 * is not fully opaque, a gray soft mask. Object 1 is the catalog and object 2 the page tree, which
 * is written after every page exists.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using ImageMagick;
using PixBatch.Contracts;

namespace PixBatch.Worker;

/// <summary>Writes images as a PDF, one page per image, as RGB with an optional gray soft mask.</summary>
internal static class PdfWriter
{
    public static void Write(
        string path,
        MagickImageCollection images,
        EncodeSettings settings,
        bool nativePixelsAsPoints = false,
        IReadOnlyList<PdfSourceDensity>? sourceDensities = null)
    {
        using FileStream file = File.Create(path);
        // Slot 0 stands for the free head entry of the xref table; object numbers are list
        // indices, so the catalog added next becomes object 1.
        var offsets = new List<long> { 0 };
        Write("%PDF-1.4\n%PixBatch\n");
        AddText("<< /Type /Catalog /Pages 2 0 R >>");
        // Reserves slot 2 for the page tree; with one transparent image the objects then run mask
        // 3, image 4, content 5, page 6.
        offsets.Add(0); // pages
        var pages = new List<int>();
        int imageIndex = 0;
        foreach (IMagickImage<byte> sourceImage in images)
        {
            using IMagickImage<byte> image = sourceImage.Clone();
            image.Depth = 8;
            image.ColorSpace = ColorSpace.sRGB;
            PdfSourceDensity source = sourceDensities is not null && imageIndex < sourceDensities.Count
                ? sourceDensities[imageIndex]
                : PdfSourceDensity.Capture(sourceImage);
            imageIndex++;
            // Native placement applies when pixels map to points or scaling is AutoFitImage;
            // without a layout in the settings it uses default layout settings when PdfA4 is set,
            // else A4 with Fit.
            PdfLayoutSettings? nativeLayout = nativePixelsAsPoints || settings.PdfLayout?.Scaling == PdfScale.AutoFitImage
                ? settings.PdfLayout ?? (settings.PdfA4
                    ? new PdfLayoutSettings()
                    : new PdfLayoutSettings { Paper = PdfPaper.A4, Scaling = PdfScale.Fit })
                : null;
            NativePdfLayout? currentNativeLayout = nativeLayout is null
                ? null
                : NativePdfPlacement.Resolve(image.Width, image.Height, source, nativeLayout, nativePixelsAsPoints);
            // Rotation happens before the crop, so crop coordinates refer to the rotated image;
            // ResetPage then drops the canvas offset the crop leaves.
            if (currentNativeLayout is not null && currentNativeLayout.Value.ImageRotation != 0)
                image.Rotate(currentNativeLayout.Value.ImageRotation);
            if (currentNativeLayout?.Crop is PixelRectangle nativeCrop)
            {
                image.Crop(new MagickGeometry(
                    nativeCrop.X,
                    nativeCrop.Y,
                    (uint)nativeCrop.Width,
                    (uint)nativeCrop.Height));
                image.ResetPage();
            }
            if (nativePixelsAsPoints)
                ImageEffects.Flatten(image, settings);
            uint w = image.Width, h = image.Height;
            byte[] bytes = image.ToByteArray(MagickFormat.Rgba);
            // Checked, so a pixel count beyond the int range throws instead of wrapping; the RGBA
            // buffer must then hold exactly four bytes per pixel.
            int count = checked((int)(w * h));
            if (bytes.Length != count * 4)
                throw new IOException("PDF 图像数据长度不匹配。");
            byte[] rgbBytes = new byte[count * 3], alpha = new byte[count];
            bool transparent = false;
            for (int i = 0; i < count; i++)
            {
                rgbBytes[i * 3] = bytes[i * 4]; rgbBytes[i * 3 + 1] = bytes[i * 4 + 1]; rgbBytes[i * 3 + 2] = bytes[i * 4 + 2];
                alpha[i] = bytes[i * 4 + 3]; transparent |= alpha[i] != 255;
            }
            // Object numbers start at 1, so 0 marks an image without a soft mask.
            int smask = transparent ? Stream($"/Type /XObject /Subtype /Image /Width {w} /Height {h} /ColorSpace /DeviceGray /BitsPerComponent 8 /Filter /FlateDecode", Flate(alpha)) : 0;
            byte[] imageBytes = Flate(rgbBytes);
            string filter = "/FlateDecode";
            // Lossy output swaps the Flate RGB for a JPEG of the same pixels with alpha off, while
            // the soft mask stays Flate-compressed.
            if (!settings.Lossless)
            {
                image.Alpha(AlphaOption.Off);
                image.Settings.ColorType = ColorType.TrueColor;
                image.Quality = (uint)Math.Clamp(settings.Quality, 1, 100);
                imageBytes = image.ToByteArray(MagickFormat.Jpeg);
                filter = "/DCTDecode";
            }
            int imageObj = Stream($"/Type /XObject /Subtype /Image /Width {w} /Height {h} /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter {filter}" + (smask > 0 ? $" /SMask {smask} 0 R" : ""), imageBytes);
            // Pixels per centimetre become per inch via 2.54, and a missing density counts as 72
            // dpi; for example, 600 px at 300 dpi gives 144 pt.
            double source_dpi = image.Density.X * (image.Density.Units == DensityUnit.PixelsPerCentimeter ? 2.54 : 1);
            if (source_dpi <= 0) source_dpi = 72;
            double pageWidthPoints = nativePixelsAsPoints ? w : w * 72.0 / source_dpi;
            double pageHeightPoints = nativePixelsAsPoints ? h : h * 72.0 / source_dpi;
            double pageWidth = settings.PdfA4 ? 595 : pageWidthPoints, pageHeight = settings.PdfA4 ? 842 : pageHeightPoints;
            // Scale is capped at 1, so A4 only shrinks: a 1000×1000 pt image gets 0.595, is drawn
            // 595×595 and is offset 123.5 pt vertically.
            double scale = Math.Min(1, Math.Min(pageWidth / pageWidthPoints, pageHeight / pageHeightPoints));
            double drawWidth = pageWidthPoints * scale, drawHeight = pageHeightPoints * scale;
            // PDF draws an image into the unit square, so the cm matrix stretches it to the drawn
            // size and centers it on the page.
            string content = $"q\n{Num(drawWidth)} 0 0 {Num(drawHeight)} {Num((pageWidth - drawWidth) / 2)} {Num((pageHeight - drawHeight) / 2)} cm\n/Im0 Do\nQ\n";
            var paperLayout = nativeLayout ?? settings.PdfLayout;
            if (paperLayout is not null)
            {
                PdfPlacement placement = nativeLayout is null
                    ? PdfPlacement.Resolve(pageWidthPoints, pageHeightPoints, paperLayout)
                    : currentNativeLayout!.Value.Placement;
                pageWidth = placement.PageWidth; pageHeight = placement.PageHeight;
                // Placement Y counts from the top edge, so each transform flips it against
                // pageHeight; the clip insets every side by the margin, and re W n clips without
                // painting.
                double margin = nativeLayout is null ? paperLayout.MarginPoints : currentNativeLayout!.Value.ClipMargin;
                string clip = $"{Num(margin)} {Num(margin)} {Num(pageWidth - 2 * margin)} {Num(pageHeight - 2 * margin)} re W n\n";
                string transform = placement.ClockwiseRotation switch
                {
                    90 => $"0 {Num(-placement.Height)} {Num(placement.Width)} 0 {Num(placement.X)} {Num(pageHeight - placement.Y)}",
                    180 => $"{Num(-placement.Width)} 0 0 {Num(-placement.Height)} {Num(placement.X + placement.Width)} {Num(pageHeight - placement.Y)}",
                    270 => $"0 {Num(placement.Height)} {Num(-placement.Width)} 0 {Num(placement.X + placement.Width)} {Num(pageHeight - placement.Y - placement.Height)}",
                    _ => $"{Num(placement.Width)} 0 0 {Num(placement.Height)} {Num(placement.X)} {Num(pageHeight - placement.Y - placement.Height)}",
                };
                content = "q\n" + clip + transform + " cm\n/Im0 Do\nQ\n";
            }
            int contentObj = Stream("", System.Text.Encoding.ASCII.GetBytes(content));
            pages.Add(AddText($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {Num(pageWidth)} {Num(pageHeight)}] /Resources << /XObject << /Im0 {imageObj} 0 R >> >> /Contents {contentObj} 0 R >>"));
        }
        offsets[2] = file.Position;
        Write($"2 0 obj\n<< /Type /Pages /Count {pages.Count} /Kids [{string.Join(" ", pages.Select(p => $"{p} 0 R"))}] >>\nendobj\n");
        long xref = file.Position;
        // Each xref entry is a 10-digit offset, a generation and a flag in a fixed 20-byte line;
        // Size counts the free entry too.
        Write($"xref\n0 {offsets.Count}\n0000000000 65535 f \n");
        for (int i = 1; i < offsets.Count; i++) Write($"{offsets[i]:D10} 00000 n \n");
        Write($"trailer\n<< /Size {offsets.Count} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");

        void Write(string s) => file.Write(Encoding.ASCII.GetBytes(s));
        int Add(byte[] body)
        {
            int number = offsets.Count; offsets.Add(file.Position);
            Write($"{number} 0 obj\n"); file.Write(body); Write("\nendobj\n");
            return number;
        }
        int AddText(string s) => Add(System.Text.Encoding.ASCII.GetBytes(s));
        int Stream(string properties, byte[] bytes)
        {
            using MemoryStream stream = new();
            stream.Write(Encoding.ASCII.GetBytes($"<< {properties} /Length {bytes.Length} >>\nstream\n"));
            stream.Write(bytes);
            stream.Write(Encoding.ASCII.GetBytes("\nendstream"));
            return Add(stream.ToArray());
        }
    }

    internal static byte[] Flate(byte[] bytes)
    {
        using MemoryStream compressed = new();
        // ZLibStream emits zlib-wrapped deflate, the form FlateDecode expects; it is disposed
        // before ToArray so its final block is flushed, and leaveOpen keeps the buffer readable.
        using (var deflate = new System.IO.Compression.ZLibStream(compressed, System.IO.Compression.CompressionLevel.Optimal, true))
            deflate.Write(bytes);
        return compressed.ToArray();
    }

    /// <summary>
    /// Invariant culture keeps '.' as the decimal mark, with up to four decimals and no trailing
    /// zeros; for example, 123.5 stays 123.5, 0.123456 becomes 0.1235 and 595 stays 595.
    /// </summary>
    internal static string Num(double value) => value.ToString("0.####", CultureInfo.InvariantCulture);
}
