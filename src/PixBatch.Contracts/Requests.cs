/*
 * Immutable, init-only records describe one job for the engine worker: WorkerRequest bundles the
 * operation, input paths, staging directory, encoding and effect settings and preview options.
 * Nullable members of EncodeSettings leave a setting unset, and FormatSplit and Palette nest
 * inside it. Property initializers supply defaults, so JSON that lacks a property still
 * deserializes into a complete request.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PixBatch.Contracts;

/// <summary>Destination-encoding settings carried from the GUI into the engine.</summary>
public sealed partial record EncodeSettings
{
    public int? Depth { get; init; }
    public int? Precision { get; init; }
    public string? Colorspace { get; init; }
    public string? Dither { get; init; }
    public string? Matte { get; init; }
    public int? JpegQuality { get; init; }
    public int? Webp { get; init; }                  // 1 or 2 -> lossless
    public int? Pcx { get; init; }                   // 8 or 24 mapped to pcx8/pcx24
    public int? Cbd { get; init; }
    public int? Radius { get; init; }                // %radius%
    public int? Minify { get; init; }
    public int? Mipmap { get; init; }                // %mipmap%
    public string? CurveQuality { get; init; }       // %curveQuality%
    public double? BezierSpacing { get; init; }      // %bezierSpacing%
    public FormatSplit? Split { get; init; }
    public bool ExtractAlpha { get; init; }
    public bool DeinterlaceImage { get; init; }
    public int DpiX { get; init; }
    public int DpiY { get; init; }
    public bool ForceOut { get; init; }
    public int? Threads { get; init; }
    public Palette? Palette { get; init; }
}

public sealed record FormatSplit
{
    /// <summary>
    /// Empty by default rather than null, so callers can enumerate it without a null check.
    /// </summary>
    public int[] Format { get; init; } = [];
    public int Layer { get; init; }
    public int? Background { get; init; }
}

public sealed record Palette
{
    public string[] Colors { get; init; } = [];
    public string? Filename { get; init; }
    public int? Colorcube { get; init; }
    public string Scheme { get; init; } = "dichromatic";
    public bool Dither { get; init; }
    public int? Quantity { get; init; }
}

/// <summary>Output-stage settings (folder routing, naming, promotion).</summary>
public sealed record OutputSettings
{
    /// <summary>
    /// System.Text.Json puts any JSON properties that match no member here when reading and writes
    /// them back out when writing, so unknown output options round-trip.
    /// </summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? AdditionalSettings { get; init; }
    /// <summary>
    /// Evaluated once per instance at construction, giving a PixBatch subfolder of the current
    /// user's Pictures folder.
    /// </summary>
    public string Folder { get; init; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "PixBatch");
    public bool SameFolder { get; init; }
    public bool MirrorFolders { get; init; }
    public string MirrorRoot { get; init; } = "";
    public OverwriteMode Overwrite { get; init; } = OverwriteMode.AppendNumber;
    public string NumberTemplate { get; init; } = "%filename%-%number%";
    public string FileName { get; init; } = "";
    public bool DeleteOriginal { get; init; }
    public bool PreventLarger { get; init; }
}

/// <summary>The single authoritative request sent to the persistent engine worker.</summary>
public sealed record WorkerRequest
{
    /// <summary>
    /// Stamps the request with the contract version unless the sender sets another value.
    /// </summary>
    public int ProtocolVersion { get; init; } = Protocol.Version;
    /// <summary>
    /// Each new request gets a fresh 32-character hex id without hyphens, but a with-expression
    /// copy keeps the source's Id because it clones the record instead of rerunning initializers.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public Operation Operation { get; init; }
    public string[] Inputs { get; init; } = [];
    public string StageDirectory { get; init; } = "";
    public EncodeSettings Encoding { get; init; } = new();
    public EffectSettings Effects { get; init; } = new();
    public EffectSettings[] InputEffects { get; init; }
    public bool OriginalPreview { get; init; }
    public int PreviewSize { get; init; } = 1000;
}
