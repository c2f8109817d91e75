/*
 * Declares request-level enumerations: the operation, per-format output variants, text sizing,
 * overwrite handling and the behavior profile. None assigns explicit values, so each member's
 * underlying number is its position, and reordering members changes those numbers.
 */
namespace PixBatch.Contracts;

public enum Operation
{
    Probe,
    Preview,
    Convert,
    Combine,
    Capabilities,
    Ascii,
    MetadataStrip
}

public enum BmpPixelFormat
{
    Auto,
    Indexed1,
    Indexed4,
    Indexed8,
    Rgb565,
    Rgb24,
    Rgba32
}

public enum SvgMode { Embed, Outline, Color }

public enum IffVariant
{
    Maya,
    Ilbm
}

public enum PnmVariant
{
    Auto,
    P1,
    P2,
    P3,
    P4,
    P5,
    P6
}

public enum IconPayload { Auto, Dib, Png }

public enum TextSizeDimension { FontHeight, Width, Height }

public enum MetafileMode
{
    Auto,
    Wmf,
    PlaceableWmf,
    Emf,
    EmfPlus,
    EmfPlusDual
}

public enum OverwriteMode { AppendNumber, Skip, Replace }

/// <summary>
/// Selects the behavior profile the engine mimics for one request.
/// </summary>
public enum BehaviorProfile
{
    PixBatch04,
    Pixillion13_02
}
