/*
 * Renders one PDF page to a MagickImage by interpreting a narrow set of content-stream operators
 * with System.Drawing, and refuses any page outside that set so the caller can use another
 * renderer. TryOpen loads the document with PdfSharp in import mode. TryGetGeometry derives the
 * pixel size and a user-space-to-pixel affine from the inherited MediaBox, CropBox and Rotate
 * entries plus the encode settings. TryRender repeats that check, rejects further page features,
 * then runs a Painter over the operators. The Painter keeps a state stack paired with GDI+ saves,
 * caches fonts and images, and hands image compositing to an external helper process through
 * ImageBridge. Refusals are raised as NotSupportedException and turned into false or null results
 * by CanFallback.
 */
using System.Buffers.Binary;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Text;
using ImageMagick;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
using PixBatch.Contracts;

namespace PixBatch.Worker;

/// <summary>
/// Holds one open PdfDocument for the lifetime of the instance; Dispose releases it, so geometry
/// and render calls must come before disposal.
/// </summary>
internal sealed class CompatibilityPdfRasterizer : IDisposable
{
    private readonly PdfDocument _document;

    private CompatibilityPdfRasterizer(PdfDocument document)
    {
        _document = document;
    }

    /// <summary>
    /// Returns null rather than throwing for files over 32,000,000 bytes, encrypted documents and
    /// every exception CanFallback accepts; resource failures such as out-of-memory still propagate
    /// to the caller.
    /// </summary>
    internal static CompatibilityPdfRasterizer? TryOpen(string path)
    {
        PdfDocument? document = null;
        try
        {
            // The size check runs before parsing, so oversized files are refused without being
            // read.
            if (new FileInfo(path).Length > 32_000_000)
            {
                return null;
            }

            document = PdfReader.Open(path, PdfDocumentOpenMode.Import);
            if (document.SecuritySettings.IsEncrypted)
            {
                return null;
            }

            CompatibilityPdfRasterizer result = new(document);
            // Clearing the local transfers ownership to the new instance; the finally block then
            // disposes the document only on the early-return and exception paths.
            document = null;
            return result;
        }
        catch (Exception ex) when (CanFallback(ex))
        {
            return null;
        }
        finally
        {
            document?.Dispose();
        }
    }

    /// <summary>
    /// Width and Height are output pixels after rotation, Dpi is the effective resolution, and
    /// Matrix maps PDF user space to those pixels.
    /// </summary>
    internal readonly record struct PageGeometry(
        int Width,
        int Height,
        double Dpi,
        Affine Matrix);

    /// <summary>
    /// Returns false for an out-of-range index, odd boxes, non-quarter rotations, oversized output
    /// or any fallback-eligible exception, leaving geometry at its default.
    /// </summary>
    internal bool TryGetGeometry(
        uint index,
        EncodeSettings settings,
        out PageGeometry geometry)
    {
        geometry = default;
        if (index >= _document.PageCount)
        {
            return false;
        }

        try
        {
            PdfPage page = _document.Pages[(int)index];
            // MediaBox may sit on an ancestor page-tree node, so it is looked up through the
            // /Parent chain; a missing box throws, and the catch turns that into false.
            PdfRectangle media = Inherited(page, "/MediaBox")
                ?.Elements.GetRectangle("/MediaBox") ?? throw Unsupported();
            PdfDictionary? cropObject = Inherited(page, "/CropBox");
            // Without a CropBox the crop equals the media box.
            PdfRectangle crop = cropObject is null
                ? media
                : cropObject.Elements.GetRectangle("/CropBox");
            // Rejects non-finite coordinates or any above 32,768 in magnitude, empty boxes, a crop
            // extending past the media box, and any /UserUnit other than 1.
            if (new double[] { media.X1, media.Y1, media.X2, media.Y2,
                    crop.X1, crop.Y1, crop.X2, crop.Y2 }
                .Any(value => !double.IsFinite(value) ||
                    Math.Abs(value) > 32_768) ||
                media.Width <= 0 || media.Height <= 0 ||
                crop.Width <= 0 || crop.Height <= 0 ||
                crop.X1 < media.X1 || crop.Y1 < media.Y1 ||
                crop.X2 > media.X2 || crop.Y2 > media.Y2 ||
                (page.Elements.ContainsKey("/UserUnit") &&
                    page.Elements.GetReal("/UserUnit") != 1))
            {
                return false;
            }

            // The double modulo normalises negative and large values into 0..359: -90 gives -90,
            // then 270; 450 gives 90.
            int rotation = (Inherited(page, "/Rotate")
                ?.Elements.GetInteger("/Rotate") ?? 0) % 360;
            rotation = (rotation + 360) % 360;
            if (rotation % 90 != 0)
            {
                return false;
            }

            // With a pixel width the scale fits the unrotated crop width, e.g. 1200 px over a 600
            // pt crop gives 2. Otherwise the DPI, clamped to 36..2400, is divided by 72: 144 dpi
            // on a 612 by 792 crop gives scale 2 and 1224 by 1584 pixels.
            double scale = settings.PdfPixelWidth > 0
                ? settings.PdfPixelWidth / crop.Width
                : Math.Clamp(settings.PdfDpi, 36, 2400) / 72.0;
            int actualWidth = settings.PdfPixelWidth > 0
                ? settings.PdfPixelWidth
                : checked((int)Math.Round(crop.Width * scale));
            // Height follows from width by the crop aspect ratio, so both modes keep proportions:
            // 1224 * 792 / 612 = 1584. The checked cast makes oversized results throw
            // OverflowException, which falls back.
            int actualHeight = checked((int)Math.Round(
                actualWidth * crop.Height / crop.Width));
            // Quarter and three-quarter turns swap the output dimensions.
            int width = rotation % 180 == 0 ? actualWidth : actualHeight;
            int height = rotation % 180 == 0 ? actualHeight : actualWidth;
            // Each side must be 1..32,768 pixels and the area at most 32,000,000 pixels.
            if (width <= 0 || height <= 0 || width > 32_768 ||
                height > 32_768 || (long)width * height > 32_000_000)
            {
                return false;
            }

            // The offset pair per rotation moves the rotated crop box onto the pixel origin. At
            // rotation 0 the matrix is (s, 0, 0, -s, -X1*s, Y2*s), so a point (px, py) maps to
            // (s*(px - X1), s*(Y2 - py)): the crop's top-left corner lands at (0, 0) and y grows
            // downward.
            double radians = rotation * Math.PI / 180;
            double sin = Math.Sin(radians), cos = Math.Cos(radians);
            (double x, double y) = rotation switch
            {
                90 => (-crop.Y1, -crop.X1),
                180 => (crop.X2, -crop.Y1),
                270 => (crop.Y2, crop.X2),
                _ => (-crop.X1, crop.Y2)
            };
            Affine matrix = new(
                scale * cos, scale * sin, scale * sin, -scale * cos,
                x * scale, y * scale);
            geometry = new(width, height, scale * 72, matrix);
            return true;
        }
        catch (Exception ex) when (CanFallback(ex))
        {
            return false;
        }
    }

    /// <summary>
    /// Rendering uses the geometry recomputed from settings; on success the caller owns the
    /// returned image, on false it is null.
    /// </summary>
    internal bool TryRender(
        uint index,
        int width,
        int height,
        EncodeSettings settings,
        out MagickImage? image)
    {
        image = null;
        if (!TryGetGeometry(index, settings, out PageGeometry geometry))
        {
            return false;
        }

        try
        {
            PdfPage page = _document.Pages[(int)index];
            // Pages with a transparency group, any annotations, or DefaultRGB/DefaultGray
            // colour-space overrides are refused before any drawing.
            if (page.Elements.ContainsKey("/Group") ||
                (page.Elements.GetArray("/Annots")?.Elements.Count ?? 0) != 0 ||
                (Resources(page)?.Elements.GetDictionary("/ColorSpace") is
                    { } colorSpaces &&
                (colorSpaces.Elements.ContainsKey("/DefaultRGB") ||
                    colorSpaces.Elements.ContainsKey("/DefaultGray"))))
            {
                return false;
            }
            using Painter painter = new(
                page, geometry.Width, geometry.Height, geometry.Matrix);
            // Render finishes the whole page before the out value is set, so a failure mid-page
            // never yields a partial image.
            image = painter.Render();
            return true;
        }
        catch (Exception ex) when (CanFallback(ex))
        {
            // Clears the out value so a false result always comes with null.
            image?.Dispose();
            image = null;
            return false;
        }
    }

    public void Dispose() => _document.Dispose();

    /// <summary>
    /// Walks up the /Parent chain and returns the first dictionary that holds the key, or null when
    /// the chain ends. A parent that does not resolve to a dictionary, or a chain deeper than 64
    /// levels (for example a cycle), throws Unsupported.
    /// </summary>
    private static PdfDictionary? Inherited(PdfDictionary dictionary, string name)
    {
        for (int depth = 0; depth < 64; depth++)
        {
            if (dictionary.Elements.ContainsKey(name))
            {
                return dictionary;
            }
            PdfItem? parent = dictionary.Elements["/Parent"];
            if (parent is null)
            {
                return null;
            }
            dictionary = Resolve(parent) as PdfDictionary ??
                throw Unsupported();
        }
        throw Unsupported();
    }

    /// <summary>
    /// Resources are inheritable like MediaBox, so the same walk finds them on an ancestor.
    /// </summary>
    private static PdfDictionary? Resources(PdfPage page) =>
        Inherited(page, "/Resources")?.Elements.GetDictionary("/Resources");

    /// <summary>
    /// Checks the exception and every inner exception, so a memory failure wrapped in another type
    /// is still treated as a resource failure and is never swallowed as a fallback.
    /// </summary>
    internal static bool IsResourceFailure(Exception error)
    {
        for (Exception? current = error; current is not null;
            current = current.InnerException)
        {
            if (current is OutOfMemoryException or StackOverflowException or
                AccessViolationException ||
                current.HResult is unchecked((int)0x8007000E)
                or unchecked((int)0xC0000017))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Only the listed exception types fall back, and never when IsResourceFailure matches. For
    /// example, an ExternalException wrapping an OutOfMemoryException propagates instead of
    /// returning false.
    /// </summary>
    private static bool CanFallback(Exception error) =>
        !IsResourceFailure(error) &&
        error is NotSupportedException or NotImplementedException or
        FormatException or PdfReaderException or InvalidOperationException or
        InvalidCastException or ArgumentException or OverflowException or
        System.Runtime.InteropServices.ExternalException;

    /// <summary>
    /// Every refusal in this class uses this one exception type, which CanFallback accepts.
    /// </summary>
    private static NotSupportedException Unsupported() =>
        new("PDF page is outside the verified outline raster contract.");

    /// <summary>
    /// Two-dimensional affine transform in row-vector form, matrix [A B 0; C D 0; E F 1], the same
    /// element order as the PDF cm operator and a System.Drawing Matrix.
    /// </summary>
    internal readonly record struct Affine(
        double A, double B, double C, double D, double E, double F)
    {
        internal static Affine Identity => new(1, 0, 0, 1, 0, 0);

        /// <summary>
        /// Composes so this transform applies first and after second. Example: scale
        /// (2,0,0,2,0,0).Then(translate 1,0,0,1,10,0) gives (2,0,0,2,10,0), so (1,1) maps to
        /// (12,2).
        /// </summary>
        internal Affine Then(Affine after) => new(
            A * after.A + B * after.C,
            A * after.B + B * after.D,
            C * after.A + D * after.C,
            C * after.B + D * after.D,
            E * after.A + F * after.C + after.E,
            E * after.B + F * after.D + after.F);

        /// <summary>
        /// Narrows to float for GDI+; the returned Matrix must be disposed by the caller.
        /// </summary>
        internal Matrix DrawingMatrix() => new(
            (float)A, (float)B, (float)C, (float)D, (float)E, (float)F);
    }

    /// <summary>
    /// Immutable snapshot of graphics and text state, so `with` copies can be pushed by q and
    /// restored by Q. X and Y are the text line origin in user space, and Advance is the horizontal
    /// distance drawn along the current line.
    /// </summary>
    private sealed record State(
        Color Fill,
        Color Stroke,
        double LineWidth,
        string? Font,
        double FontSize,
        double Leading,
        double CharacterSpacing,
        double WordSpacing,
        double X,
        double Y,
        double Advance,
        Affine Transform);

    /// <summary>
    /// Accepts only a Type0 font with Identity-H encoding, exactly one CIDFontType2 descendant, an
    /// identity CID-to-glyph map and an embedded FontFile2, so two-byte codes in a string are glyph
    /// indices directly. Widths are per-glyph advances in units of 1/1000 of the font size.
    /// </summary>
    private sealed class Font : IDisposable
    {
        internal readonly PdfOutlineFont Face;
        internal readonly double DefaultWidth;
        internal readonly Dictionary<uint, double> Widths = new();

        internal Font(PdfDictionary root)
        {
            if (root.Elements.GetName("/Subtype") != "/Type0" ||
                root.Elements.GetName("/Encoding") != "/Identity-H")
            {
                throw Unsupported();
            }
            PdfArray? descendants = root.Elements.GetArray("/DescendantFonts");
            if (descendants is null || descendants.Elements.Count != 1)
            {
                throw Unsupported();
            }
            PdfDictionary descendant = descendants.Elements.GetDictionary(0) ??
                throw Unsupported();
            if (descendant.Elements.GetName("/Subtype") != "/CIDFontType2" ||
                (descendant.Elements.ContainsKey("/CIDToGIDMap") &&
                    descendant.Elements.GetName("/CIDToGIDMap") != "/Identity"))
            {
                throw Unsupported();
            }
            PdfDictionary descriptor = descendant.Elements.GetDictionary("/FontDescriptor") ??
                throw Unsupported();
            int flags = descriptor.Elements.GetInteger("/Flags");
            // A set 0x00040000 flag or any /FontMatrix entry makes the font unsupported.
            if ((flags & 0x00040000) != 0 ||
                root.Elements.ContainsKey("/FontMatrix") ||
                descendant.Elements.ContainsKey("/FontMatrix"))
            {
                throw Unsupported();
            }
            PdfDictionary.PdfStream file =
                descriptor.Elements.GetDictionary("/FontFile2")?.Stream ??
                throw Unsupported();
            // The decoded font program bytes are validated before widths are read and the face is
            // built.
            byte[] bytes = file.UnfilteredValue;
            ValidateTrueType(bytes);
            // Without /DW the default advance is 1000, one full font size.
            DefaultWidth = descendant.Elements.ContainsKey("/DW")
                ? PdfNumber(descendant.Elements["/DW"] ?? throw Unsupported())
                : 1000;
            if (!double.IsFinite(DefaultWidth) || Math.Abs(DefaultWidth) > 10000)
            {
                throw Unsupported();
            }
            // /W mixes two forms: `c [w1 w2 ...]` gives consecutive glyphs from c, and `c1 c2 w`
            // gives one width to the range. Example: [3 [500 600] 10 12 250] sets 3 to 500, 4 to
            // 600, and 10, 11 and 12 to 250.
            PdfArray? widths = descendant.Elements.GetArray("/W");
            if (widths is not null)
            {
                if (widths.Elements.Count > 131_072)
                {
                    throw Unsupported();
                }
                int index = 0;
                while (index < widths.Elements.Count)
                {
                    double first = PdfNumber(widths.Elements[index++]);
                    // The start code must be an integer in 0..65535 followed by at least one more
                    // element.
                    if (first < 0 || first > 65535 ||
                        Math.Truncate(first) != first || index >= widths.Elements.Count)
                    {
                        throw Unsupported();
                    }
                    PdfItem next = Resolve(widths.Elements[index++]);
                    if (next is PdfArray array)
                    {
                        // Keeps the last glyph of an array run at or below 65535.
                        if (first + array.Elements.Count > 65536)
                        {
                            throw Unsupported();
                        }
                        for (int i = 0; i < array.Elements.Count; i++)
                        {
                            Set((uint)first + (uint)i, PdfNumber(array.Elements[i]));
                        }
                    }
                    else
                    {
                        double last = PdfNumber(next);
                        // The range end must be an integer between the start and 65535, and a
                        // width must follow it.
                        if (last < first || last > 65535 ||
                            Math.Truncate(last) != last || index >= widths.Elements.Count)
                        {
                            throw Unsupported();
                        }
                        double width = PdfNumber(widths.Elements[index++]);
                        // Because last is at most 65535, the unsigned counter cannot wrap, so the
                        // loop always ends.
                        for (uint glyph = (uint)first; glyph <= (uint)last; glyph++)
                        {
                            Set(glyph, width);
                        }
                    }
                }
            }
            Face = new PdfOutlineFont(bytes);
        }

        /// <summary>
        /// Rejects non-finite widths or widths beyond ±10000. A glyph listed twice in /W also
        /// throws, because TryAdd fails on a duplicate key.
        /// </summary>
        private void Set(uint glyph, double width)
        {
            if (!double.IsFinite(width) || Math.Abs(width) > 10000 ||
                !Widths.TryAdd(glyph, width))
            {
                throw Unsupported();
            }
        }

        public void Dispose() => Face.Dispose();

        /// <summary>
        /// Checks only the sfnt table directory: a 12-byte header with the TrueType outline version
        /// tag and a table count, followed by 16-byte records of tag, checksum, offset and length.
        /// </summary>
        private static void ValidateTrueType(byte[] bytes)
        {
            if (bytes.Length < 12 || bytes.Length > 16_777_216 ||
                BinaryPrimitives.ReadUInt32BigEndian(bytes) != 0x00010000)
            {
                throw Unsupported();
            }
            ushort tableCount = BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(4));
            // The count must be 1..256 and the directory must fit in the file: 10 tables need at
            // least 12 + 160 = 172 bytes.
            if (tableCount is < 1 or > 256 ||
                12 + tableCount * 16 > bytes.Length)
            {
                throw Unsupported();
            }
            HashSet<string> names = new(StringComparer.Ordinal);
            for (int index = 0; index < tableCount; index++)
            {
                Span<byte> record = bytes.AsSpan(12 + index * 16, 16);
                string name = Encoding.ASCII.GetString(record[..4]);
                uint offset = BinaryPrimitives.ReadUInt32BigEndian(record[8..]);
                uint length = BinaryPrimitives.ReadUInt32BigEndian(record[12..]);
                // Each table must lie within the file (computed in 64 bits so the sum cannot
                // overflow), and no tag may repeat.
                if ((ulong)offset + length > (ulong)bytes.Length ||
                    !names.Add(name))
                {
                    throw Unsupported();
                }
            }
            // Requires the tables for plain glyph outlines and metrics, and refuses variation,
            // colour and bitmap-glyph tables.
            if (new[] { "glyf", "loca", "head", "hhea", "hmtx", "maxp" }
                    .Any(name => !names.Contains(name)) ||
                new[] { "fvar", "gvar", "COLR", "CPAL", "SVG ", "CBDT",
                    "CBLC", "sbix" }.Any(names.Contains))
            {
                throw Unsupported();
            }
        }
    }

    /// <summary>
    /// Draws one page into an ARGB bitmap. The GDI+ transform is kept equal to the current
    /// transform followed by the page matrix. Each q pushes the PDF state together with a GDI+
    /// save, so Q restores both the transform and the clip. All fonts, the path, the graphics and
    /// the bitmap are released in Dispose.
    /// </summary>
    private sealed class Painter : IDisposable
    {
        private readonly PdfPage _page;
        private readonly Bitmap _bitmap;
        private readonly Graphics _graphics;
        private readonly Dictionary<string, Font> _fonts = new();
        private readonly Dictionary<string, RasterImage> _images = new();
        /// <summary>
        /// Each entry pairs a state snapshot with the GDI+ state from the same q, so the two always
        /// restore together.
        /// </summary>
        private readonly Stack<(State State, GraphicsState Graphics)> _stack = new();
        private readonly Affine _pageMatrix;
        /// <summary>
        /// Initial state follows PDF defaults: black fill and stroke, line width 1, identity
        /// transform.
        /// </summary>
        private State _state = new(Color.Black, Color.Black, 1, null,
            0, 0, 0, 0, 0, 0, 0, Affine.Identity);
        /// <summary>
        /// Path under construction in user space. It is replaced by NewPath after each painting or
        /// n operator.
        /// </summary>
        private GraphicsPath _path = new();
        /// <summary>
        /// Current point and subpath start. They are null whenever no path is open, which l, c and
        /// cm rely on.
        /// </summary>
        private PointF? _current;
        private PointF? _start;
        private bool _text;
        /// <summary>
        /// Null when no clip is pending; true means even-odd and false means nonzero winding. The
        /// clip is applied when the path is next ended by NewPath.
        /// </summary>
        private bool? _pendingClip;
        /// <summary>
        /// Per-page counters for glyphs, path segments and distinct image pixels; each throws
        /// Unsupported once past its limit.
        /// </summary>
        private int _glyphs;
        private int _segments;
        private long _imagePixels;

        /// <summary>
        /// Starts from a white, anti-aliased canvas already transformed by the page matrix. If
        /// setup fails, everything created so far is disposed before rethrowing.
        /// </summary>
        internal Painter(PdfPage page, int width, int height, Affine pageMatrix)
        {
            _page = page;
            _pageMatrix = pageMatrix;
            _bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            Graphics? graphics = null;
            try
            {
                graphics = Graphics.FromImage(_bitmap);
                graphics.Clear(Color.White);
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.TextRenderingHint = TextRenderingHint.AntiAlias;
                using Matrix matrix = pageMatrix.DrawingMatrix();
                graphics.Transform = matrix;
                _graphics = graphics;
            }
            catch
            {
                graphics?.Dispose();
                _bitmap.Dispose();
                _path.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Bounds the page before parsing: at most 256 content streams and 4,000,000 decoded bytes
        /// in total. It then allows at most 100,000 parsed objects, each of which must be an
        /// operator.
        /// </summary>
        internal MagickImage Render()
        {
            if (_page.Contents.Elements.Count > 256)
            {
                throw Unsupported();
            }
            long contentBytes = 0;
            for (int index = 0; index < _page.Contents.Elements.Count; index++)
            {
                if (Resolve(_page.Contents.Elements[index]) is not PdfDictionary stream)
                {
                    throw Unsupported();
                }
                contentBytes += stream.Stream?.UnfilteredValue.Length ?? 0;
                if (contentBytes > 4_000_000)
                {
                    throw Unsupported();
                }
            }
            CSequence content;
            try
            {
                // A NullReferenceException from the content parser is turned into a refusal so
                // that it falls back.
                content = ContentReader.ReadContent(_page);
            }
            catch (NullReferenceException)
            {
                throw Unsupported();
            }
            if (content.Count > 100_000)
            {
                throw Unsupported();
            }
            // Pattern and other unsupported commands intentionally fail the whole page;
            // a partial draw would turn fallback failure into bad opaque pixels.
            foreach (CObject item in content)
            {
                if (item is not COperator command)
                {
                    throw Unsupported();
                }
                Execute(command);
            }
            // An open text object, an unbalanced q or an unused clip at the end refuses the page
            // rather than returning a partly defined result.
            if (_text || _stack.Count != 0 || _pendingClip is not null)
            {
                throw Unsupported();
            }
            using MemoryStream png = new();
            // The bitmap reaches Magick.NET as an encoded PNG in memory.
            _bitmap.Save(png, ImageFormat.Png);
            png.Position = 0;
            return new MagickImage(png);
        }

        /// <summary>
        /// Every operator checks its operand count exactly. N accepts only numeric operands that
        /// are finite and within ±1,000,000, and Point reads two consecutive operands as x and y.
        /// </summary>
        private void Execute(COperator command)
        {
            CSequence args = command.Operands;
            double N(int index)
            {
                if (index >= args.Count)
                {
                    throw Unsupported();
                }
                return Finite(Number(args[index]));
            }
            void Count(int count)
            {
                if (args.Count != count)
                {
                    throw Unsupported();
                }
            }
            PointF Point(int index) => new((float)N(index), (float)N(index + 1));

            string op = command.OpCode.Name;
            // Between BT and ET only text operators are accepted; any path, colour or state
            // operator there refuses the page.
            if (_text && op is not ("ET" or "Tf" or "Tm" or "Td" or "TD" or
                "TL" or "T*" or "Tj" or "TJ" or "Tc" or "Tw" or "Tz" or "Ts" or
                "Tr" or "\"" or "'"))
            {
                throw Unsupported();
            }

            switch (op)
            {
                case "q":
                    Count(0);
                    // Nesting is capped at 64, and saving while a clip is still pending is
                    // refused.
                    if (_stack.Count >= 64 || _pendingClip is not null)
                    {
                        throw Unsupported();
                    }
                    _stack.Push((_state, _graphics.Save()));
                    break;
                case "Q":
                    Count(0);
                    if (_pendingClip is not null || !_stack.TryPop(out var saved))
                    {
                        throw Unsupported();
                    }
                    _state = saved.State;
                    _graphics.Restore(saved.Graphics);
                    break;
                case "cm":
                    Count(6);
                    if (_current is not null || _pendingClip is not null)
                    {
                        throw Unsupported();
                    }
                    // PDF cm premultiplies: the new transform is the operand matrix followed by
                    // the current one. Results above 1,000,000 or a near-zero determinant are
                    // refused, and cm is refused while a path is open.
                    Affine matrix = new Affine(
                        N(0), N(1), N(2), N(3), N(4), N(5))
                        .Then(_state.Transform);
                    if (new[] { matrix.A, matrix.B, matrix.C, matrix.D,
                        matrix.E, matrix.F }.Any(v => !double.IsFinite(v) ||
                        Math.Abs(v) > 1_000_000) ||
                        Math.Abs(matrix.A * matrix.D - matrix.B * matrix.C)
                        < 0.000_000_000_001)
                    {
                        throw Unsupported();
                    }
                    _state = _state with { Transform = matrix };
                    SetTransform();
                    break;
                case "W":
                case "W*":
                    Count(0);
                    // W needs a non-empty path and may be given once per path; the clip applies
                    // only after the following painting operator.
                    if (_pendingClip is not null || _path.PointCount == 0)
                    {
                        throw Unsupported();
                    }
                    _pendingClip = op == "W*";
                    break;
                case "rg":
                case "RG":
                {
                    Count(3);
                    // Components must be in 0..1 and are scaled with ceiling: 0.5 gives 127.5,
                    // which becomes 128.
                    Color color = Color.FromArgb(Byte(N(0)),
                        Byte(N(1)), Byte(N(2)));
                    _state = op == "rg"
                        ? _state with { Fill = color }
                        : _state with { Stroke = color };
                    break;
                }
                case "g":
                case "G":
                {
                    Count(1);
                    int gray = Byte(N(0));
                    Color color = Color.FromArgb(gray, gray, gray);
                    _state = op == "g"
                        ? _state with { Fill = color }
                        : _state with { Stroke = color };
                    break;
                }
                case "w":
                    Count(1);
                    double width = N(0);
                    if (width <= 0 || width > 2048)
                    {
                        throw Unsupported();
                    }
                    _state = _state with { LineWidth = width };
                    break;
                case "m":
                    Count(2);
                    // Starting a new figure keeps earlier subpaths of the same path separate.
                    _path.StartFigure();
                    _start = _current = Point(0);
                    break;
                case "l":
                {
                    Count(2);
                    PointF next = Point(0);
                    _path.AddLine(_current ?? throw Unsupported(), next);
                    _current = next;
                    AddSegments(1);
                    break;
                }
                case "c":
                {
                    Count(6);
                    // Operands are two control points and then the end point, so Point(4) is the
                    // new current point.
                    PointF next = Point(4);
                    _path.AddBezier(_current ?? throw Unsupported(),
                        Point(0), Point(2), next);
                    _current = next;
                    AddSegments(1);
                    break;
                }
                case "re":
                    Count(4);
                    // Only positive width and height are accepted; the current point becomes the
                    // rectangle's corner (x, y).
                    if (N(2) <= 0 || N(3) <= 0)
                    {
                        throw Unsupported();
                    }
                    _path.AddRectangle(new RectangleF(
                        (float)N(0), (float)N(1), (float)N(2), (float)N(3)));
                    _start = _current = Point(0);
                    AddSegments(4);
                    break;
                case "h":
                    Count(0);
                    _path.CloseFigure();
                    // Closing returns the current point to the subpath start.
                    _current = _start;
                    break;
                case "f":
                case "f*":
                case "S":
                case "s":
                case "B":
                case "B*":
                case "b":
                case "b*":
                {
                    Count(0);
                    // The s, b and b* operators close the subpath before painting. Every operator
                    // except S and s fills, the B and b forms also stroke, and a trailing '*'
                    // selects even-odd filling.
                    if (op is "s" or "b" or "b*")
                    {
                        _path.CloseFigure();
                    }
                    bool fill = op is not ("S" or "s");
                    bool stroke = op is "S" or "s" or "B" or "B*" or "b" or "b*";
                    Paint(_path, fill, stroke, evenOdd: op.EndsWith('*'));
                    NewPath();
                    break;
                }
                case "n":
                    Count(0);
                    NewPath();
                    break;
                case "Do":
                    Count(1);
                    // Images may not be drawn while a path is open, and the operand must be a
                    // name.
                    if (_current is not null || args[0] is not CName image)
                    {
                        throw Unsupported();
                    }
                    DrawImage(image.Name);
                    break;
                case "BT":
                    Count(0);
                    if (_text)
                    {
                        throw Unsupported();
                    }
                    _text = true;
                    // BT resets the line origin and advance, matching a fresh identity text
                    // matrix.
                    _state = _state with { X = 0, Y = 0, Advance = 0 };
                    break;
                case "ET":
                    Count(0);
                    if (!_text)
                    {
                        throw Unsupported();
                    }
                    _text = false;
                    break;
                case "Tf":
                    Count(2);
                    if (!_text || args[0] is not CName font)
                    {
                        throw Unsupported();
                    }
                    double size = N(1);
                    if (size < 1 || size > 2048)
                    {
                        throw Unsupported();
                    }
                    _state = _state with { Font = font.Name, FontSize = size };
                    break;
                case "Tm":
                    Count(6);
                    // Only pure translation text matrices are accepted, so text never scales,
                    // rotates or skews.
                    if (!_text || N(0) != 1 || N(1) != 0 || N(2) != 0 ||
                        N(3) != 1)
                    {
                        throw Unsupported();
                    }
                    _state = _state with { X = N(4), Y = N(5), Advance = 0 };
                    break;
                case "Td":
                case "TD":
                {
                    Count(2);
                    double tx = N(0), ty = N(1);
                    MoveTextLine(tx, ty);
                    if (op == "TD")
                    {
                        // TD also sets the leading to minus ty: TD 0 -14 gives a leading of 14.
                        _state = _state with { Leading = -ty };
                    }
                    break;
                }
                case "TL":
                    Count(1);
                    _state = _state with { Leading = N(0) };
                    break;
                case "T*":
                    Count(0);
                    // T* moves down by the leading; with a leading of 14 the line origin's Y falls
                    // by 14.
                    MoveTextLine(0, -_state.Leading);
                    break;
                case "'":
                    Count(1);
                    if (args[0] is not CString line)
                    {
                        throw Unsupported();
                    }
                    MoveTextLine(0, -_state.Leading);
                    Text(line);
                    break;
                case "Tj":
                    Count(1);
                    if (args[0] is not CString text)
                    {
                        throw Unsupported();
                    }
                    Text(text);
                    break;
                case "TJ":
                    Count(1);
                    if (!_text || args[0] is not CArray array ||
                        array.Count > 131_072)
                    {
                        throw Unsupported();
                    }
                    foreach (CObject item in array)
                    {
                        if (item is CString text2)
                        {
                            Text(text2);
                        }
                        else
                        {
                            // Numbers in a TJ array shift the pen by -n/1000 of the font size:
                            // -250 at 12 pt moves it 3 units right.
                            _state = _state with { Advance = Finite(
                                _state.Advance - Number(item) / 1000 * _state.FontSize) };
                        }
                    }
                    break;
                case "\"":
                    Count(3);
                    if (!_text || args[2] is not CString shown)
                    {
                        throw Unsupported();
                    }
                    double wordSpacing = N(0), charSpacing = N(1);
                    // The word and character spacing operands are stored only when a font has
                    // already been selected; the line move and text draw happen either way.
                    if (_state.Font is not null)
                    {
                        _state = _state with
                        {
                            WordSpacing = wordSpacing,
                            CharacterSpacing = charSpacing
                        };
                    }
                    MoveTextLine(0, -_state.Leading);
                    Text(shown);
                    break;
                case "Tc":
                    Count(1);
                    _state = _state with { CharacterSpacing = N(0) };
                    break;
                case "Tw":
                    Count(1);
                    _state = _state with { WordSpacing = N(0) };
                    break;
                case "Ts":
                case "Tr":
                    Count(1);
                    // Text rise and render mode are accepted only at their default of 0, and Tz
                    // below only at 100 percent.
                    if (N(0) != 0)
                    {
                        throw Unsupported();
                    }
                    break;
                case "Tz":
                    Count(1);
                    if (N(0) != 100)
                    {
                        throw Unsupported();
                    }
                    break;
                default:
                    throw Unsupported();
            }
        }

        /// <summary>
        /// Moves the line origin relative to the previous one and restarts the advance, which is
        /// the behaviour shared by Td, TD, T*, ' and ".
        /// </summary>
        private void MoveTextLine(double tx, double ty)
        {
            if (!_text)
            {
                throw Unsupported();
            }
            _state = _state with
            {
                X = Finite(_state.X + tx),
                Y = Finite(_state.Y + ty),
                Advance = 0
            };
        }

        /// <summary>
        /// Decodes each named image once and caches it, up to 32 names per page. Only unmasked
        /// 8-bit DeviceRGB images without Decode or Interpolate are accepted, with either no filter
        /// or FlateDecode. Each side may be at most 4096, and all distinct images together at most
        /// 16,000,000 pixels.
        /// </summary>
        private void DrawImage(string name)
        {
            if (!_images.TryGetValue(name, out RasterImage? image))
            {
                if (_images.Count >= 32)
                {
                    throw Unsupported();
                }
                PdfDictionary? xObjects =
                    Resources(_page)?.Elements.GetDictionary("/XObject");
                PdfDictionary XObject =
                    xObjects?.Elements.GetDictionary(name) ?? throw Unsupported();
                if (XObject.Elements.GetName("/Subtype") != "/Image" ||
                    XObject.Elements.GetBoolean("/ImageMask") ||
                    XObject.Elements.ContainsKey("/Mask") ||
                    XObject.Elements.ContainsKey("/SMask") ||
                    XObject.Elements.ContainsKey("/Decode") ||
                    XObject.Elements.ContainsKey("/DecodeParms") ||
                    XObject.Elements.GetBoolean("/Interpolate") ||
                    XObject.Elements.GetInteger("/BitsPerComponent") != 8)
                {
                    throw Unsupported();
                }
                int components = XObject.Elements.GetName("/ColorSpace") switch
                {
                    "/DeviceRGB" => 3,
                    _ => throw Unsupported()
                };
                PdfItem? filterItem = XObject.Elements["/Filter"];
                if (filterItem is not null &&
                    Resolve(filterItem) is not PdfName { Value: "/FlateDecode" })
                {
                    throw Unsupported();
                }
                int imageWidth = XObject.Elements.GetInteger("/Width");
                int imageHeight = XObject.Elements.GetInteger("/Height");
                if (imageWidth < 1 || imageHeight < 1 ||
                    imageWidth > 4096 || imageHeight > 4096 ||
                    (_imagePixels += (long)imageWidth * imageHeight) >
                        16_000_000)
                {
                    throw Unsupported();
                }
                byte[] source = XObject.Stream?.UnfilteredValue ??
                    throw Unsupported();
                // Decoded data must be exactly width * height * 3 bytes; any other length refuses
                // the page.
                if (source.Length != checked(imageWidth * imageHeight * components))
                {
                    throw Unsupported();
                }
                // GDI+-style rows are padded to a multiple of 4 bytes: a width of 5 gives 15 + 3 =
                // 18, masked down to 16.
                int stride = checked(imageWidth * 3 + 3) & ~3;
                byte[] bgr = new byte[checked(stride * imageHeight)];
                // Reorders each RGB triple into BGR.
                for (int y = 0; y < imageHeight; y++)
                {
                    for (int x = 0; x < imageWidth; x++)
                    {
                        int input = (y * imageWidth + x) * components;
                        int output = y * stride + x * 3;
                        bgr[output] = source[input + components - 1];
                        bgr[output + 1] = source[input +
                            (components == 3 ? 1 : 0)];
                        bgr[output + 2] = source[input];
                    }
                }
                image = new RasterImage(imageWidth, imageHeight, bgr);
                _images.Add(name, image);
            }

            // Graphics.Clip returns a region in world coordinates. It is moved into pixel
            // coordinates with the current world transform and serialised. An empty clip draws
            // nothing, and an unbounded clip is sent as zero bytes.
            Region clip = _graphics.Clip;
            try
            {
                if (clip.IsEmpty(_graphics))
                {
                    return;
                }
                byte[] clipData = [];
                if (!clip.IsInfinite(_graphics))
                {
                    using (Matrix deviceWorld = _graphics.Transform)
                    {
                        clip.Transform(deviceWorld);
                        clipData = clip.GetRegionData()?.Data ??
                            throw Unsupported();
                        if (clipData.Length > 1_048_576)
                        {
                            throw Unsupported();
                        }
                    }
                }
                // PDF images fill the unit square with their first row at the top. This matrix
                // maps pixel (0,0) to (0,1) and (width,height) to (1,0), and it is then followed
                // by the current transform and the page matrix. For example, with a 100 by 50
                // image, pixel (50,25) maps to (0.5,0.5).
                Affine unitToDevice = new Affine(1d / image.Width, 0, 0,
                    -1d / image.Height, 0, 1).Then(_state.Transform)
                    .Then(_pageMatrix);
                using Matrix worldDevice = unitToDevice.DrawingMatrix();
                // Flushing first ensures that earlier GDI+ drawing is in the bitmap before it is
                // read back.
                _graphics.Flush(FlushIntention.Sync);
                byte[] background = new byte[checked(
                    _bitmap.Width * _bitmap.Height * 4)];
                Rectangle all = new(0, 0, _bitmap.Width, _bitmap.Height);
                BitmapData input = _bitmap.LockBits(
                    all, ImageLockMode.ReadOnly,
                    PixelFormat.Format32bppArgb);
                try
                {
                    // Rows are copied one at a time because the locked stride may exceed width *
                    // 4, while the buffer sent to the helper is tightly packed.
                    for (int y = 0; y < _bitmap.Height; y++)
                    {
                        System.Runtime.InteropServices.Marshal.Copy(
                            input.Scan0 + y * input.Stride, background,
                            y * _bitmap.Width * 4, _bitmap.Width * 4);
                    }
                }
                finally
                {
                    _bitmap.UnlockBits(input);
                }
                // The helper composites the image over a copy of the canvas. If it is unavailable
                // or declines, the page is refused rather than drawn without the image.
                if (!ImageBridge.TryDraw(image.Width, image.Height,
                        _bitmap.Width, _bitmap.Height, image.Bgr, background,
                        worldDevice.Elements, clipData,
                        out byte[]? output))
                {
                    throw Unsupported();
                }
                BitmapData bits = _bitmap.LockBits(
                    all, ImageLockMode.WriteOnly,
                    PixelFormat.Format32bppArgb);
                try
                {
                    // The composited pixels replace the whole bitmap, row by row into the locked
                    // stride.
                    for (int y = 0; y < _bitmap.Height; y++)
                    {
                        System.Runtime.InteropServices.Marshal.Copy(
                            output!, y * _bitmap.Width * 4,
                            bits.Scan0 + y * bits.Stride, _bitmap.Width * 4);
                    }
                }
                finally
                {
                    _bitmap.UnlockBits(bits);
                }
            }
            finally
            {
                clip?.Dispose();
            }
        }

        /// <summary>
        /// Maps a 0..1 colour component to 0..255 by ceiling and refuses any value outside that
        /// range.
        /// </summary>
        private static int Byte(double value)
        {
            if (value is < 0 or > 1)
            {
                throw Unsupported();
            }
            return (int)Math.Ceiling(value * 255);
        }

        private sealed record RasterImage(int Width, int Height, byte[] Bgr);

        /// <summary>
        /// Requires an identity transform, a selected font and an even-length string of byte-valued
        /// characters. Each two-character pair is one glyph index. A font is loaded on first use
        /// and cached, up to 16 per page, and a font that cannot be added to the cache is disposed.
        /// </summary>
        private void Text(CString text)
        {
            if (!_text || _state.Transform != Affine.Identity ||
                _state.Font is null || _state.FontSize <= 0 ||
                text.Value.Length % 2 != 0 ||
                text.Value.Any(value => value > 255))
            {
                throw Unsupported();
            }
            if (!_fonts.TryGetValue(_state.Font, out Font? font))
            {
                if (_fonts.Count >= 16)
                {
                    throw Unsupported();
                }
                PdfDictionary? fonts =
                    Resources(_page)?.Elements.GetDictionary("/Font");
                if (fonts is null)
                {
                    throw Unsupported();
                }
                font = new(fonts.Elements.GetDictionary(_state.Font) ??
                    throw Unsupported());
                try
                {
                    _fonts.Add(_state.Font, font);
                }
                catch
                {
                    font.Dispose();
                    throw;
                }
            }
            string value = text.Value;
            for (int offset = 0; offset < value.Length; offset += 2)
            {
                if (++_glyphs > 65536)
                {
                    throw Unsupported();
                }
                // Codes are big-endian: characters 0x01 and 0x2C give glyph 300.
                uint glyph = ((uint)value[offset] << 8) | value[offset + 1];
                // The outline is requested at the text position plus the current advance. Its
                // coordinates are divided by 64 below.
                PdfOutlineFont.Segment[] segments = font.Face.GetOutline(
                    glyph, _state.FontSize,
                    _state.X + _state.Advance, _state.Y);
                AddSegments(segments.Length);
                using GraphicsPath path = new();
                double x = 0, y = 0;
                foreach (PdfOutlineFont.Segment segment in segments)
                {
                    double x1 = segment.X1 / 64, y1 = segment.Y1 / 64;
                    double x2 = segment.X2 / 64, y2 = segment.Y2 / 64;
                    double x3 = segment.X3 / 64, y3 = segment.Y3 / 64;
                    // Kind 0 starts a figure, 1 adds a line, 2 adds a quadratic curve and 3 adds a
                    // cubic curve. Quadratics become cubics with controls two thirds of the way to
                    // the quadratic control point: from (0,0) via (3,3) to (6,0), the cubic
                    // controls are (2,2) and (4,2).
                    switch (segment.Kind)
                    {
                        case 0:
                            path.StartFigure();
                            x = x1;
                            y = y1;
                            break;
                        case 1:
                            path.AddLine((float)x, (float)y,
                                (float)x1, (float)y1);
                            x = x1;
                            y = y1;
                            break;
                        case 2:
                            path.AddBezier((float)x, (float)y,
                                (float)(x + (x1 - x) * 2.0 / 3),
                                (float)(y + (y1 - y) * 2.0 / 3),
                                (float)(x2 + (x1 - x2) * 2.0 / 3),
                                (float)(y2 + (y1 - y2) * 2.0 / 3),
                                (float)x2, (float)y2);
                            x = x2;
                            y = y2;
                            break;
                        case 3:
                            path.AddBezier((float)x, (float)y,
                                (float)x1, (float)y1, (float)x2, (float)y2,
                                (float)x3, (float)y3);
                            x = x3;
                            y = y3;
                            break;
                        default:
                            throw Unsupported();
                    }
                }
                // Glyphs with no segments, such as a space, still advance the pen below.
                if (segments.Length != 0)
                {
                    Paint(path, fill: true, stroke: false, evenOdd: false);
                }
                // The advance adds the glyph width scaled to the font size, plus character
                // spacing. A width of 500 at 12 pt adds 6 plus Tc, and glyphs missing from /W use
                // the default width.
                _state = _state with
                {
                    Advance = Finite(_state.Advance +
                        font.Widths.GetValueOrDefault(glyph, font.DefaultWidth) /
                        1000 * _state.FontSize + _state.CharacterSpacing)
                };
            }
        }

        /// <summary>
        /// Fills before stroking, so a stroke draws over its own fill. Even-odd maps to GDI+
        /// Alternate fill mode and nonzero winding maps to Winding.
        /// </summary>
        private void Paint(GraphicsPath path, bool fill, bool stroke, bool evenOdd)
        {
            path.FillMode = evenOdd
                ? System.Drawing.Drawing2D.FillMode.Alternate
                : System.Drawing.Drawing2D.FillMode.Winding;
            if (fill)
            {
                using SolidBrush brush = new(_state.Fill);
                _graphics.FillPath(brush, path);
            }
            if (stroke)
            {
                using Pen pen = new(_state.Stroke,
                    (float)_state.LineWidth);
                _graphics.DrawPath(pen, path);
            }
        }

        /// <summary>
        /// Counts path and glyph segments across the page; checked arithmetic and the 500,000 cap
        /// both end in refusal.
        /// </summary>
        private void AddSegments(int count)
        {
            _segments = checked(_segments + count);
            if (_segments > 500_000)
            {
                throw Unsupported();
            }
        }

        /// <summary>
        /// Recomputes the GDI+ world transform from the current state; cm calls it after every
        /// change.
        /// </summary>
        private void SetTransform()
        {
            using Matrix matrix = _state.Transform.Then(_pageMatrix)
                .DrawingMatrix();
            _graphics.Transform = matrix;
        }

        /// <summary>
        /// A pending clip is intersected with the existing clip only here, after the path has been
        /// painted, which matches when a PDF clip takes effect. The path is then discarded and the
        /// current point cleared.
        /// </summary>
        private void NewPath()
        {
            if (_pendingClip is { } evenOdd)
            {
                _path.FillMode = evenOdd
                    ? System.Drawing.Drawing2D.FillMode.Alternate
                    : System.Drawing.Drawing2D.FillMode.Winding;
                using Region clip = new(_path);
                _graphics.SetClip(clip, CombineMode.Intersect);
                _pendingClip = null;
            }
            _path.Dispose();
            _path = new GraphicsPath();
            _start = _current = null;
        }

        /// <summary>
        /// Releases cached fonts, the path, the graphics and then the bitmap that the graphics
        /// draws on.
        /// </summary>
        public void Dispose()
        {
            foreach (Font font in _fonts.Values)
            {
                font.Dispose();
            }
            _path.Dispose();
            _graphics.Dispose();
            _bitmap.Dispose();
        }
    }

    /// <summary>
    /// Composites images in a separate helper executable next to the assembly under codecs. The
    /// helper is used only on Windows, and only when its SHA-256 hash matches the constant. The
    /// lookup is done once per process, and a null result makes every TryDraw return false.
    /// </summary>
    private static class ImageBridge
    {
        internal const string PdfImageHelperSha256 =
            "dbef75dde30f88838ca3c93fb48b2288307469253c23506219c14e04822a7aac";
        internal const string PdfImageHelperSourceSha256 =
            "c88120184da1dd0997d9f4c5f42967ab54f14c76051217e97c586f8acc9d2e1a";
        private static readonly Lazy<string?> Helper = new(FindHelper);

        private static string? FindHelper()
        {
            string path = Path.Combine(
                Path.GetDirectoryName(typeof(CompatibilityPdfRasterizer).Assembly.Location)!,
                "codecs", "PixBatch.PdfImage32.exe");
            if (!OperatingSystem.IsWindows() || !File.Exists(path))
            {
                return null;
            }
            try
            {
                // Files over 4,000,000 bytes are not hashed, and the comparison uses lowercase
                // hex.
                if (new FileInfo(path).Length > 4_000_000 ||
                    Convert.ToHexStringLower(System.Security.Cryptography.SHA256
                        .HashData(File.ReadAllBytes(path))) != PdfImageHelperSha256)
                {
                    return null;
                }
                return path;
            }
            catch (Exception ex) when (ex is FileNotFoundException or
                DirectoryNotFoundException)
            {
                return null;
            }
        }

        /// <summary>
        /// Sends a 60-byte little-endian header of nine int32 values, six float32 matrix elements
        /// at offset 36, then the image, canvas and clip bytes. It expects back a 20-byte header
        /// echoing the target size and canvas length, exactly that many pixel bytes, and then end
        /// of stream.
        /// </summary>
        internal static bool TryDraw(int sourceWidth, int sourceHeight, int targetWidth, int targetHeight,
            byte[] bgr, byte[] background, float[] matrix, byte[] clip,
            out byte[]? output)
        {
            output = null;
            string? helper = Helper.Value;
            if (helper is null)
            {
                return false;
            }
            // Refuses combined source and target areas above 32,000,000 pixels, a matrix that is
            // not six elements, and clip data over 1 MiB.
            if ((long)sourceWidth * sourceHeight + (long)targetWidth * targetHeight > 32_000_000 ||
                matrix.Length != 6 || clip.Length > 1_048_576)
            {
                return false;
            }
            System.Diagnostics.Process process;
            try
            {
                var bridgeStart = new System.Diagnostics.ProcessStartInfo(helper)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                process = System.Diagnostics.Process.Start(bridgeStart) ??
                    throw new IOException("The independent PDF image helper did not start.");
            }
            catch (System.ComponentModel.Win32Exception ex)
                when (ex.NativeErrorCode is 2 or 3)
            {
                return false;
            }
            catch (System.ComponentModel.Win32Exception ex) when
                (ex.NativeErrorCode is 8 or 14)
            {
                throw new OutOfMemoryException(
                    "Independent PDF image process allocation failed.", ex);
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                throw new IOException(
                    "The independent PDF image helper could not start.", ex);
            }
            using (process)
            {
                // Writing and reading run concurrently, so neither side blocks on a full pipe
                // while the other waits. Closing standard input marks the end of the request.
                Task write = Task.Run(async () =>
                {
                    byte[] header = new byte[60];
                    int[] values = {0x31494250, 1, sourceWidth, sourceHeight, targetWidth, targetHeight,
                        bgr.Length, background.Length, clip.Length};
                    for (int index = 0; index < values.Length; index++)
                    {
                        BinaryPrimitives.WriteInt32LittleEndian(
                            header.AsSpan(index * 4), values[index]);
                    }
                    for (int index = 0; index < 6; index++)
                    {
                        BinaryPrimitives.WriteSingleLittleEndian(
                            header.AsSpan(36 + index * 4), matrix[index]);
                    }
                    Stream input = process.StandardInput.BaseStream;
                    await input.WriteAsync(header);
                    await input.WriteAsync(bgr);
                    await input.WriteAsync(background);
                    await input.WriteAsync(clip);
                    process.StandardInput.Close();
                });
                Task<byte[]?> read = Task.Run(async () =>
                {
                    byte[] header = new byte[20];
                    Stream stream = process.StandardOutput.BaseStream;
                    // A helper that writes nothing yields null, which is an error unless the exit
                    // code is 3.
                    if (await stream.ReadAsync(header.AsMemory(0, 1)) == 0)
                    {
                        return null;
                    }
                    await stream.ReadExactlyAsync(header.AsMemory(1));
                    if (BinaryPrimitives.ReadInt32LittleEndian(header) !=
                            0x314F4250 ||
                        BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4)) != 1 ||
                        BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(8)) != targetWidth ||
                        BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(12)) != targetHeight ||
                        BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(16)) !=
                            background.Length)
                    {
                        throw new IOException("Invalid PDF image helper response.");
                    }
                    byte[] result = new byte[background.Length];
                    await stream.ReadExactlyAsync(result);
                    if (await stream.ReadAsync(new byte[1]) != 0)
                    {
                        throw new IOException("Unexpected PDF image helper trailing bytes.");
                    }
                    return result;
                });
                Task<string> errors = process.StandardError.ReadToEndAsync();
                Task exit = process.WaitForExitAsync();
                Task all = Task.WhenAll(write, read, errors, exit);
                try
                {
                    // After 20 seconds the whole process tree is killed and an IOException is
                    // raised.
                    if (!Task.WhenAny(all, Task.Delay(20000))
                        .GetAwaiter().GetResult().Equals(all))
                    {
                        process.Kill(entireProcessTree: true);
                        process.WaitForExit();
                        throw new IOException("Independent PDF image draw exceeded its deadline.");
                    }
                    // Exit code 4 is checked before the pipe tasks are awaited, so it becomes
                    // OutOfMemoryException rather than any I/O error from those tasks.
                    if (process.ExitCode == 4)
                    {
                        throw new OutOfMemoryException(
                            "Independent PDF image allocation failed.");
                    }
                    all.GetAwaiter().GetResult();
                    // Exit code 3 means the helper declined the draw, which DrawImage turns into a
                    // page refusal.
                    if (process.ExitCode == 3)
                    {
                        return false;
                    }
                    if (process.ExitCode != 0 || read.Result is null)
                    {
                        throw new IOException(
                            $"Independent PDF image helper failed: {process.ExitCode}");
                    }
                    output = read.Result;
                    return true;
                }
                finally
                {
                    // If an exception leaves the helper running, it is killed before the process
                    // is disposed.
                    if (!process.HasExited)
                    {
                        process.Kill(entireProcessTree: true);
                        process.WaitForExit();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Follows a single indirect reference; other items are returned unchanged.
    /// </summary>
    private static PdfItem Resolve(PdfItem item) =>
        item is PdfReference reference ? reference.Value : item;

    /// <summary>
    /// Content-stream operands must be integers or reals; names, strings and arrays refuse the
    /// page.
    /// </summary>
    private static double Number(CObject value) => value switch
    {
        CInteger i => i.Value,
        CReal r => r.Value,
        _ => throw Unsupported()
    };

    /// <summary>
    /// Object-level numbers may be direct or indirect, and integer or real; anything else refuses.
    /// </summary>
    private static double PdfNumber(PdfItem value) =>
        Resolve(value) switch
        {
            PdfInteger i => i.Value,
            PdfReal r => r.Value,
            PdfIntegerObject i => i.Value,
            PdfRealObject r => r.Value,
            _ => throw Unsupported()
        };

    /// <summary>
    /// Shared bound for coordinates and text positions: values must be finite and within
    /// ±1,000,000.
    /// </summary>
    private static double Finite(double value)
    {
        if (!double.IsFinite(value) || Math.Abs(value) > 1_000_000)
        {
            throw Unsupported();
        }
        return value;
    }
}
