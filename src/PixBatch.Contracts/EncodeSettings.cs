/*
 * Holds encoder options as an immutable record whose init-only properties each carry a default, so
 * any property missing from partial JSON keeps that default. Nested option objects start as fresh
 * instances, and JSON properties that match no member are kept in a catch-all dictionary.
 */
using System.Text.Json.Serialization;

namespace PixBatch.Contracts;

public sealed partial record EncodeSettings
{
    public PngOptions Png { get; init; } = new();
    public BmpOptions Bmp { get; init; } = new();
    public TiffOptions Tiff { get; init; } = new();
    public MetafileMode Metafile { get; init; } = MetafileMode.Auto;
    public IconEntrySettings[] IconEntries { get; init; } = [];
    public PnmVariant Pnm { get; init; } = PnmVariant.Auto;
    public PdfLayoutSettings PdfLayout { get; init; } = new();

    /// <summary>
    /// On deserialization, System.Text.Json puts every unmatched JSON property here, and on
    /// serialization it writes these entries back out as top-level properties.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? AdditionalSettings { get; init; }

    /// <summary>
    /// This is a free string rather than an enum, so no format name is checked here.
    /// </summary>
    public string Format { get; init; } = "png";
    public int Quality { get; init; } = 85;
    public IffVariant IffVariant { get; init; } = IffVariant.Ilbm;
    public string HeifLibrary { get; init; } = "";
    public bool Lossless { get; init; }
    public int BitDepth { get; init; } = 8;
    public bool PreserveMetadata { get; init; } = true;
    public int PdfDpi { get; init; } = 300;
    public int PdfPixelWidth { get; init; }
    public FrameMode Frames { get; init; } = FrameMode.First;
    public BackgroundMode BackgroundMode { get; init; } = BackgroundMode.Solid;
    public string BackgroundColor { get; init; } = "#000000";
    public string BackgroundImage { get; init; } = "";
    public SvgMode SvgMode { get; init; } = SvgMode.Color;
    public int SvgColors { get; init; } = 16;
    public int SvgThreshold { get; init; } = 140;
    public int AsciiWidth { get; init; } = 150;
    public bool AsciiInvert { get; init; }
    public string AsciiFontFamily { get; init; } = "Courier New";
    public AsciiCharacterSet AsciiCharacterSet { get; init; } = AsciiCharacterSet.AllPrintable;
    public AsciiDetail AsciiDetail { get; init; } = AsciiDetail.Medium;
    public string AsciiCharacters { get; init; } = " .,:;ox%#@";
    public bool PdfA4 { get; init; } = true;
    public bool PdfRenderPages { get; init; } = true;
    /// <summary>
    /// The initializer runs for each construction, so each new instance gets its own four-size
    /// array.
    /// </summary>
    public int[] IconSizes { get; init; } = [16, 24, 32, 48];
}
