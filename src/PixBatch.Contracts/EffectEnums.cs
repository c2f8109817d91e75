/*
 * Declares the enumerations that name the available effects and the option values they take. They
 * hold no logic; each member's meaning comes from the code that consumes it.
 */
namespace PixBatch.Contracts;

public enum EffectKind
{
    Crop,
    Resize,
    Rotation,
    Flip,
    AutoColor,
    BrightnessContrast,
    Saturation,
    Filter,
    Brick,
    Pixelate,
    NoiseReduction,
    OilPaint,
    Deblur,
    Sharpen,
    Vignette,
    Border,
    WatermarkImage,
    WatermarkText,
    OutputDpi
}

public enum CropOrientation { Landscape, Portrait }
/// <summary>
/// PixillionCliResizeGeometry reuses Percentage, LongSide and Stretch as placeholders for
/// command-line scaling modes. WithMode treats a prior Fit as the default for keeping a custom
/// aspect ratio.
/// </summary>
public enum ResizeMode { None, Percentage, Fit, Stretch, LongSide, SuperResolution }
public enum DeblurMode { None, Fast, Iterative }
public enum MeasureUnit { Pixels, Percent, Millimeters, Centimeters, Inches }
public enum BackgroundMode { Solid, Checker, Image }
public enum FilterPreset
{
    None, BlackAndWhite, Sepia, Negative, AutoLevels, Vintage, ColorBoost,
    OldPhoto, Sunglow, Redwood, Electric, Aqua, Orchid, Amber, Nocturnal
}
public enum BrickStyle { None, Rectangular, Hexagonal }
/// <summary>
/// Nine positions in row-major order, top row first.
/// </summary>
public enum Anchor
{
    TopLeft, TopCenter, TopRight,
    CenterLeft, Center, CenterRight,
    BottomLeft, BottomCenter, BottomRight
}

public enum AsciiCharacterSet { AllPrintable, Simplified, Custom }
public enum AsciiDetail { Medium, High }
public enum FrameMode { Preserve, Split, First }
public enum PdfPaper { Original, A4, Letter, Legal, A3, A5, Custom }
public enum PdfScale { Fit, ShrinkOnly, ActualSize, Stretch, AutoFitImage }
public enum PngColorMode { Auto, TrueColor, TrueColorAlpha, Palette, Grayscale }
public enum ResamplingMode { Inherit, Sharp, Smooth }
