/*
 * Turns command-line flag and value pairs into effect and encoder settings. Effect flags go one at
 * a time through the static Apply, which returns a new EffectSettings record on each call.
 * ValidateEffects runs after those calls, because only it turns the stored text size into
 * TextSize. Encoding flags go through Set on an instance, which checks each value and stores it as
 * a string keyed by flag. Encoding then parses those strings over a private copy of the baseline
 * for one output format, and IsEffect and IsEncoding tell a caller which path a flag takes.
 */
using PixBatch.Contracts;
using System.Text.Json;

namespace PixBatch.Core;
internal sealed class PixillionCliProperties
{
    /// <summary>
    /// Flags IsEffect accepts; the set uses the default case-sensitive comparer, so a flag must
    /// already be lowercase to match.
    /// </summary>
    private static readonly HashSet<string> EffectFlags = ["-rotation","-flip","-scaling","-percent","-longside","-width","-height","-filter","-upscale","-downscale",
        "-textvisible","-text","-textfont","-textbold","-textitalic","-textunderline","-textcolor","-textbackground","-textalignment","-textoffsetx","-textoffsety",
        "-textsizedimension","-textsizemode","-textsizeabsolute","-textsizerelative","-textopacity","-image","-imagevisible","-imagealignment","-imageoffsetx",
        "-imageoffsety","-imagefilter","-imagesize","-imageopacity"];
    /// <summary>
    /// Flags IsEncoding accepts; the last three are recognised here but Set rejects them.
    /// </summary>
    private static readonly HashSet<string> EncodingFlags = ["-transparencycolor","-jpeg_quality","-bmp_pixelformat","-png_color","-tiff_color","-pnm_format","-wmf_format",
        "-jpegxr_compressionmode","-jpegxr_compressionquality","-jpeg2000_compressionmode","-jpeg2000_compressionquality","-pgf_compressionmode","-pgf_compressionquality",
        "-webp_compressionmode","-webp_compressionquality","-ico_preset","-ico_formats","-pdf_papersize","-pdf_orientation","-pdf_margin","-pdf_scalingmode",
        "-pdf_positioningmode","-pdf_imagequality","-pdf_rotate","-pdf_rotateautomatically","-dst_designsize","-dst_crosssize"];
    private readonly EncodeSettings baseline;
    /// <summary>
    /// Each read builds a fresh record, so callers never share one default instance.
    /// </summary>
    public static EffectSettings DefaultEffects => new() { Behavior = BehaviorProfile.Pixillion13_02, TextSizeDimension = TextSizeDimension.Height };
    /// <summary>
    /// Checked encoder values as strings, keyed by flag; a later Set for the same flag overwrites
    /// the earlier value.
    /// </summary>
    private readonly Dictionary<string, string> encoder = new(StringComparer.Ordinal);
    /// <summary>
    /// Serializing and then deserializing with Protocol.Json gives this instance its own
    /// EncodeSettings object rather than the caller's reference; a null baseline becomes a default
    /// EncodeSettings.
    /// </summary>
    public PixillionCliProperties(EncodeSettings? baseline = null) => this.baseline = JsonSerializer.Deserialize<EncodeSettings>(JsonSerializer.Serialize(baseline ?? new EncodeSettings(), Protocol.Json), Protocol.Json)!;
    /// <summary>
    /// The baseline is round-tripped again through the constructor, and the encoder entries are
    /// copied one by one, so later Set calls on either object do not affect the other.
    /// </summary>
    public PixillionCliProperties Copy() { PixillionCliProperties c = new(baseline); foreach (KeyValuePair<string, string> pair in encoder) c.encoder.Add(pair.Key, pair.Value); return c; }
    public static bool IsEffect(string flag) => EffectFlags.Contains(flag);
    public static bool IsEncoding(string flag) => EncodingFlags.Contains(flag);
    /// <summary>
    /// NumberStyles.None accepts only decimal digits, so signs, spaces and separators fail just as
    /// out-of-range values do; the message names the flag.
    /// </summary>
    private static int Number(string value, int min, int max, string flag) { if (!int.TryParse(value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int n) || n < min || n > max) throw new ArgumentException($"{flag} requires an integer from {min} to {max}."); return n; }
    /// <summary>
    /// Only 0 or 1 is accepted, and 1 means true.
    /// </summary>
    private static bool Bit(string value, string flag) => Number(value, 0, 1, flag) == 1;
    /// <summary>
    /// Needs '#' followed by exactly six hex digits in either case, such as #1a2B3c; the value is
    /// returned as given, not normalised.
    /// </summary>
    private static string Color(string value, string flag) { if (value.Length != 7 || value[0] != '#' || value.AsSpan(1).IndexOfAnyExcept("0123456789abcdefABCDEF") >= 0) throw new ArgumentException($"{flag} requires #RRGGBB."); return value; }
    public static EffectSettings Apply(EffectSettings e, string flag, string value, string cwd)
    {
        // The local helpers capture value and flag, so every range error names the flag being
        // parsed; Sampler maps 0 to Sharp and 1 to Smooth.
        int N(int min, int max) => Number(value, min, max, flag); bool B() => Bit(value, flag); ResamplingMode Sampler() => N(0, 1) == 0 ? ResamplingMode.Sharp : ResamplingMode.Smooth;
        // Each arm returns a changed copy of e. For example, -rotation 2 gives Rotation 180, and
        // -flip 1 sets horizontal only, 2 vertical only, 0 neither. The offset flags also switch
        // their unit to percent, and -textbackground 0 turns the background off without parsing a
        // colour.
        EffectSettings next = flag switch
        {
            "-rotation" => e with { Rotation = N(0, 3) * 90 }, "-flip" => e with { FlipHorizontal = N(0, 2) == 1, FlipVertical = N(0, 2) == 2 },
            "-scaling" => PixillionCliResizeGeometry.WithMode(e, N(0, 4)), "-percent" => e with { Percentage = N(0, 10000) }, "-longside" => e with { LongSide = N(0, 65535) },
            "-width" => e with { Width = N(0, 65535) }, "-height" => e with { Height = N(0, 65535) }, "-filter" => e with { UpscaleSampler = Sampler(), DownscaleSampler = Sampler() },
            "-upscale" => e with { UpscaleSampler = Sampler() }, "-downscale" => e with { DownscaleSampler = Sampler() }, "-textvisible" => e with { TextEnabled = B() }, "-text" => e with { WatermarkText = value },
            "-textfont" => e with { FontFamily = value }, "-textbold" => e with { Bold = B() }, "-textitalic" => e with { Italic = B() }, "-textunderline" => e with { Underline = B() },
            "-textcolor" => e with { TextColor = Color(value, flag) }, "-textbackground" => value == "0" ? e with { TextBackgroundEnabled = false } : e with { TextBackgroundEnabled = true, TextBackgroundColor = Color(value, flag) },
            "-textalignment" => e with { TextAnchor = (Anchor)N(0, 8) }, "-textoffsetx" => e with { TextOffsetX = N(0, 99), TextOffsetUnit = MeasureUnit.Percent },
            "-textoffsety" => e with { TextOffsetY = N(0, 99), TextOffsetUnit = MeasureUnit.Percent }, "-textsizedimension" => e with { TextSizeDimension = N(0, 1) == 0 ? TextSizeDimension.Height : TextSizeDimension.Width },
            "-textsizemode" => e with { TextSizeUnit = N(0, 1) == 0 ? MeasureUnit.Pixels : MeasureUnit.Percent },
            "-textsizeabsolute" => SetTextSize(e, N(1, 32767), false), "-textsizerelative" => SetTextSize(e, N(5, 100), true),
            "-textopacity" => e with { TextOpacity = N(5, 100) }, "-image" => e with { WatermarkImage = Path.GetFullPath(value, cwd) }, "-imagevisible" => e with { ImageEnabled = B() },
            "-imagealignment" => e with { ImageAnchor = (Anchor)N(0, 8) }, "-imageoffsetx" => e with { ImageOffsetX = N(0, 99), ImageOffsetUnit = MeasureUnit.Percent },
            "-imageoffsety" => e with { ImageOffsetY = N(0, 99), ImageOffsetUnit = MeasureUnit.Percent }, "-imagefilter" => e with { ImageSampler = Sampler() },
            "-imagesize" => e with { ImageScale = N(5, 100) }, "-imageopacity" => e with { ImageOpacity = N(5, 100) }, _ => throw new ArgumentException("Unsupported CLI effect: " + flag)
        };
        // For the four size flags, both the previous and the new record go to RefreshOperands;
        // every other flag returns the new record as it is.
        return flag is "-width" or "-height" or "-percent" or "-longside" ? PixillionCliResizeGeometry.RefreshOperands(e, next) : next;
    }
    private static EffectSettings SetTextSize(EffectSettings e, int n, bool relative)
    {
        // The size is kept in AdditionalSettings under one key per mode rather than in TextSize,
        // so -textsizemode may come before or after the size flags. The dictionary is copied
        // first, so the incoming record's dictionary is left unchanged.
        Dictionary<string, JsonElement> details = e.AdditionalSettings is null ? new() : new(e.AdditionalSettings);
        details[relative ? "cliTextRelative" : "cliTextAbsolute"] = JsonSerializer.SerializeToElement(n);
        return e with { AdditionalSettings = details };
    }
    public static EffectSettings ValidateEffects(EffectSettings e)
    {
        // Without the geometry marker, percentage or long-side scaling with a zero width or height
        // is rejected.
        if (!PixillionCliResizeGeometry.HasMarker(e) && e.Resize is ResizeMode.Percentage or ResizeMode.LongSide && (e.Width == 0 || e.Height == 0)) throw new ArgumentException("Unsupported CLI zero width/height in active scaling: the current geometry contract requires explicit positive dimensions.");
        if (!PixillionCliResizeGeometry.HasMarker(e) && e.Resize == ResizeMode.None && e.LongSide == 0) e = e with { Resize = ResizeMode.None };
        // The text size is resolved only when text is on and non-empty. TextSizeUnit picks which
        // stored key to read, and if that key was never set, TextSize keeps its value. For
        // example, -textsizemode 1 with -textsizerelative 40 gives TextSize 40.
        if (e.TextEnabled && !string.IsNullOrEmpty(e.WatermarkText)) { string key = e.TextSizeUnit == MeasureUnit.Percent ? "cliTextRelative" : "cliTextAbsolute"; if (e.AdditionalSettings?.TryGetValue(key, out JsonElement size) == true) e = e with { TextSize = size.GetInt32() }; }
        return e;
    }
    public void Set(string flag, string value)
    {
        if (flag is "-pdf_rotateautomatically" or "-dst_designsize" or "-dst_crosssize") throw new ArgumentException("Unsupported CLI " + flag + ": this flag was not found in the fixed 13.02 parser.");
        if (flag == "-transparencycolor") { encoder[flag] = Color(value, flag); return; }
        // The margin is stored as a round-trip string so that PdfLayout parses back the exact
        // double.
        if (flag == "-pdf_margin") { if (!double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double mm) || !double.IsFinite(mm) || mm < 0 || mm > 20) throw new ArgumentException("-PDF_Margin requires a finite number from 0 to 20 millimeters."); encoder[flag] = mm.ToString("R", System.Globalization.CultureInfo.InvariantCulture); return; }
        // The preset writes -ico_formats rather than a key of its own, so whichever of the two
        // flags comes last wins.
        if (flag == "-ico_preset") { encoder["-ico_formats"] = Number(value, 0, 1, "-ico_preset") == 0 ? "273" : "785"; return; }
        // These are upper bounds per flag. Any other flag ending in "mode" accepts 0 or 1, and the
        // remaining flags, such as the quality flags, accept 0 to 100.
        int max = flag switch { "-ico_formats" => 0x1fff, "-pdf_papersize" => 6, "-pdf_rotate" => 3, "-pdf_orientation" => 1, "-pdf_positioningmode" => 2, "-pdf_scalingmode" => 3, "-bmp_pixelformat" => 3, "-pnm_format" => 5, "-wmf_format" => 5, "-tiff_color" or "-png_color" => 1, _ => flag.EndsWith("mode", StringComparison.Ordinal) ? 1 : 100 };
        // Only -wmf_format and -ico_formats start at 1. The value is stored as given once it
        // passes the check, so later int.Parse calls succeed.
        Number(value, flag is "-wmf_format" or "-ico_formats" ? 1 : 0, max, flag); encoder[flag] = value;
    }
    /// <summary>
    /// Each set bit in mask selects the table entry at that bit's index. For example, mask 5 (bits
    /// 0 and 2) gives two 16-pixel entries at 4 and 32 bits per pixel, each with a DIB payload.
    /// </summary>
    private static IconEntrySettings[] IconEntries(int mask) => [.. new (int size, int depth)[] { (16,4),(16,8),(16,32),(32,4),(32,8),(32,32),(48,4),(48,8),(48,32),(256,32),(24,4),(24,8),(24,32) }.Where((_, bit) => (mask & (1 << bit)) != 0).Select(x => new IconEntrySettings { Size = x.size, BitsPerPixel = x.depth, Payload = IconPayload.Dib })];
    private PdfLayoutSettings PdfLayout()
    {
        // When no layout flag is set (-pdf_imagequality belongs to Encoding), the baseline layout
        // is returned unchanged, even if it is null.
        if (!encoder.Keys.Any(x => x.StartsWith("-pdf_", StringComparison.Ordinal) && x != "-pdf_imagequality")) return baseline.PdfLayout;
        int Get(string key, int fallback) => encoder.TryGetValue(key, out string? v) ? int.Parse(v, System.Globalization.CultureInfo.InvariantCulture) : fallback;
        PdfLayoutSettings pdf = baseline.PdfLayout ?? new PdfLayoutSettings();
        (int w,int h) = Get("-pdf_papersize",4) switch { 0 => (2384,3370), 1 => (1684,2384), 2 => (1191,1684), 3=>(842,1191), 4=>(595,842), 5 => (612,1009), _ => (612,791) };
        if (encoder.ContainsKey("-pdf_papersize")) pdf = pdf with { Paper = PdfPaper.Custom, WidthPoints = w, HeightPoints = h };
        // Millimetres are converted at 72 points per 25.4 mm, so 10 mm gives about 28.35 points.
        // The millimetre value is also kept in AdditionalSettings.
        if (encoder.TryGetValue("-pdf_margin", out string? pdfMargin)) pdf = pdf with { MarginPoints = double.Parse(pdfMargin, System.Globalization.CultureInfo.InvariantCulture) * 72d / 25.4d, AdditionalSettings = WithMillimeters(pdf.AdditionalSettings, double.Parse(pdfMargin, System.Globalization.CultureInfo.InvariantCulture)) };
        if (encoder.ContainsKey("-pdf_orientation")) pdf = pdf with { Landscape = Get("-pdf_orientation", 0) == 1 };
        if (encoder.ContainsKey("-pdf_scalingmode")) pdf = pdf with { Scaling = Get("-pdf_scalingmode", 0) switch { 0 => PdfScale.ActualSize, 1 => PdfScale.Fit, 2 => PdfScale.AutoFitImage, _ => PdfScale.Stretch } };
        if (encoder.ContainsKey("-pdf_positioningmode")) pdf = pdf with { Alignment = Get("-pdf_positioningmode", 0) switch { 0 => Anchor.TopLeft, 1 => Anchor.Center, _ => Anchor.BottomRight } };
        // Rotation codes do not follow angle order: 1 gives 90, 2 gives 270 and 3 gives 180
        // degrees.
        if (encoder.ContainsKey("-pdf_rotate")) pdf = pdf with { ClockwiseRotation = Get("-pdf_rotate", 0) switch { 1 => 90, 2 => 270, 3 => 180, _ => 0 } };
        return pdf;
    }
    private static Dictionary<string, JsonElement>? WithMillimeters(Dictionary<string, JsonElement>? previous, double mm)
    {
        // Copies before writing, so the previous layout's dictionary is left as it was.
        Dictionary<string, JsonElement> details = previous is null ? [] : new Dictionary<string, JsonElement>(previous);
        details["pixillion13MarginMillimeters"] = JsonSerializer.SerializeToElement(mm);
        return details;
    }
    public EncodeSettings Encoding(string format)
    {
        int Get(string key, int fallback) => encoder.TryGetValue(key, out string? v) ? int.Parse(v, System.Globalization.CultureInfo.InvariantCulture) : fallback;
        // Maps the format to its flag prefix. Formats with no prefix read -jpeg_quality, or
        // -pdf_imagequality for pdf, and keep baseline.Lossless.
        string prefix = format is "jxr" ? "jpegxr" : format is "jp2" ? "jpeg2000" : format is "pgf" or "webp" ? format : "";
        // Compression mode 0 means lossless. The fallback is the inverse of baseline.Lossless, so
        // an unset mode keeps the baseline value. For example, webp with -webp_compressionmode 1
        // gives Lossless false.
        EncodeSettings settings = baseline with { Format = format, BackgroundColor = encoder.GetValueOrDefault("-transparencycolor", baseline.BackgroundColor), IconEntries = encoder.TryGetValue("-ico_formats", out string? ico) ? IconEntries(int.Parse(ico, System.Globalization.CultureInfo.InvariantCulture)) : baseline.IconEntries, PdfLayout = PdfLayout(), Quality = prefix.Length > 0 ? Get("-" + prefix + "_compressionquality", baseline.Quality) : format == "pdf" ? Get("-pdf_imagequality", baseline.Quality) : Get("-jpeg_quality", baseline.Quality), Lossless = prefix.Length > 0 ? Get("-" + prefix + "_compressionmode", !baseline.Lossless ? 1 : 0) == 0 : baseline.Lossless };
        settings = settings with { Bmp = encoder.ContainsKey("-bmp_pixelformat") ? new BmpOptions { PixelFormat = Get("-bmp_pixelformat", 1) switch { 0 => BmpPixelFormat.Indexed8, 1 => BmpPixelFormat.Rgba32, 2 => BmpPixelFormat.Rgb565, _ => BmpPixelFormat.Rgb565 } } : baseline.Bmp };
        settings = settings with { Png = encoder.ContainsKey("-png_color") ? new() { ColorMode = Get("-png_color", 0) == 0 ? PngColorMode.Auto : PngColorMode.Palette } : baseline.Png };
        settings = settings with { Tiff = encoder.ContainsKey("-tiff_color") ? new() { PaletteColors = Get("-tiff_color", 0) == 0 ? 0 : 256 } : baseline.Tiff };
        // PNM codes 0 to 5 become enum values 1 to 6, while the WMF code is cast directly.
        settings = settings with { Pnm = encoder.ContainsKey("-pnm_format") ? (PnmVariant)(Get("-pnm_format", -1) + 1) : baseline.Pnm }; settings = settings with { Metafile = encoder.ContainsKey("-wmf_format") ? (MetafileMode)Get("-wmf_format", 0) : baseline.Metafile };
        return settings;
    }
}
