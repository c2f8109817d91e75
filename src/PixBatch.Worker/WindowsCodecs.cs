/*
 * Bridges ImageMagick images and Windows codecs: PDF pages are rasterized through the Windows PDF
 * API or an optional compatibility rasterizer, bitmaps are decoded through WPF imaging or GDI+,
 * and JPEG XR and EMF/WMF files are written. It also sets output density, and for TIFF it patches
 * the resolution rationals of a file already written. FinalizeNativeTiffOutputDensity pairs each
 * TIFF directory with one entry of its effects list in page order, so that list must describe the
 * frames in the order they were written. WPF and GDI work runs through OnSta, which runs it on a
 * dedicated thread and rethrows its failure on the caller.
 */
using System.IO;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using ImageMagick;
using PixBatch.Contracts;

namespace PixBatch.Worker;

internal static class WindowsCodecs
{
    /// <summary>
    /// A non-positive dpi leaves the image untouched. Otherwise the density is set in pixels per
    /// inch on both axes.
    /// </summary>
    internal static void EnsureExplicitOutputDensity(IMagickImage<byte> image, int outputDpi)
    {
        if (outputDpi <= 0)
            return;

        image.Density = new Density(outputDpi, outputDpi, DensityUnit.PixelsPerInch);
        // Asks the PNG coder to write the pHYs chunk, which is where PNG stores physical pixel
        // density, so the density just set reaches PNG output.
        image.Settings.SetDefine(MagickFormat.Png, "include-chunk", "pHYs");
    }

    internal static void EnsureNativeTiffOutputDensity(
        IMagickImage<byte> image,
        EffectSettings effects,
        string format)
    {
        // Applies only to TIFF output with the BehaviorProfile value tested here and a positive
        // dpi. Every other combination keeps the image's existing density.
        if (format != "tiff" || effects.Behavior != BehaviorProfile.Pixillion13_02 || effects.OutputDpi <= 0)
            return;

        // The dpi is converted to whole pixels per meter and back. For 72 dpi: 72 × 39.37007874 =
        // 2834.65, rounded to 2835, times 0.0254 gives 72.009. FinalizeNativeTiffOutputDensity
        // repeats this same formula per page.
        var inches = Math.Floor(effects.OutputDpi * 39.37007874015748 + 0.5) * 0.0254;
        image.Density = new Density(inches, inches, DensityUnit.PixelsPerInch);
    }

    internal static void FinalizeNativeTiffOutputDensity(
        string path,
        string format,
        IReadOnlyList<EffectSettings> frameEffects)
    {
        // The file is left alone when it is not TIFF or when no frame has the tested profile with
        // a positive dpi.
        if (format != "tiff" || frameEffects.All(static effects =>
            effects.Behavior != BehaviorProfile.Pixillion13_02 || effects.OutputDpi <= 0))
        {
            return;
        }

        var expectedFrames = frameEffects.Count;
        // The file is opened exclusively because resolution values are patched in place after all
        // checks pass.
        using var file = File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        byte[] Read(long offset, int size)
        {
            // Each read is bounds-checked against the file length before seeking, so a bad offset
            // in the file raises IOException instead of a short read.
            if (offset < 0 || offset > file.Length - size)
                throw new IOException("TIFF density field is outside the output file.");
            file.Position = offset;
            var data = new byte[size];
            file.ReadExactly(data);
            return data;
        }

        var header = Read(0, 8);
        // The first two header bytes select the byte order: "II" is little-endian and "MM" is
        // big-endian. The U16/U32 helpers below follow that choice.
        var little = header[0] == 'I' && header[1] == 'I';
        if (!little && (header[0] != 'M' || header[1] != 'M'))
            throw new IOException("Invalid TIFF density byte order.");

        ushort ReadU16(ReadOnlySpan<byte> data) => little
            ? System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(data)
            : System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(data);
        uint ReadU32(ReadOnlySpan<byte> data) => little
            ? System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(data)
            : System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(data);
        // A classic TIFF header stores 42 after the byte-order mark. Any other value stops
        // processing here.
        if (ReadU16(header.AsSpan(2)) != 42)
            throw new IOException("Native TIFF density requires a standard TIFF directory.");

        var directoryOffset = ReadU32(Read(4, 4));
        var seen = new HashSet<uint>();
        var tags = new List<(long Value, uint Rational)>();
        var directories = new List<(long Start, long End)>();
        var protectedPayloads = new List<long>();
        var directoryCount = 0;
        // Walks the chain of image directories. A directory offset of zero ends the chain.
        while (directoryOffset != 0)
        {
            // The walk stops when there are more directories than frame entries or when an offset
            // repeats, so a looping chain cannot run forever.
            if (++directoryCount > expectedFrames || !seen.Add(directoryOffset))
                throw new IOException("TIFF density directory count or cycle is invalid.");

            var count = ReadU16(Read(directoryOffset, 2));
            // A directory is a 2-byte entry count, 12 bytes per entry, then a 4-byte offset to the
            // next directory.
            var end = directoryOffset + 2L + count * 12L + 4L;
            if (end > file.Length)
                throw new IOException("TIFF density directory is truncated.");
            directories.Add((directoryOffset, end));

            var seenTags = new HashSet<ushort>();
            var expectedEffects = frameEffects[directoryCount - 1];
            // Recomputes the per-page value with the formula from EnsureNativeTiffOutputDensity.
            // It is then expressed in thousandths from its float form, so 72 dpi becomes 72009,
            // later written as 72009/1000.
            var expectedInches = Math.Floor(expectedEffects.OutputDpi * 39.37007874015748 + 0.5) * 0.0254;
            var rational = Math.Floor((float)expectedInches * 1000.0 + 0.5);
            var densityActive = expectedEffects.Behavior == BehaviorProfile.Pixillion13_02 && expectedEffects.OutputDpi > 0;
            // The numerator must fit a TIFF RATIONAL, which is an unsigned 32-bit value, and must
            // be at least 1.
            if (densityActive && (rational < 1 || rational > uint.MaxValue))
                throw new IOException("Native TIFF density exceeds the rational metadata range.");
            for (var i = 0; i < count; i++)
            {
                // Each entry holds tag (2 bytes), type (2), count (4) and a value or offset (4).
                // Only the resolution tags 282/283 (X/Y) and the unit tag 296 are examined.
                var entryOffset = directoryOffset + 2L + i * 12L;
                var entry = Read(entryOffset, 12);
                var tag = ReadU16(entry);
                if (tag is not (282 or 283 or 296))
                    continue;
                // A repeated tag, or a count other than one, makes it unclear which value to
                // patch.
                if (!seenTags.Add(tag) || ReadU32(entry.AsSpan(4)) != 1)
                    throw new IOException("Ambiguous TIFF density tag.");
                var type = ReadU16(entry.AsSpan(2));
                if (tag == 296)
                {
                    // The unit must be a SHORT. On pages being patched it must also be 2, meaning
                    // inches. A SHORT value sits in the first two bytes of the value field in
                    // either byte order.
                    if (type != 3 || (densityActive && ReadU16(entry.AsSpan(8)) != 2))
                        throw new IOException("TIFF density unit must be inches.");
                    continue;
                }
                var valueOffset = ReadU32(entry.AsSpan(8));
                // Resolutions must be RATIONAL (type 5). Their 8-byte payload must lie after the
                // header and inside the file.
                if (type != 5 || valueOffset < 8 || valueOffset + 8L > file.Length)
                    throw new IOException("Invalid TIFF resolution rational.");
                // Payloads of pages being patched are queued with their new numerator. Payloads of
                // other pages are recorded so they are never overwritten.
                if (densityActive)
                    tags.Add((valueOffset, (uint)rational));
                else
                    protectedPayloads.Add(valueOffset);
            }

            // A page being patched must carry all three tags.
            if (densityActive && seenTags.Count != 3)
                throw new IOException("Encoded TIFF omitted requested density tags.");
            // The next directory offset is stored in the last 4 bytes of this directory.
            directoryOffset = ReadU32(Read(end - 4, 4));
        }

        if (directoryCount != expectedFrames)
            throw new IOException("TIFF density frame count mismatch.");
        // No patched payload may overlap any directory's bytes, or writing it would corrupt the
        // directory structure.
        if (tags.Any(p => directories.Any(d => p.Value < d.End && p.Value + 8 > d.Start)))
            throw new IOException("TIFF resolution overlaps a directory.");
        // A payload shared with a page that is not being patched would change that page's density
        // too, so this case is rejected.
        if (tags.Any(p => protectedPayloads.Any(q => p.Value < q + 8 && p.Value + 8 > q)))
            throw new IOException("Native TIFF density aliases a page whose metadata must be preserved.");
        // Pages may share one payload offset only if they want the same numerator. X and Y of one
        // page sharing storage therefore pass, and Distinct below writes them once.
        if (tags.GroupBy(static p => p.Value).Any(static group =>
            group.Select(static p => p.Rational).Distinct().Count() != 1))
        {
            throw new IOException("TIFF pages share conflicting density storage.");
        }
        var encoded = new byte[8];
        // Each payload is rewritten as numerator/1000 in the file's byte order. Nothing is written
        // unless every check above passed.
        foreach (var tag in tags.Distinct())
        {
            if (little)
            {
                System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(encoded, tag.Rational);
                System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(encoded.AsSpan(4), 1000);
            }
            else
            {
                System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(encoded, tag.Rational);
                System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(encoded.AsSpan(4), 1000);
            }
            file.Position = tag.Value;
            file.Write(encoded);
        }
    }

    /// <summary>
    /// Loads the PDF through the Windows PDF API and rejects it with NotSupportedException when it
    /// is password protected.
    /// </summary>
    public static async Task EnsureUnprotectedPdf(string path)
    {
        var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
        var document = await Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(file);
        if (document.IsPasswordProtected)
            throw new NotSupportedException("加密 PDF 暂不支持矢量编辑，请先用有权限的工具解除密码保护。");
    }

    public static async Task<ImageProbe> ProbePdf(string path)
    {
        var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
        var document = await Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(file);
        // A document with no pages is rejected before page 0 is opened.
        if (document.PageCount == 0) throw new IOException("PDF 没有页面。");
        using var firstPage = document.GetPage(0);
        // The page size is converted from device-independent pixels (1/96 inch) to points (1/72
        // inch). A width of 816 becomes 612.
        return new ImageProbe(path, "PDF",
            (int)Math.Round(firstPage.Size.Width * 72.0 / 96.0),
            (int)Math.Round(firstPage.Size.Height * 72.0 / 96.0),
            (int)document.PageCount, 8, new FileInfo(path).Length, 72, 72, false);
    }

    public static async Task<MagickImageCollection> ReadPdf(
        string path, EncodeSettings settings, bool firstOnly = false)
    {
        var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
        var document = await Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(file);
        var collection = new MagickImageCollection();
        try
        {
            // With firstOnly, Min gives one page, or zero for an empty document, which returns an
            // empty collection. The 256-page cap applies to the pages actually converted.
            var pageCount = firstOnly ? Math.Min(1u, document.PageCount) : document.PageCount;
            if (pageCount > 256) throw new IOException("本次最多转换 256 页，请拆分文档。");
            // The compatibility rasterizer may be null. Every use below is null-conditional, so
            // the Windows renderer then handles all pages.
            using var compatibilityRasterizer = CompatibilityPdfRasterizer.TryOpen(path);
            for (uint pageIndex = 0; pageIndex < pageCount; pageIndex++)
            {
                using var page = document.GetPage(pageIndex);
                // An explicit pixel width wins. Otherwise the page width is scaled by the dpi
                // clamped to 36–2400. For an 816-wide page at 300 dpi: 816 × 300 / 96 = 2550.
                var width = settings.PdfPixelWidth > 0
                    ? settings.PdfPixelWidth
                    : (int)Math.Round(page.Size.Width * Math.Clamp(settings.PdfDpi, 36, 2400) / 96.0);
                // Height keeps the page aspect ratio. A 2550-wide raster of an 816 × 1056 page is
                // 3300 high.
                var height = (int)Math.Round((double)width * page.Size.Height / page.Size.Width);
                // Each side is limited to 32768 pixels and the area to 160 million. The long cast
                // keeps the product from overflowing int.
                if (width < 1 || height < 1 || width > 32_768 || height > 32_768 ||
                    (long)width * height > 160_000_000)
                {
                    throw new IOException("PDF 栅格化尺寸过大，请降低 DPI 或指定像素宽度。");
                }
                // With an explicit width, density is the effective dpi. 1000 pixels across 816
                // units gives 1000 × 96 / 816 ≈ 117.6.
                var density = settings.PdfPixelWidth > 0
                    ? width * 96.0 / page.Size.Width
                    : Math.Clamp(settings.PdfDpi, 36, 2400);
                // When the compatibility rasterizer supplies geometry for this page, its width,
                // height and dpi replace the computed ones.
                if (compatibilityRasterizer?.TryGetGeometry(pageIndex, settings, out var rasterGeometry) == true)
                {
                    width = rasterGeometry.Width;
                    height = rasterGeometry.Height;
                    density = rasterGeometry.Dpi;
                }
                var image = await RenderPdfPage(page, pageIndex, width, height, settings, compatibilityRasterizer);
                image.Density = new Density(density);
                collection.Add(image);
            }
            return collection;
        }
        catch { collection.Dispose(); throw; }
    }

    /// <summary>
    /// This is the streaming form of ReadPdf. Pages are rendered one at a time as the caller
    /// iterates, and each yielded image belongs to the caller.
    /// </summary>
    public static async IAsyncEnumerable<MagickImage> EnumeratePdfPages(
        string path, EncodeSettings settings)
    {
        var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
        var document = await Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(file);
        // Only documents of 1 to 10000 pages are accepted. FrameMode.First then narrows the run to
        // the first page.
        if (document.PageCount == 0 || document.PageCount > 10_000)
            throw new IOException("PDF page count is outside the 1–10000 streaming budget.");
        var pageCount = settings.Frames == FrameMode.First ? 1u : document.PageCount;
        // The rasterizer is disposed when enumeration completes or the enumerator is disposed
        // early.
        using var compatibilityRasterizer = CompatibilityPdfRasterizer.TryOpen(path);
        for (uint pageIndex = 0; pageIndex < pageCount; pageIndex++)
        {
            using var page = document.GetPage(pageIndex);
            var width = settings.PdfPixelWidth > 0
                ? settings.PdfPixelWidth
                : (int)Math.Round(page.Size.Width * Math.Clamp(settings.PdfDpi, 36, 2400) / 96.0);
            // Height and the size budget follow the same rules as ReadPdf.
            var height = (int)Math.Round((double)width * page.Size.Height / page.Size.Width);
            if (width < 1 || height < 1 || width > 32_768 || height > 32_768 ||
                (long)width * height > 160_000_000)
            {
                throw new IOException("PDF raster dimensions exceed the per-page budget.");
            }
            var density = settings.PdfPixelWidth > 0
                ? width * 96.0 / page.Size.Width
                : Math.Clamp(settings.PdfDpi, 36, 2400);
            if (compatibilityRasterizer?.TryGetGeometry(pageIndex, settings, out var rasterGeometry) == true)
            {
                width = rasterGeometry.Width;
                height = rasterGeometry.Height;
                density = rasterGeometry.Dpi;
            }
            var image = await RenderPdfPage(page, pageIndex, width, height, settings, compatibilityRasterizer);
            image.Density = new Density(density);
            yield return image;
        }
    }

    private static async Task<MagickImage> RenderPdfPage(
        Windows.Data.Pdf.PdfPage page, uint index, int width, int height,
        EncodeSettings settings, CompatibilityPdfRasterizer? rasterizer)
    {
        // The compatibility rasterizer gets the first chance. The Windows renderer is used only
        // when it is absent, declines, or returns null.
        if (rasterizer?.TryRender(index, width, height, settings, out var compatibilityPage) == true && compatibilityPage is not null)
            return compatibilityPage;
        using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
        // Renders at the exact target size onto an opaque white background, so transparent page
        // areas come out white.
        await page.RenderToStreamAsync(stream, new Windows.Data.Pdf.PdfPageRenderOptions
        {
            DestinationWidth = (uint)width,
            DestinationHeight = (uint)height,
            BackgroundColor = new Windows.UI.Color { A = 255, R = 255, G = 255, B = 255 }
        });
        using var imageStream = stream.AsStreamForRead();
        // The rendered stream is encoded image data, which MagickImage decodes here.
        return new MagickImage(imageStream);
    }

    /// <summary>
    /// Runs the action synchronously on a new thread that requests a single-threaded apartment. The
    /// request's result is ignored, and the caller blocks until the thread ends.
    /// </summary>
    private static T OnSta<T>(Func<T> action)
    {
        T result = default!;
        Exception? failure = null;
        var thread = new Thread(() =>
        {
            try { result = action(); }
            catch (Exception ex) { failure = ex; }
        });
        thread.TrySetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        // A failure captured on the worker thread is rethrown on the caller, keeping its original
        // stack trace.
        if (failure is not null)
            ExceptionDispatchInfo.Capture(failure).Throw();
        return result;
    }

    /// <summary>
    /// Decodes the first frame of a file with WPF imaging and returns it re-encoded as PNG bytes in
    /// the source pixel format.
    /// </summary>
    public static byte[] ReadWic(string path)
    {
        return OnSta(() =>
        {
            var source = System.Windows.Media.Imaging.BitmapDecoder.Create(
                new Uri(path),
                System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
                System.Windows.Media.Imaging.BitmapCacheOption.OnLoad).Frames[0];
            // Rows are rounded up to whole bytes. A 10-pixel row at 1 bit per pixel needs (10 + 7)
            // / 8 = 2 bytes. The checked context covers the multiply and the add.
            var stride = checked(source.PixelWidth * source.Format.BitsPerPixel + 7) / 8;
            var pixels = new byte[checked(stride * source.PixelHeight)];
            source.CopyPixels(pixels, stride, 0);
            // The pixels are rebuilt into a fresh bitmap with the same format and palette. A dpi
            // that is zero or negative becomes 96.
            var compacted = System.Windows.Media.Imaging.BitmapSource.Create(
                source.PixelWidth, source.PixelHeight,
                source.DpiX > 0 ? source.DpiX : 96, source.DpiY > 0 ? source.DpiY : 96,
                source.Format, source.Palette, pixels, stride);
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(compacted));
            using var output = new MemoryStream();
            encoder.Save(output);
            return output.ToArray();
        });
    }

    /// <summary>
    /// Replaces the image's pixels with those from a Windows decoder, after checking that both
    /// decoders agree on dimensions.
    /// </summary>
    public static void ReadCompatiblePixels(string path, IMagickImage<byte> image, int frameIndex, bool jpeg = false)
    {
        byte[] bgra;
        // Non-CMYK JPEGs go through GDI+. All other inputs, including CMYK JPEGs, go through WPF
        // at the given frame index.
        if (jpeg && image.ColorSpace != ColorSpace.CMYK)
        {
            using var bitmap = new System.Drawing.Bitmap(path);
            if (bitmap.Width != image.Width || bitmap.Height != image.Height)
                throw new IOException("JPEG decoder dimensions disagree.");
            var rectangle = new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height);
            // Locking as 32bpp ARGB exposes the pixels in memory as B, G, R, A bytes, the order
            // imported below.
            var locked = bitmap.LockBits(
                rectangle,
                System.Drawing.Imaging.ImageLockMode.ReadOnly,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try
            {
                bgra = new byte[checked(bitmap.Width * bitmap.Height * 4)];
                // Rows are copied one at a time through Stride, so the packed array does not
                // depend on the locked row layout.
                for (var y = 0; y < bitmap.Height; y++)
                    Marshal.Copy(
                        IntPtr.Add(locked.Scan0, y * locked.Stride),
                        bgra,
                        y * bitmap.Width * 4,
                        bitmap.Width * 4);
            }
            finally
            {
                bitmap.UnlockBits(locked);
            }
        }
        else
        {
            bgra = OnSta(() =>
            {
                using var input = File.OpenRead(path);
                var source = System.Windows.Media.Imaging.BitmapDecoder.Create(
                    input,
                    System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
                    System.Windows.Media.Imaging.BitmapCacheOption.OnLoad).Frames[frameIndex];
                if (source.PixelWidth != image.Width || source.PixelHeight != image.Height)
                    throw new IOException("Windows decoder dimensions disagree.");
                // Converts whatever format the decoder produced to Bgra32, so both branches yield
                // the same byte order.
                var converted = new System.Windows.Media.Imaging.FormatConvertedBitmap(
                    source, System.Windows.Media.PixelFormats.Bgra32, null, 0);
                var stride = checked(source.PixelWidth * 4);
                var pixels = new byte[checked(stride * source.PixelHeight)];
                converted.CopyPixels(pixels, stride, 0);
                return pixels;
            });
        }
        // The original alpha state is saved first, because importing BGRA data adds an alpha
        // channel.
        var hasAlpha = image.HasAlpha;
        // CMYK and Gray images are switched to sRGB so the imported BGRA channels land on matching
        // channels.
        if (image.ColorSpace is ColorSpace.CMYK or ColorSpace.Gray)
            image.ColorSpace = ColorSpace.sRGB;
        image.ImportPixels(bgra, new PixelImportSettings(
            image.Width, image.Height, StorageType.Char, PixelMapping.BGRA));
        // An image that had no alpha has the channel added by the import turned off again.
        if (!hasAlpha)
            image.Alpha(AlphaOption.Off);
    }

    /// <summary>
    /// Writes JPEG XR through WPF's WMP encoder, using PNG bytes from ImageMagick as the hand-off
    /// format.
    /// </summary>
    public static void WriteJxr(string path, IMagickImage<byte> image, EncodeSettings settings)
    {
        var png = image.ToByteArray(MagickFormat.Png);
        OnSta(() =>
        {
            using var input = new MemoryStream(png);
            var source = System.Windows.Media.Imaging.BitmapDecoder.Create(
                input, System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
                System.Windows.Media.Imaging.BitmapCacheOption.OnLoad).Frames[0];
            var encoder = new System.Windows.Media.Imaging.WmpBitmapEncoder
            {
                ImageQualityLevel = Math.Clamp(settings.Quality, 1, 100) / 100f,
                Lossless = settings.Lossless
            };
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(source));
            using var output = File.Create(path);
            encoder.Save(output);
            // The return value exists only because OnSta takes a Func.
            return true;
        });
    }

    public static void WriteMetafile(string path, IMagickImage<byte> image, bool wmf,
        MetafileMode mode = MetafileMode.Auto)
    {
        if (!Enum.IsDefined(mode))
            throw new ArgumentException("Unknown metafile mode.");
        // Auto resolves to placeable WMF for WMF output and to plain EMF otherwise. An explicit
        // mode must then agree with the wmf flag.
        if (mode == MetafileMode.Auto)
            mode = wmf ? MetafileMode.PlaceableWmf : MetafileMode.Emf;
        var outputIsWmf = mode is MetafileMode.Wmf or MetafileMode.PlaceableWmf;
        if (wmf != outputIsWmf)
            throw new ArgumentException("Metafile subtype and output format disagree.");
        // Emf, Wmf and PlaceableWmf all record EMF-only data. WMF output is converted from that
        // recording later.
        var emfType = mode switch
        {
            MetafileMode.EmfPlus => System.Drawing.Imaging.EmfType.EmfPlusOnly,
            MetafileMode.EmfPlusDual => System.Drawing.Imaging.EmfType.EmfPlusDual,
            _ => System.Drawing.Imaging.EmfType.EmfOnly
        };
        var bytes = image.ToByteArray(MagickFormat.Png);
        var width = (int)image.Width;
        var height = (int)image.Height;
        // The 30000-pixel cap keeps width and height within the signed 16-bit fields of the
        // placeable header.
        if (width > 30_000 || height > 30_000)
            throw new IOException("图元文件尺寸应不超过 30000 像素。");
        OnSta(() =>
        {
            using var input = new MemoryStream(bytes);
            using var source = new System.Drawing.Bitmap(input);
            // A 1×1 bitmap supplies the reference device context that the metafile is recorded
            // against.
            using var reference = new System.Drawing.Bitmap(1, 1);
            using var graphics = System.Drawing.Graphics.FromImage(reference);
            var hdc = graphics.GetHdc();
            try
            {
                using Stream output = wmf ? new MemoryStream() : File.Create(path);
                using var metafile = new System.Drawing.Imaging.Metafile(
                    output, hdc, new System.Drawing.Rectangle(0, 0, width, height),
                    System.Drawing.Imaging.MetafileFrameUnit.Pixel, emfType);
                using (var metaGraphics = System.Drawing.Graphics.FromImage(metafile))
                {
                    metaGraphics.DrawImage(source, new System.Drawing.Rectangle(
                        0, 0, width, height));
                }
                // For EMF, leaving here disposes the metafile and then the stream, which completes
                // the file.
                if (!wmf)
                    return true;

                var handle = metafile.GetHenhmetafile();
                try
                {
                    // The first call, with a null buffer, returns the needed size. The second call
                    // fills the buffer. Zero from either call means failure.
                    var size = GetWinMetaFileBits(handle, 0, null, 8, hdc); // MM_ANISOTROPIC
                    if (size == 0)
                        throw new IOException("无法创建 WMF 数据。");
                    var raw = new byte[size];
                    if (GetWinMetaFileBits(handle, size, raw, 8, hdc) == 0)
                        throw new IOException("WMF 编码失败。");
                    using var wmfOutput = File.Create(path);
                    using var writer = new BinaryWriter(wmfOutput);
                    // A placeable header comes before the WMF data. It holds the key, a zero
                    // handle, a bounding box of 0,0 to width,height, 96 units per inch, a reserved
                    // zero and a checksum. BinaryWriter writes little-endian, as the format
                    // expects.
                    if (mode == MetafileMode.PlaceableWmf)
                    {
                        writer.Write(0x9AC6CDD7u);
                        writer.Write((ushort)0);
                        writer.Write((short)0);
                        writer.Write((short)0);
                        writer.Write((short)width);
                        writer.Write((short)height);
                        writer.Write((ushort)96);
                        writer.Write(0u);
                        // The checksum is the XOR of the header's first ten 16-bit words. The key
                        // is split low word first, matching its little-endian layout.
                        var words = new ushort[]
                        {
                            0xCDD7, 0x9AC6, 0, 0, 0,
                            (ushort)width, (ushort)height, 96, 0, 0
                        };
                        ushort checksum = 0;
                        foreach (var word in words)
                            checksum ^= word;
                        writer.Write(checksum);
                    }
                    writer.Write(raw);
                }
                finally
                {
                    // Deletes the EMF handle obtained from GetHenhmetafile, whether or not
                    // conversion succeeded.
                    DeleteEnhMetaFile(handle);
                }
            }
            finally
            {
                // The reference device context is released even when recording or conversion
                // throws.
                graphics.ReleaseHdc(hdc);
            }
            return true;
        });
    }

    /// <summary>
    /// Converts an enhanced metafile handle to Windows-format metafile bits using the given mapping
    /// mode and reference device context.
    /// </summary>
    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern uint GetWinMetaFileBits(IntPtr emf, uint size, byte[]? buffer, int mapMode, IntPtr reference);

    /// <summary>
    /// Frees an enhanced metafile handle.
    /// </summary>
    [DllImport("gdi32.dll")]
    private static extern bool DeleteEnhMetaFile(IntPtr handle);
}
