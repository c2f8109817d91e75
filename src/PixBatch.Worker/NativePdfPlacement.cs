/*
 * Computes where a raster image lands on a PDF page: page size in points, placed size and offset
 * in whole points, the margin, an extra image rotation and, for oversized actual-size output under
 * the native policy, a pixel crop of the source. Source pixels become inches through the density,
 * the fit factors for upright and quarter-turned content are compared, the scaling mode sets the
 * placed size, and the alignment sets the offset. The nativePolicy flag changes some page heights,
 * the pass-through for original paper, the rotation choice and cropping.
 */
namespace PixBatch.Worker;

using System.Text.Json;
using PixBatch.Contracts;

internal static class NativePdfPlacement
{
    /// <summary>
    /// Rounds half up for non-negative values by adding 0.5 and truncating toward zero, so 2.5
    /// gives 3 but -1.7 gives -1; the bounds keep the result inside int, and non-finite or
    /// out-of-range input throws.
    /// </summary>
    private static int Round(double value)
    {
        if (!double.IsFinite(value) || value < -2147483647d || value > 2147483646d)
            throw new ArgumentException("PDF geometry exceeds the coordinate budget.");
        return (int)Math.Truncate(value + 0.5);
    }

    public static NativePdfLayout Resolve(double pixelsW, double pixelsH, PdfSourceDensity density,
        PdfLayoutSettings layout, bool nativePolicy = true)
    {
        if (layout.ClockwiseRotation is not (0 or 90 or 180 or 270))
            throw new ArgumentException("PDF content rotation must be 0, 90, 180 or 270 degrees clockwise.");
        if (!Enum.IsDefined(layout.Paper) || !Enum.IsDefined(layout.Scaling) || !Enum.IsDefined(layout.Alignment))
            throw new ArgumentException("Unknown PDF layout option.");
        if (pixelsW <= 0d || pixelsH <= 0d || !double.IsFinite(pixelsW) || !double.IsFinite(pixelsH))
            throw new ArgumentException("Invalid PDF source dimensions.");
        // Original paper without auto-rotation skips layout here: the page equals the pixel size
        // and the image fills it, with no margin, crop or added rotation, and the requested
        // rotation is not applied.
        if (nativePolicy && layout.Paper == PdfPaper.Original && !layout.AutoRotate)
            return new NativePdfLayout(new PdfPlacement(pixelsW, pixelsH, 0d, 0d, pixelsW, pixelsH, 0), 0d, 0, null);

        // Missing, zero, negative or non-finite density falls back to 96 per inch, so a 960-pixel
        // edge is 10 inches, a 720-point edge on original paper.
        double dpiX = double.IsFinite(density.X) && density.X > 0d ? density.X : 96d;
        double dpiY = double.IsFinite(density.Y) && density.Y > 0d ? density.Y : 96d;
        double inchesW = pixelsW / dpiX;
        double inchesH = pixelsH / dpiY;

        (double pageW, double pageH) = layout.Paper switch
        {
            PdfPaper.Original => (inchesW * 72d, inchesH * 72d),
            PdfPaper.A4 => (595d, nativePolicy ? 842d : 841d),
            PdfPaper.Letter => (612d, nativePolicy ? 791d : 792d),
            PdfPaper.Legal => (612d, nativePolicy ? 1009d : 1008d),
            PdfPaper.A3 => (842d, 1191d),
            PdfPaper.A5 => (420d, 595d),
            PdfPaper.Custom => (layout.WidthPoints, layout.HeightPoints),
            _ => throw new ArgumentException("Unknown PDF paper.")
        };
        if (layout.Landscape && pageW < pageH)
            (pageW, pageH) = (pageH, pageW);
        if (!double.IsFinite(pageW) || !double.IsFinite(pageH) || pageW <= 0d || pageH <= 0d
            || pageW > 100000d || pageH > 100000d
            || !double.IsFinite(layout.MarginPoints) || layout.MarginPoints < 0d)
            throw new ArgumentException("Invalid PDF page or margins.");

        // The margin is in inches from here on; the millimeter setting replaces it only when it
        // converts to exactly the stored point margin, so the inch value comes straight from
        // millimeters.
        double margin = layout.MarginPoints / 72d;
        if (layout.AdditionalSettings?.TryGetValue("pixillion13MarginMillimeters", out JsonElement setting) == true
            && setting.ValueKind == JsonValueKind.Number && setting.TryGetDouble(out double millimeters)
            && millimeters * 72d / 25.4 == layout.MarginPoints)
            margin = millimeters * (1d / 25.4);

        double printableW = pageW / 72d - margin * 2d;
        double printableH = pageH / 72d - margin * 2d;
        if (printableW <= 0d || printableH <= 0d)
            throw new ArgumentException("PDF margins leave no printable area.");

        // Fit factors are output inches per source inch; for 8 by 10 inch content in a 7.5 by 10
        // inch area, upright is min(0.9375, 1) = 0.9375 and turned is min(0.75, 1.25) = 0.75.
        double upright = Math.Min(1d / inchesW * printableW, 1d / inchesH * printableH);
        double turned = Math.Min(1d / inchesH * printableW, 1d / inchesW * printableH);
        int rotation = layout.ClockwiseRotation;
        bool swap = rotation % 180 != 0;
        // A 90 or 270 degree request swaps the content's dimensions, but here only when the turned
        // fit is larger; the rotation value is kept either way.
        if (nativePolicy && !layout.AutoRotate)
            swap = swap && upright < turned;
        if (swap)
            (inchesW, inchesH) = (inchesH, inchesW);
        double fit = swap ? turned : upright;
        // Auto-rotate adds a further quarter turn when that fits larger, then recomputes the fit
        // for the swapped dimensions.
        if (layout.AutoRotate && Math.Min(printableW / inchesH, printableH / inchesW) > fit)
        {
            (inchesW, inchesH) = (inchesH, inchesW);
            rotation = (rotation + 90) % 360;
            fit = Math.Min(printableW / inchesW, printableH / inchesH);
        }

        double scaleX = 1d, scaleY = 1d;
        switch (layout.Scaling)
        {
            case PdfScale.Fit:
                scaleX = scaleY = fit;
                break;
            case PdfScale.ShrinkOnly:
                scaleX = scaleY = Math.Min(1d, fit);
                break;
            case PdfScale.Stretch:
                scaleX = printableW / inchesW;
                scaleY = printableH / inchesH;
                break;
            case PdfScale.AutoFitImage:
                // The fit factor picks a density of 300, 200, 150 or 72, and the scale is
                // recomputed from the page size divided by that density less both margins.
                int dpi = fit > 4.166666666666667 ? 300 : fit > 2.7777777777777777 ? 200 : fit > 1.4166666666666667 ? 150 : 72;
                scaleX = scaleY = Math.Min((pageW / dpi - margin * 2d) / inchesW, (pageH / dpi - margin * 2d) / inchesH);
                break;
            case PdfScale.ActualSize:
                break;
            default:
                throw new ArgumentException("Unknown PDF scaling mode.");
        }

        int width = Round(scaleX * 72d * inchesW);
        int height = Round(scaleY * 72d * inchesH);
        int marginPoints = Round(margin * 72d);
        PixelRectangle? crop = null;
        // Oversized actual-size content is cropped: each edge keeps the printable share of the
        // source pixels, clamped to 1 through the source edge, so 10-inch content in a 7.5-inch
        // area keeps 750 of 1000 pixels; the alignment positions the crop window.
        if (nativePolicy && layout.Scaling == PdfScale.ActualSize && (inchesW > printableW || inchesH > printableH))
        {
            double sourceW = rotation % 180 == 0 ? pixelsW : pixelsH;
            double sourceH = rotation % 180 == 0 ? pixelsH : pixelsW;
            int cropW = Math.Max(1, Math.Min((int)sourceW, Round(Math.Min(inchesW, printableW) / inchesW * sourceW)));
            int cropH = Math.Max(1, Math.Min((int)sourceH, Round(Math.Min(inchesH, printableH) / inchesH * sourceH)));
            int cropX = ((int)layout.Alignment % 3) switch
            {
                0 => 0,
                1 => ((int)sourceW - cropW) / 2,
                _ => (int)sourceW - cropW
            };
            int cropY = ((int)layout.Alignment / 3) switch
            {
                0 => 0,
                1 => ((int)sourceH - cropH) / 2,
                _ => (int)sourceH - cropH
            };
            crop = new PixelRectangle(cropX, cropY, cropW, cropH);
            width = Round(Math.Min(inchesW, printableW) * 72d);
            height = Round(Math.Min(inchesH, printableH) * 72d);
        }
        if (width <= 0 || height <= 0)
            throw new ArgumentException("PDF scaling produces an empty image.");

        // Alignment encodes column as value mod 3 and row as value div 3; centered and far-edge
        // offsets never fall below the margin, so a 500-point image on a 595-point page centers at
        // (595 - 500) / 2 = 47 after truncation, or the margin if larger.
        int column = (int)layout.Alignment % 3;
        int row = (int)layout.Alignment / 3;
        int x = column switch
        {
            0 => marginPoints,
            1 => Math.Max(marginPoints, (int)(pageW - width) / 2),
            _ => Math.Max(marginPoints, (int)pageW - marginPoints - width)
        };
        int y = row switch
        {
            0 => marginPoints,
            1 => Math.Max(marginPoints, (int)(pageH - height) / 2),
            _ => Math.Max(marginPoints, (int)pageH - marginPoints - height)
        };
        // The placement carries rotation 0; the rotation to apply to the image is returned
        // separately with the margin and crop.
        return new NativePdfLayout(new PdfPlacement(pageW, pageH, x, y, width, height, 0), marginPoints, rotation, crop);
    }
}
