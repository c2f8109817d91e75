/*
 * Runs one worker request from validation through decoding, per-frame effects, encoding and output
 * checks, with Magick.NET as the main codec and format-specific readers and writers beside it. Run
 * checks the protocol and inputs, answers capability and probe requests, and sends PDF work to
 * either a PDF-preserving path or a page-streaming path when they apply. Otherwise Run reads all
 * inputs through Read into one collection and applies effects per frame. It then writes either one
 * combined file or one file per frame through Prepare, Write and Validate. Every output is placed
 * in the request's staging directory and reported as a staged artifact.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using ImageMagick;
using PixBatch.Contracts;
namespace PixBatch.Worker;
/// <summary>
/// Run is an instance method, but it reads no instance fields; all shared state is the static
/// Native table and the Magick.NET settings that Initialize changes.
/// </summary>
internal sealed class ImageEngine
{
    /// <summary>
    /// Maps catalog keys to Magick.NET formats. Capabilities uses it to look up codec support, and
    /// the fallback encoder in Write uses it to pick a format. Write indexes this table directly,
    /// so any key it reaches at the end must appear here.
    /// </summary>
    static readonly Dictionary<string, MagickFormat> Native = new()
    {
        ["jpeg"]=MagickFormat.Jpeg,["png"]=MagickFormat.Png,["tiff"]=MagickFormat.Tiff,["webp"]=MagickFormat.WebP,["jp2"]=MagickFormat.Jp2,
        ["gif"]=MagickFormat.Gif,["bmp"]=MagickFormat.Bmp,["ico"]=MagickFormat.Ico,["heif"]=MagickFormat.Heif,["avif"]=MagickFormat.Avif,["dib"]=MagickFormat.Dib,
        ["eps"]=MagickFormat.Eps,["pbm"]=MagickFormat.Pbm,["pcx"]=MagickFormat.Pcx,["pgm"]=MagickFormat.Pgm,["pnm"]=MagickFormat.Pnm,["ppm"]=MagickFormat.Ppm,
        ["psd"]=MagickFormat.Psd,["ras"]=MagickFormat.Ras,["tga"]=MagickFormat.Tga,["wbmp"]=MagickFormat.Wbmp
    };
    /// <summary>
    /// Builds one capability for each catalog entry. Special keys get fixed flags or flags from
    /// their own codecs, and keys in Native take read and write support from what this Magick.NET
    /// build reports. Any other key can neither read nor write. Run and ConvertPdfPages call this
    /// before writing to refuse targets that have no writer.
    /// </summary>
    public static List<FormatCapability> Capabilities() => FormatCatalog.All.Select(f =>
    {
        // HEIF reading is always reported. Writing follows HeifCodec.Available, which Run sets
        // from the request's HEIF library before it can reach this method.
        if (f.Key=="heif") return new FormatCapability(f.Key,true,HeifCodec.Available,HeifCodec.Note);
        if (f.Key=="pgf") return new FormatCapability(f.Key,PgfCodec.Available,PgfCodec.Available,"libpgf; RGB/RGBA output. Metadata is not stored.");
        if (f.Key=="iff") return new FormatCapability(f.Key,true,true,"Maya IFF RGB/RGBA; optional ILBM uses a 1-bit alpha mask.");
        if (f.Key=="html5") return new FormatCapability(f.Key,false,true,"Exports a self-contained image gallery.");
        if (f.Key=="docx") return new FormatCapability(f.Key,false,true,"DOCX output only, matching Pixillion. Word document rendering is not supported.");
        if (f.Key=="pdf") return new FormatCapability(f.Key,true,true,"PDF-to-PDF preserves text and vectors by default. Image outputs and explicit image-page mode render PDF pages.");
        if (f.Key is "svg" or "apng" or "jxr" or "wmf" or "emf") return new FormatCapability(f.Key,true,true,"");
        // If this build has no entry for the format, both flags are false. The note is empty only
        // when the build can encode the format.
        if (Native.TryGetValue(f.Key, out var format))
        { var native = MagickNET.SupportedFormats.FirstOrDefault(x => x.Format == format); return new FormatCapability(f.Key, native?.SupportsReading ?? false, native?.SupportsWriting ?? false, native?.SupportsWriting == true ? "" : "此构建缺少该格式的编码器。"); }
        return new FormatCapability(f.Key, false, false, "此构建尚未包含该格式的独立编解码器。");
    }).ToList();
    public static void Initialize(string temp)
    {
        // Process-wide Magick.NET caps: 512 MiB of memory (512 << 20), 2 GiB of disk cache (2 <<
        // 30) and two worker threads.
        ResourceLimits.Memory = 512UL << 20; ResourceLimits.Disk = 2UL << 30; ResourceLimits.Thread = 2;
        // A null or empty path leaves Magick.NET's default temp directory in place. Otherwise the
        // directory is created first, so SetTempDirectory receives a folder that exists.
        if (!string.IsNullOrEmpty(temp)) { Directory.CreateDirectory(temp); MagickNET.SetTempDirectory(temp); }
    }
    public async Task<WorkerResponse> Run(WorkerRequest request)
    {
        // Runs before the version check and before any Capabilities call, so even a capabilities
        // reply reflects the requested HEIF library.
        HeifCodec.Configure(request.Encoding.HeifLibrary);
        // Both the current and the legacy protocol are accepted. The legacy one is then refused if
        // the encoding or effects use settings that need version 2.
        if (request.ProtocolVersion != Protocol.Version && request.ProtocolVersion != Protocol.LegacyVersion) throw new InvalidOperationException("工作进程协议版本不一致。");
        if (request.ProtocolVersion == Protocol.LegacyVersion && SettingsContract.RequiresVersion2(request.Encoding, request.Effects))
            throw new InvalidOperationException("New alignment settings require worker protocol version 2.");
        // Capability requests need no inputs or staging directory, so they return before those
        // checks.
        if (request.Operation == Operation.Capabilities)
            return new WorkerResponse { Id = request.Id, Success = true, Capabilities = Capabilities(), EngineVersion = MagickNET.Version };
        if (request.Inputs.Length == 0) throw new ArgumentException("没有输入文件。");
        // Per-input effects form an array parallel to Inputs: entry i applies to Inputs[i]. The
        // array must match Inputs in length, contain no nulls, and is allowed only for an HTML5
        // Combine under protocol version 2.
        if (request.InputEffects is { } inputEffects)
        {
            if (request.ProtocolVersion != Protocol.Version) throw new ArgumentException("Per-input effects require worker protocol version 2.");
            if (inputEffects.Length != request.Inputs.Length || inputEffects.Any(x => x is null))
                throw new ArgumentException("Per-input effects must match the complete input list.");
            if (request.Operation != Operation.Combine || FormatCatalog.Normalize(request.Encoding.Format) != "html5")
                throw new NotSupportedException("Per-input effects are supported only for HTML5 Combine batches.");
        }
        // Every input must be an absolute path to an existing file before any decoding starts.
        // Relative paths are refused even if they would resolve.
        foreach (var input in request.Inputs)
            if (!Path.IsPathFullyQualified(input) || !File.Exists(input)) throw new FileNotFoundException("输入文件不存在。", input);
        // A probe looks only at the first input. PDFs get a page probe, and other files are read
        // with source precision preserved, so the reported depth matches the file.
        if (request.Operation == Operation.Probe)
        {
            if (Path.GetExtension(request.Inputs[0]).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
                return new WorkerResponse { Id = request.Id, Success = true, Probe = await WindowsCodecs.ProbePdf(request.Inputs[0]) };
            // firstOnly is false here, so probeSet.Count gives the full frame count. AutoOrient
            // runs first so the reported width and height follow the displayed orientation.
            using var probeSet = await Read(request.Inputs[0], request.Encoding, false, true, request.Effects.Behavior == BehaviorProfile.Pixillion13_02);
            var probeImage = probeSet[0];
            probeImage.AutoOrient();
            return new WorkerResponse { Id = request.Id, Success = true, Probe = Probe(request.Inputs[0], probeImage, probeSet.Count) };
        }
        // Everything from here on writes into StageDirectory, so it must be absolute.
        // CreateDirectory does nothing if the folder already exists.
        if (!Path.IsPathFullyQualified(request.StageDirectory)) throw new ArgumentException("临时目录必须是完整路径。");
        Directory.CreateDirectory(request.StageDirectory);
        // A PDF target with at least one PDF input, and without forced page rendering, goes to
        // PdfPreserver. PdfPreserver receives a callback that decodes an input into oriented,
        // prepared frames.
        if (request.Operation is Operation.Convert or Operation.Combine && FormatCatalog.Normalize(request.Encoding.Format) == "pdf"
            && !request.Encoding.PdfRenderPages && request.Inputs.Any(PdfPreserver.IsPdf))
        {
            return await PdfPreserver.Convert(request, async input =>
            {
                var set = await Read(input, request.Encoding, false, false, request.Effects.Behavior == BehaviorProfile.Pixillion13_02);
                // If any frame fails, the whole set is disposed before the exception is rethrown.
                // On success the set is returned to PdfPreserver, which then holds it.
                try
                {
                    foreach (var image in set)
                    {
                        // Applied before AutoOrient, so the aspect correction sees the frame in
                        // its stored orientation.
                        CompatibilityRawAspect.TryApply(image, input, request.Effects);
                        image.AutoOrient();
                        if (!request.Encoding.PreserveMetadata) image.Strip();
                        Prepare(image, request.Encoding);
                    }
                    return set;
                }
                catch { set.Dispose(); throw; }
            });
        }
        var format = FormatCatalog.Normalize(request.Encoding.Format);
        // Targets that can hold several frames or pages in one file. The test below uses this set
        // to decide whether a single PDF input can stay on the in-memory path.
        bool animationCapable = format is "gif" or "tiff" or "pdf" or "apng" or "docx" or "html5";
        // A single PDF input for Convert or Ascii is streamed page by page when the output is
        // text, when the target holds one image, or when frames are split or cut to the first. For
        // example, PDF to PNG always streams, while PDF to TIFF in another frame mode falls
        // through to the collection path.
        if (request.Operation is Operation.Convert or Operation.Ascii && request.Inputs.Length == 1 && PdfPreserver.IsPdf(request.Inputs[0])
            && (request.Operation == Operation.Ascii || !animationCapable || request.Encoding.Frames is FrameMode.Split or FrameMode.First))
        {
            return await ConvertPdfPages(request, format);
        }
        // Three parallel lists: images[i] came from imageSources[i] and uses imageEffects[i]. They
        // stay aligned because each frame is added to all three at once.
        var images = new MagickImageCollection();
        var imageEffects = new List<EffectSettings>();
        var imageSources = new List<string>();
        try
        {
            for (int i = 0; i < request.Inputs.Length; i++)
            {
                var inputSettings = request.InputEffects?[i] ?? request.Effects;
                // Only the first frame is decoded for previews, and for non-ASCII work when
                // FrameMode.First is set. ASCII output keeps every frame even then.
                var read = await Read(request.Inputs[i], request.Encoding, request.Operation == Operation.Preview || request.Operation != Operation.Ascii && request.Encoding.Frames == FrameMode.First, false, inputSettings.Behavior == BehaviorProfile.Pixillion13_02);
                try
                {
                    // The 256 limit spans all inputs together. For example, 200 frames already
                    // collected plus a 60-frame input gives 260 and fails before any of those 60
                    // frames is added.
                    if (images.Count + read.Count > 256) throw new IOException("单个任务最多处理 256 页或帧。");
                    foreach (var image in read)
                    {
                        // Each frame is cloned because the read collection is disposed in the
                        // finally block once this loop ends.
                        images.Add(image.Clone());
                        imageEffects.Add(inputSettings);
                        imageSources.Add(request.Inputs[i]);
                    }
                }
                finally { read.Dispose(); }
            }
            if (images.Count == 0) throw new IOException("文件没有可用图像。");
            // PDF output captures each frame's density here, before Strip and the density helpers
            // below can change it.
            var sourceDensities = format == "pdf"
                ? images.Select(frame => PdfSourceDensity.Capture(frame)).ToArray()
                : null;
            for (int i=0;i<images.Count;i++)
            {
                var image=images[i]; var imageEffect=imageEffects[i];
                // An original preview only orients the frame and skips every effect, metadata
                // change and density adjustment.
                if (request.OriginalPreview) image.AutoOrient();
                else
                {
                    CompatibilityRawAspect.TryApply(image, imageSources[i], imageEffect);
                    CompatibilityNativeInputPrecision.TryPrepare(image, imageEffect, request.Encoding);
                    ImageEffects.Apply(image, NativeCliResizeSource.Bind(imageEffect, image));
                    // Without metadata preservation the frame is stripped. Any DPI that the
                    // effects request is then set after Strip, so Strip cannot remove it.
                    if (!request.Encoding.PreserveMetadata) {
                        image.Strip();
                        WindowsCodecs.EnsureExplicitOutputDensity(image, imageEffect.OutputDpi);
                    }
                    WindowsCodecs.EnsureNativeTiffOutputDensity(image, imageEffect, format);
                }
            }
            if (request.Operation == Operation.Preview)
            {
                // Width, height and depth are recorded after effects but before flattening,
                // preview scaling and forcing 8-bit depth, so the probe describes the processed
                // frame at its real size.
                var first = images[0]; var sourceW=first.Width; var sourceH=first.Height; var sourceDepth=first.Depth;
                // For targets without alpha, the preview is flattened so it matches how Prepare
                // flattens those formats on output.
                if (!request.OriginalPreview && request.Encoding.Format is "jpeg" or "wbmp" or "bmp" or "dib" or "pbm" or "pgm" or "ppm")
                    ImageEffects.Flatten(first, request.Encoding);
                // The preview box is clamped to 100..1600 pixels, so a request of 50 becomes 100
                // and 3000 becomes 1600. Resize keeps the aspect ratio, so a 3200x1600 frame in a
                // 1600 box becomes 1600x800.
                uint maximum = (uint)Math.Clamp(request.PreviewSize, 100, 1600);
                if (first.Width > maximum || first.Height > maximum) first.Resize(new MagickGeometry(maximum, maximum));
                first.Depth = 8; string preview = Path.Combine(request.StageDirectory, "preview.png");
                PngTextMetadata.Write(preview, first); ImageValidation.ValidatePng(preview);
                return new WorkerResponse { Id = request.Id, Success = true, PreviewPath = preview, Probe = new ImageProbe(request.Inputs[0], FormatLabel(request.Inputs[0], first), (int)sourceW, (int)sourceH, images.Count, (int)sourceDepth, new FileInfo(request.Inputs[0]).Length, Dpi(first.Density.X, first.Density.Units), Dpi(first.Density.Y, first.Density.Units), first.HasAlpha) };
            }
            if (request.Operation == Operation.Ascii)
            {
                var textArtifacts = new List<StagedArtifact>();
                // Writes one text file per frame, numbered from 0001. The -page suffix is used
                // only when there is more than one frame.
                for (int index = 0; index < images.Count; index++)
                {
                    var path = Path.Combine(request.StageDirectory, $"output-{index + 1:D4}.txt");
                    DocumentWriters.Ascii(path, images[index], request.Encoding, request.Effects.Behavior);
                    textArtifacts.Add(new StagedArtifact(path, images.Count > 1 ? $"-page{index + 1}" : "", "txt", 0, 0, 1, false));
                }
                return new WorkerResponse { Id = request.Id, Success = true, Artifacts = textArtifacts };
            }
            // Checked only here, after previews and ASCII output, because those paths never use
            // the target encoder.
            if (!Capabilities().Any(c => c.Key == format && c.CanWrite)) throw new NotSupportedException("当前构建尚未支持该输出格式：" + format);
            bool animated = format is "gif" or "tiff" or "pdf" or "apng" or "docx" or "html5";
            // Combine needs a target that stores several frames in one file.
            if (request.Operation == Operation.Combine && (!animated || format == "ico")) throw new NotSupportedException("当前输出格式不能合并多张图片。");
            // A copy of the settings that carries the normalized format key, which Prepare and
            // Write switch on.
            var effective = request.Encoding with { Format = format };
            foreach (var image in images) Prepare(image, effective);
            // Split forces one file per frame even for multi-frame targets. Single-image targets
            // always produce one file per frame.
            var saveAnimated = animated && effective.Frames != FrameMode.Split;
            var artifacts = new List<StagedArtifact>();
            if (saveAnimated)
            {
                var output = Path.Combine(request.StageDirectory, "output." + FormatCatalog.Extension(format));
                Write(output, images, effective, request.Effects.Behavior == BehaviorProfile.Pixillion13_02, sourceDensities);
                WindowsCodecs.FinalizeNativeTiffOutputDensity(output, format, [.. imageEffects.Take(images.Count)]);
                Validate(output, format, images.Count);
                // The combined artifact reports the first frame's size together with the total
                // frame count.
                artifacts.Add(new StagedArtifact(output, "", FormatCatalog.Extension(format), (int)images[0].Width,(int)images[0].Height, images.Count, format == "html5"));
            }
            else
            {
                for (int index = 0; index < images.Count; index++)
                {
                    // Files are numbered output-0001 onward, in frame order.
                    var output = Path.Combine(request.StageDirectory, $"output-{index + 1:D4}.{FormatCatalog.Extension(format)}");
                    using var single = new MagickImageCollection();
                    // Each frame is cloned into its own collection, which the using statement
                    // disposes. The shared collection stays intact for later iterations and for
                    // the artifact sizes.
                    single.Add(images[index].Clone());
                    // The density list is cut to the one entry for this frame, so it lines up with
                    // the single-frame collection.
                    Write(output, single, effective, request.Effects.Behavior == BehaviorProfile.Pixillion13_02, sourceDensities is null ? null : [sourceDensities[index]]); WindowsCodecs.FinalizeNativeTiffOutputDensity(output, format, new[] { imageEffects[index] }); Validate(output, format, 1);
                    artifacts.Add(new StagedArtifact(output, images.Count > 1 ? $"-page{index + 1}" : "", FormatCatalog.Extension(format), (int)images[index].Width, (int)images[index].Height, 1, format == "html5"));
                }
            }
            return new WorkerResponse { Id = request.Id, Success = true, Artifacts = artifacts };
        }
        finally { images.Dispose(); }
    }
    /// <summary>
    /// Streams a single PDF page by page, applying effects and writing each page to its own staged
    /// file, so only one page is decoded at a time. The expected page count comes from a probe, and
    /// the pages produced must match it.
    /// </summary>
    static async Task<WorkerResponse> ConvertPdfPages(WorkerRequest request, string format)
    {
        // Text output skips the writer check because it never uses an image encoder.
        if (request.Operation != Operation.Ascii && !Capabilities().Any(c => c.Key == format && c.CanWrite))
            throw new NotSupportedException("Unsupported output format: " + format);
        var settings = request.Encoding with { Format = format };
        var artifacts = new List<StagedArtifact>();
        long bytes = 0;
        var probe = await WindowsCodecs.ProbePdf(request.Inputs[0]);
        // FrameMode.First expects one page. Any other mode expects every page the probe found.
        int total = settings.Frames == FrameMode.First ? 1 : probe.Frames;
        int index = 0;
        await foreach (var image in WindowsCodecs.EnumeratePdfPages(request.Inputs[0], settings))
        using (image)
        {
            IReadOnlyList<PdfSourceDensity>? sourceDensities = format == "pdf"
                ? [PdfSourceDensity.Capture(image)]
                : null;
            ImageEffects.Apply(image, NativeCliResizeSource.Bind(request.Effects, image));
            if (!settings.PreserveMetadata) {
                image.Strip();
                WindowsCodecs.EnsureExplicitOutputDensity(image, request.Effects.OutputDpi);
            }
            WindowsCodecs.EnsureNativeTiffOutputDensity(image, request.Effects, format);
            var extension = request.Operation == Operation.Ascii ? "txt" : FormatCatalog.Extension(format);
            // The pre-increment numbers files from 0001 and leaves index equal to the page number
            // used in the suffix below.
            var path = Path.Combine(request.StageDirectory, $"output-{++index:D4}.{extension}");
            if (request.Operation == Operation.Ascii) DocumentWriters.Ascii(path, image, settings, request.Effects.Behavior);
            else { Prepare(image, settings); using var single = new MagickImageCollection(); single.Add(image.Clone()); Write(path, single, settings, request.Effects.Behavior == BehaviorProfile.Pixillion13_02, sourceDensities); WindowsCodecs.FinalizeNativeTiffOutputDensity(path, format, [request.Effects]); Validate(path, format, 1); }
            // Bytes add up across pages, and a directory output is measured by summing every file
            // beneath it. Once the total passes 2 GiB (2 << 30 bytes), the run aborts.
            bytes += Directory.Exists(path)
                ? Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories).Sum(p => new FileInfo(p).Length)
                : new FileInfo(path).Length;
            if (bytes > 2L << 30)
                throw new IOException("PDF output exceeds the 2 GiB staging budget.");
            artifacts.Add(new StagedArtifact(path, total > 1 ? $"-page{index}" : "", extension, (int)image.Width, (int)image.Height, 1, format == "html5"));
        }
        // Fails when the enumerator produced a different number of pages than the probe reported.
        // For example, four written pages against a five-page probe throw.
        if (artifacts.Count != total) throw new IOException("PDF streaming output page count mismatch.");
        return new WorkerResponse { Id = request.Id, Success = true, Artifacts = artifacts };
    }
    /// <summary>
    /// For raw files decoded by the compatibility raw decoder, which Read marks with an artifact,
    /// the label is the extension with its first letter capitalized, so .xyz gives Xyz. A few
    /// extensions get fixed labels, and everything else uses the format Magick.NET detected.
    /// </summary>
    static string FormatLabel(string path, IMagickImage<byte> image)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        if (CompatibilityRawAspect.IsRaw(path) && image.GetArtifact("pixbatch:dcraw928") == "1")
            return char.ToUpperInvariant(extension[1]) + extension[2..];
        return extension switch
        {
            ".iff" => "IFF",
            ".pgf" => "PGF",
            ".docx" => "DOCX",
            ".jxr" => "JPEG XR",
            ".wmf" => "WMF",
            ".emf" => "EMF",
            _ => image.Format.ToString()
        };
    }
    /// <summary>
    /// Converts density to dots per inch. Pixels per centimetre are multiplied by 2.54, so 28.35
    /// gives about 72.0. Values in any other unit are returned unchanged.
    /// </summary>
    static double Dpi(double value, DensityUnit unit) => value * (unit == DensityUnit.PixelsPerCentimeter ? 2.54 : 1);
    static ImageProbe Probe(string path, IMagickImage<byte> image, int frames) => new(path, FormatLabel(path, image), (int)image.Width, (int)image.Height,
        frames, (int)image.Depth, new FileInfo(path).Length, Dpi(image.Density.X, image.Density.Units), Dpi(image.Density.Y, image.Density.Units), image.HasAlpha);
    /// <summary>
    /// Chooses a decoder by extension and content, in this order: PDF, PGF, IFF, animated PNG,
    /// compatibility raw, and then Magick.NET. Only the Magick.NET path below applies the frame,
    /// size and pixel limits.
    /// </summary>
    static async Task<MagickImageCollection> Read(string path, EncodeSettings settings, bool firstOnly,
        bool preserveSourcePrecision = false, bool nativeRaw = false)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        if (extension == ".pdf") return await WindowsCodecs.ReadPdf(path, settings, firstOnly);
        if (Path.GetExtension(path).Equals(".pgf", StringComparison.OrdinalIgnoreCase)) return PgfCodec.Read(path);
        if (Path.GetExtension(path).Equals(".iff", StringComparison.OrdinalIgnoreCase)) return IffCodec.Read(path);
        if (ApngReader.IsAnimated(path)) return ApngReader.Read(path, firstOnly);
        // The compatibility raw decoder is tried only under the compatibility behavior profile
        // with 8-bit output. If TryRead fails, the file falls through to the generic path.
        if (nativeRaw && settings.BitDepth == 8 && CompatibilityRawAspect.IsRaw(path)
            && CompatibilityRawDecoder.TryRead(path, out var dcrawImage))
        {
            // The decoded image is tagged for FormatLabel. It is disposed if copying metadata or
            // tagging throws.
            try {
                if (settings.PreserveMetadata) CompatibilityRawMetadata.Apply(path, dcrawImage);
                dcrawImage.SetArtifact("pixbatch:dcraw928", "1");
                return [dcrawImage];
            } catch {
                dcrawImage.Dispose();
                throw;
            }
        }
        var set = new MagickImageCollection();
        try
        {
            // Thrown inside the try block, so the empty collection is disposed on the way out.
            if (extension == ".docx") throw new NotSupportedException("DOCX 仅支持输出，不支持 Word 文档排版导入。原版 Pixillion 会转交 Doxillion；PixBatch 不会把嵌入图片冒充整份文档。");
            if (extension == ".jxr") set.Add(new MagickImage(WindowsCodecs.ReadWic(path)));
            else
            {
                // For raw files under the compatibility profile whose content matches a known
                // raster signature, that format is forced instead of being detected by Magick.NET.
                if (nativeRaw && CompatibilityRawAspect.IsRaw(path)
                    && CompatibilityRawDecoder.RasterSignature(path) is { } signature)
                    set.Read(path, new MagickReadSettings { Format = signature });
                else if (PngTextMetadata.IsPng(path)) PngTextMetadata.ReadPng(path, set); else set.Read(path);
                for (int i=0;i<set.Count;i++)
                {
                    var image=set[i];
                    // Frames are re-read through ReadCompatiblePixels with their frame index in
                    // two cases. The first is JPEG frames of depth 8 or less. The second is 16-bit
                    // grayscale PNG or TIFF frames when 8-bit output is requested and source
                    // precision is not being preserved.
                    if (extension is ".jpg" or ".jpeg" or ".jpe" && image.Depth <= 8)
                        WindowsCodecs.ReadCompatiblePixels(path, image, i, jpeg: true);
                    else if (!preserveSourcePrecision && settings.BitDepth == 8 && extension is ".png" or ".tif" or ".tiff"
                        && image.Depth == 16 && image.ColorSpace == ColorSpace.Gray)
                        WindowsCodecs.ReadCompatiblePixels(path, image, i);
                }
            }
            // This limit applies to one file. The caller applies the same limit to the combined
            // total.
            if (set.Count > 256) throw new IOException("图像帧数超出 256 帧限制。");
            // Multi-frame GIF, PNG, APNG and WebP inputs are coalesced, so each frame becomes a
            // full canvas before later steps treat it as a standalone image.
            if (set.Count > 1 && set[0].Format is MagickFormat.APng or MagickFormat.Gif or MagickFormat.Png or MagickFormat.WebP) set.Coalesce();
            if (set.Count == 0 || set[0].Width == 0 || set[0].Height == 0) throw new IOException("无法读取有效图片尺寸。");
            // Each frame is capped at 160,000,000 pixels: 16000x10000 passes exactly, while
            // 16001x10000 fails. The ulong cast keeps the product from overflowing.
            foreach (var frame in set) if ((ulong)frame.Width * frame.Height > 160000000UL) throw new IOException("输入图片超过当前像素限制。");
            // Extra frames are dropped only after the checks above, so firstOnly still validates
            // every frame.
            if (firstOnly) while (set.Count > 1) set.RemoveAt(set.Count - 1);
            return set;
        }
        catch { set.Dispose(); throw; }
    }
    /// <summary>
    /// Sets depth, quality and per-format encoder options on one frame. Callers run it after
    /// effects and before Write, passing the normalized format.
    /// </summary>
    static void Prepare(IMagickImage<byte> image, EncodeSettings settings)
    {
        // Depth stays at 16 only for PNG or TIFF with a requested BitDepth of 16. Every other
        // combination gets 8.
        image.Depth = settings.BitDepth == 16 && settings.Format is "png" or "tiff" ? 16u : 8u;
        // Quality is kept within 1..100, so 0 becomes 1 and 150 becomes 100.
        image.Quality = (uint)Math.Clamp(settings.Quality, 1, 100);
        image.ResetPage();
        // Targets without alpha are flattened. BMP and DIB are exempt only when the 32-bit RGBA
        // pixel format is chosen.
        if (settings.Format is "jpeg" or "wbmp" or "bmp" or "dib" or "pbm" or "pgm" or "ppm" or "eps" or "wmf" &&
            (settings.Format is not ("bmp" or "dib") || settings.Bmp.PixelFormat!=BmpPixelFormat.Rgba32))
            ImageEffects.Flatten(image, settings);
        // PNG color type 6 is RGB with alpha and 2 is plain RGB, chosen to match whether the frame
        // has alpha.
        if (settings.Format is "png" or "apng" or "psd") { image.ColorType = image.HasAlpha ? ColorType.TrueColorAlpha : ColorType.TrueColor; image.Settings.SetDefine(MagickFormat.Png, "color-type", image.HasAlpha ? "6" : "2"); }
        if (settings.Format == "png" && image.Depth == 16) image.Settings.SetDefine(MagickFormat.Png, "bit-depth", "16");
        if (settings.Format == "tiff") image.Settings.Compression = CompressionMethod.LZW;
        if (settings.Format == "webp") image.Settings.SetDefine(MagickFormat.WebP, "lossless", settings.Lossless ? "true" : "false");
        if (settings.Format == "pbm") image.ColorType = ColorType.Bilevel;
        if (settings.Format == "pgm") image.ColorSpace = ColorSpace.Gray;
        FormatOptions.Prepare(image, settings);
    }
    static void Write(string path, MagickImageCollection images, EncodeSettings settings,
        bool nativePixelsAsPoints = false,
        IReadOnlyList<PdfSourceDensity>? sourceDensities = null)
    {
        // Every frame written to a format other than PNG or APNG first passes through
        // PrepareOtherFormat.
        if (settings.Format is not "png" and not "apng")
            foreach (var imageToPrepare in images) PngTextMetadata.PrepareOtherFormat(imageToPrepare);
        // Formats with their own writers return from this switch. BMP and DIB with the Auto pixel
        // format, and all other keys, fall through to the Magick.NET encoder below.
        switch (settings.Format)
        {
            case "png": PngTextMetadata.Write(path, images[0]); return;
            case "bmp" or "dib": if (settings.Bmp.PixelFormat!=BmpPixelFormat.Auto) { FormatOptions.WriteBmp(path, images[0], settings.Bmp.PixelFormat); return; } break;
            case "heif": HeifCodec.Write(path, images[0], settings); return;
            case "pgf": PgfCodec.Write(path, images[0], settings); return;
            case "iff":
                if (settings.IffVariant == IffVariant.Ilbm) IffCodec.WriteIlbm(path, images[0]);
                else MayaIff.Write(path, images[0]);
                return;
            case "pdf": PdfWriter.Write(path, images, settings, nativePixelsAsPoints, sourceDensities); return;
            case "docx": DocumentWriters.Docx(path, images); return;
            case "html5": DocumentWriters.Html(path, images, settings, nativePixelsAsPoints); return;
            case "svg": DocumentWriters.Svg(path, images[0], settings); return;
            case "jxr": WindowsCodecs.WriteJxr(path, images[0], settings); return;
            case "emf": WindowsCodecs.WriteMetafile(path, images[0], false, settings.Metafile); return;
            case "wmf": WindowsCodecs.WriteMetafile(path, images[0], true, settings.Metafile); return;
            // APNG frames smaller than the largest width or height are padded with transparency
            // anchored at the top-left. For example, frames of 100x80 and 120x60 both become
            // 120x80.
            case "apng": uint aw=images.Max(i=>i.Width), ah=images.Max(i=>i.Height); foreach (var i in images) { if (i.Width!=aw || i.Height!=ah) { i.BackgroundColor=MagickColors.Transparent; i.Extent(aw,ah,Gravity.Northwest); } } ApngWriter.Write(path, images); return;
            case "ico":
                if (settings.IconEntries.Length>0) { IconWriter.Write(path, images[0], settings); return; }
                // Icon sizes are deduplicated, limited to 16..256 and sorted, so [48,16,300,16,32]
                // yields 16, 32 and 48. Each size is a stretched 8-bit copy of the first frame,
                // and an empty result throws.
                using (var icon=new MagickImageCollection()) { foreach (int n in settings.IconSizes.Distinct().Where(n=>n>=16&&n<=256).Order()) { var c=images[0].Clone(); c.Resize(new MagickGeometry((uint)n,(uint)n){IgnoreAspectRatio=true}); c.Depth=8; icon.Add(c);} if (icon.Count==0) throw new ArgumentException("请选择至少一种图标尺寸。"); icon.Write(path,MagickFormat.Ico); } return;
        }
        // Every GIF frame is padded to the largest size with a transparent top-left canvas and set
        // to dispose to the background. The whole collection is then quantized together to 256
        // colors without dithering.
        if (settings.Format=="gif") { uint w=images.Max(i=>i.Width),h=images.Max(i=>i.Height); foreach(var i in images) { i.BackgroundColor=MagickColors.Transparent; if(i.Width!=w || i.Height!=h) i.Extent(w,h,Gravity.Northwest); i.GifDisposeMethod=GifDisposeMethod.Background;} }
        if (settings.Format=="gif") images.Quantize(new QuantizeSettings { Colors=256, DitherMethod=DitherMethod.No });
        var format=Native[settings.Format];
        // An explicit PNM variant selects the encoder: P1 or P4 gives PBM, P2 or P5 gives PGM, and
        // any other variant gives PPM.
        if (settings.Format=="pnm" && settings.Pnm!=PnmVariant.Auto)
            format=settings.Pnm is PnmVariant.P1 or PnmVariant.P4 ? MagickFormat.Pbm :
            settings.Pnm is PnmVariant.P2 or PnmVariant.P5 ? MagickFormat.Pgm : MagickFormat.Ppm;
        images.Write(path,format);
        if (settings.Format=="gif") PngTextMetadata.FinishGif(path, images[0]);
    }
    /// <summary>
    /// Confirms that the output exists and is well formed. HTML5 output is a directory that needs
    /// index.html, and other outputs must be non-empty files. PNG, APNG and TIFF get format checks,
    /// with the frame count used for TIFF; SVG must parse as XML and DOCX must contain
    /// word/document.xml.
    /// </summary>
    static void Validate(string path, string format, int frames)
    {
        if (format == "html5") { if (!File.Exists(Path.Combine(path, "index.html"))) throw new IOException("HTML 输出不完整。"); return; }
        if (!File.Exists(path) || new FileInfo(path).Length == 0) throw new IOException("编码器没有生成有效输出。");
        if (format is "png" or "apng") ImageValidation.ValidatePng(path);
        else if (format=="tiff") ImageValidation.ValidateTiff(path, frames);
        else if (format=="svg") XDocument.Load(path);
        else if (format=="docx") using (var zip=System.IO.Compression.ZipFile.OpenRead(path)) { if (zip.GetEntry("word/document.xml")==null) throw new IOException("Word 输出不完整。"); }
    }
}
