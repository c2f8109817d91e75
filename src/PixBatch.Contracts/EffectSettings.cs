/*
 * Holds one batch job's effect options as an immutable record with init-only properties, whose
 * initializers supply the defaults used when an object is built without them. System.Text.Json
 * keeps unknown JSON properties in AdditionalSettings instead of dropping them. IsEmpty is left
 * out of JSON and folds nearly every field into a single test of whether the settings ask for any
 * change at all.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PixBatch.Contracts;

public sealed record EffectSettings
{
    public BehaviorProfile Behavior { get; init; }

    /// <summary>
    /// Starts as an empty array rather than null; IsEmpty does not read it directly and instead
    /// asks FilterState.Resolve for the active filters.
    /// </summary>
    public FilterSettings[] Filters { get; init; } = [];

    /// <summary>
    /// No initializer, so this can be null; IsEmpty compares Crop?.Enabled with true, which treats
    /// a null Crop the same as a disabled one.
    /// </summary>
    public CropSettings Crop { get; init; }

    public ResamplingMode UpscaleSampler { get; init; }

    public ResamplingMode DownscaleSampler { get; init; }

    /// <summary>
    /// On by default, but watermark text counts as active only when WatermarkText is also
    /// non-empty.
    /// </summary>
    public bool TextEnabled { get; init; } = true;

    public bool ImageEnabled { get; init; } = true;

    public bool Italic { get; init; }

    public bool Underline { get; init; }

    public bool TextBackgroundEnabled { get; init; }

    public string TextBackgroundColor { get; init; } = "#ffffff";

    public TextSizeDimension TextSizeDimension { get; init; }

    public MeasureUnit TextSizeUnit { get; init; }

    public double TextSize { get; init; } = 24;

    public MeasureUnit TextOffsetUnit { get; init; }

    public MeasureUnit ImageOffsetUnit { get; init; }

    public ResamplingMode ImageSampler { get; init; }

    /// <summary>
    /// Trailing additional settings for future compatibility with new effect versions.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalSettings { get; init; }

    /// <summary>User-defined order in which active effects are applied.</summary>
    public EffectKind[] Order { get; init; } = [];

    public ResizeMode Resize { get; init; }

    public double Percentage { get; init; } = 100;

    public int Width { get; init; }

    public int Height { get; init; }

    public int LongSide { get; init; }

    public int SuperResolutionScale { get; init; } = 2;

    public BrickStyle Brick { get; init; }

    public int BrickSize { get; init; } = 20;

    public int BrickSpacing { get; init; } = 15;

    public bool NearestNeighbor { get; init; }

    public bool CropSquare { get; init; }

    public int CropX { get; init; }

    public int CropY { get; init; }

    public int CropWidth { get; init; }

    public int CropHeight { get; init; }

    /// <summary>
    /// Only the remainder modulo 360 matters to IsEmpty: 360 or -720 count as no rotation, while 90
    /// or 450 count as a rotation.
    /// </summary>
    public int Rotation { get; init; }

    public bool FlipHorizontal { get; init; }

    public bool FlipVertical { get; init; }

    public double Brightness { get; init; }

    public double Contrast { get; init; }

    public double Saturation { get; init; }

    public FilterPreset Filter { get; init; }

    public bool AutoColor { get; init; }

    public int Border { get; init; }

    public string BorderColor { get; init; } = "#ffffff";

    public double Sharpen { get; init; }

    /// <summary>
    /// IsEmpty treats values of 0 or 1 as inactive, so pixelation only counts from 2 upward.
    /// </summary>
    public int Pixelate { get; init; }

    public double NoiseReduction { get; init; }

    public DeblurMode Deblur { get; init; }

    public double DeblurRadius { get; init; } = 1.2;

    public int DeblurAmount { get; init; } = 50;

    public int DeblurNoise { get; init; } = 5;

    public int DeblurIterations { get; init; } = 12;

    public bool PastelColors { get; init; }

    public int OilPaint { get; init; }

    public int Vignette { get; init; }

    public string WatermarkText { get; init; } = "";

    public string FontFamily { get; init; } = "Arial";

    public int FontSize { get; init; } = 24;

    public bool Bold { get; init; }

    public string TextColor { get; init; } = "#000000";

    public int TextOpacity { get; init; } = 100;

    public Anchor TextAnchor { get; init; } = Anchor.Center;

    public int TextOffsetX { get; init; }

    public int TextOffsetY { get; init; }

    public string WatermarkImage { get; init; } = "";

    public int ImageScale { get; init; } = 25;

    public int ImageOpacity { get; init; } = 100;

    public Anchor ImageAnchor { get; init; } = Anchor.BottomRight;

    public int ImageOffsetX { get; init; }

    public int ImageOffsetY { get; init; }

    public int OutputDpi { get; init; }

    /// <summary>
    /// Excluded from JSON, and true only when every check holds. A manual crop counts only when
    /// both sides are positive: CropWidth 100 with CropHeight 0 still leaves the settings empty. An
    /// image watermark is ignored when its path is only whitespace, while text needs just a
    /// non-empty string.
    /// </summary>
    [JsonIgnore]
    public bool IsEmpty =>
        Resize == ResizeMode.None &&
        Crop?.Enabled != true &&
        !CropSquare &&
        (CropWidth <= 0 || CropHeight <= 0) &&
        Rotation % 360 == 0 &&
        !FlipHorizontal && !FlipVertical &&
        Brightness == 0 && Contrast == 0 && Saturation == 0 &&
        FilterState.Resolve(this).Length == 0 &&
        !AutoColor && Border <= 0 &&
        Sharpen <= 0 && Pixelate <= 1 && NoiseReduction <= 0 &&
        Deblur == DeblurMode.None &&
        OilPaint <= 0 && Vignette <= 0 && Brick == BrickStyle.None &&
        (TextEnabled == false || string.IsNullOrEmpty(WatermarkText)) &&
        (ImageEnabled == false || string.IsNullOrWhiteSpace(WatermarkImage)) &&
        OutputDpi <= 0;
}
