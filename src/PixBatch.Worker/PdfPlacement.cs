/*
 * Places content sized in points on a PDF page, returning page size, offset, placed size and
 * clockwise rotation as doubles. Auto-fit layouts go to the native placement at 72 per inch with
 * the native policy off, its image rotation folded into this record's rotation. Other layouts swap
 * dimensions for the requested rotation, size the page, may add a quarter turn, then scale and
 * align within the margins.
 */
namespace PixBatch.Worker;

using PixBatch.Contracts;

internal readonly record struct PdfPlacement(double PageWidth, double PageHeight, double X, double Y,
    double Width, double Height, int ClockwiseRotation)
{
    /// <summary>
    /// True for 90 and 270 degrees, where the content's width and height trade places.
    /// </summary>
    public bool Rotate => ClockwiseRotation % 180 != 0;

    public static PdfPlacement Resolve(double width, double height, PdfLayoutSettings layout)
    {
        if (!Enum.IsDefined(layout.Paper) || !Enum.IsDefined(layout.Scaling) || !Enum.IsDefined(layout.Alignment))
            throw new ArgumentException("Unknown PDF layout option.");
        if (layout.Scaling == PdfScale.AutoFitImage)
        {
            NativePdfLayout native = NativePdfPlacement.Resolve(width, height, new PdfSourceDensity(72d, 72d), layout, false);
            return native.Placement with { ClockwiseRotation = native.ImageRotation };
        }
        if (layout.ClockwiseRotation is not (0 or 90 or 180 or 270))
            throw new ArgumentException("PDF content rotation must be 0, 90, 180 or 270 degrees clockwise.");

        // Swapping before sizing the page means original paper takes the rotated content's size.
        int rotation = layout.ClockwiseRotation;
        if (rotation % 180 != 0)
            (width, height) = (height, width);

        (double pageWidth, double pageHeight) = layout.Paper switch
        {
            PdfPaper.Original => (width, height),
            PdfPaper.A4 => (595d, 841d),
            PdfPaper.Letter => (612d, 792d),
            PdfPaper.Legal => (612d, 1008d),
            PdfPaper.A3 => (842d, 1191d),
            PdfPaper.A5 => (420d, 595d),
            PdfPaper.Custom => (layout.WidthPoints, layout.HeightPoints),
            _ => throw new ArgumentException("Unknown PDF paper.")
        };
        if (layout.Landscape && pageWidth < pageHeight)
            (pageWidth, pageHeight) = (pageHeight, pageWidth);
        if (!double.IsFinite(pageWidth) || !double.IsFinite(pageHeight) || pageWidth <= 0d || pageHeight <= 0d
            || pageWidth > 100000d || pageHeight > 100000d
            || !double.IsFinite(layout.MarginPoints) || layout.MarginPoints < 0d)
            throw new ArgumentException("Invalid PDF paper size or margins.");

        double printableWidth = pageWidth - 2d * layout.MarginPoints;
        double printableHeight = pageHeight - 2d * layout.MarginPoints;
        if (printableWidth <= 0d || printableHeight <= 0d)
            throw new ArgumentException("PDF margins leave no printable area.");

        // Auto-rotate turns 1000 by 500 points on A4 with 36-point margins: the area is 523 by
        // 769, upright fit min(0.523, 1.538) = 0.523, turned fit min(1.046, 0.769) = 0.769.
        if (layout.AutoRotate && Math.Min(printableWidth / height, printableHeight / width)
            > Math.Min(printableWidth / width, printableHeight / height))
        {
            (width, height) = (height, width);
            rotation = (rotation + 90) % 360;
        }

        // Stretch and actual size keep scale 1; stretch then takes the whole printable area
        // regardless of aspect ratio.
        double scale = layout.Scaling switch
        {
            PdfScale.Fit => Math.Min(printableWidth / width, printableHeight / height),
            PdfScale.ShrinkOnly => Math.Min(1d, Math.Min(printableWidth / width, printableHeight / height)),
            _ => 1d
        };
        double placedWidth = layout.Scaling == PdfScale.Stretch ? printableWidth : width * scale;
        double placedHeight = layout.Scaling == PdfScale.Stretch ? printableHeight : height * scale;

        int column = (int)layout.Alignment % 3;
        int row = (int)layout.Alignment / 3;
        // Offsets are measured from the margin and not clamped, so content larger than the
        // printable area gets offsets below the margin or negative.
        double x = layout.MarginPoints + column switch
        {
            0 => 0d,
            1 => (printableWidth - placedWidth) / 2d,
            _ => printableWidth - placedWidth
        };
        double y = layout.MarginPoints + row switch
        {
            0 => 0d,
            1 => (printableHeight - placedHeight) / 2d,
            _ => printableHeight - placedHeight
        };
        return new PdfPlacement(pageWidth, pageHeight, x, y, placedWidth, placedHeight, rotation);
    }
}
