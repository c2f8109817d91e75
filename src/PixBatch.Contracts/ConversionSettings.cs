/*
 * Immutable settings records for cropping, per-format output options and PDF page layout,
 * serialized with System.Text.Json so that JSON members without a matching property round-trip
 * through each AdditionalSettings dictionary.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PixBatch.Contracts;

public sealed record CropSettings
{
	/// <summary>
	/// Has no initializer, so it stays null unless deserialization meets an unmatched member;
	/// record equality compares this dictionary by reference.
	/// </summary>
	[JsonExtensionData] public Dictionary<string, JsonElement> AdditionalSettings { get; init; }
	public bool Enabled { get; init; }
	public MeasureUnit Unit { get; init; }
	public double Width { get; init; }
	public double Height { get; init; }
	public double OffsetX { get; init; }
	public double OffsetY { get; init; }
	public Anchor Anchor { get; init; }
	public bool LockAspect { get; init; }
	/// <summary>
	/// Both aspect terms default to 1, giving a 1:1 ratio when they are omitted.
	/// </summary>
	public double AspectWidth { get; init; } = 1;
	public double AspectHeight { get; init; } = 1;
	public CropOrientation Orientation { get; init; }
	public int ReferenceWidth { get; init; }
	public int ReferenceHeight { get; init; }
}

public sealed record PngOptions
{
	[JsonExtensionData] public Dictionary<string, JsonElement> AdditionalSettings { get; init; }
	public PngColorMode ColorMode { get; init; }
	/// <summary>
	/// PNG palette size defaults to 256, while TiffOptions.PaletteColors defaults to 0.
	/// </summary>
	public int PaletteColors { get; init; } = 256;
	public bool Dither { get; init; }
}

public sealed record BmpOptions
{
	[JsonExtensionData] public Dictionary<string, JsonElement> AdditionalSettings { get; init; }
	public BmpPixelFormat PixelFormat { get; init; }
}

public sealed record TiffOptions
{
	[JsonExtensionData] public Dictionary<string, JsonElement> AdditionalSettings { get; init; }
	public int PaletteColors { get; init; }
	public bool Dither { get; init; }
}

public sealed record PdfLayoutSettings
{
	[JsonExtensionData] public Dictionary<string, JsonElement> AdditionalSettings { get; init; }
	public PdfPaper Paper { get; init; } = PdfPaper.A4;
	public bool Landscape { get; init; }
	/// <summary>
	/// These sizes pair with the A4 default; setting only Paper leaves them unchanged.
	/// </summary>
	public double WidthPoints { get; init; } = 595;
	public double HeightPoints { get; init; } = 841;
	public double MarginPoints { get; init; }
	public Anchor Alignment { get; init; } = Anchor.Center;
	public PdfScale Scaling { get; init; } = PdfScale.ShrinkOnly;
	public bool AutoRotate { get; init; }
	public int ClockwiseRotation { get; init; }
}
