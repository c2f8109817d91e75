using ImageMagick;
using PdfSharp.Pdf;
using PixBatch.Contracts;

namespace PixBatch.Worker;

/// <summary>Shared PDF placement, clip and crop parameters.</summary>
internal readonly record struct NativePdfLayout(
    PdfPlacement Placement,
    double ClipMargin,
    int ImageRotation,
    PixelRectangle? Crop = null);
