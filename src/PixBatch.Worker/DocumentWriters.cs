/*
 * Writes images out as document formats: UTF-8 ASCII art, a hand-built Word package, an HTML
 * gallery and SVG. Docx builds every zip part directly as XML text and numbers each image once, so
 * its media file, relationship id and drawing ids share that index. Svg either embeds the PNG or
 * traces the pixels into one-pixel-tall runs grouped by fill colour.
 */
using System.IO.Compression;
using System.Text;
using ImageMagick;
using PixBatch.Contracts;

namespace PixBatch.Worker;

/// <summary>Text, Word, HTML and SVG outputs.</summary>
internal static class DocumentWriters
{
    /// <summary>
    /// ASCII art as UTF-8 text. The Pixillion profile measures glyphs with the pinned font helper; without that helper,
    /// and for PixBatch's own profile, glyphs are measured in the ink Magick draws for them in the selected font.
    /// </summary>
    public static void Ascii(string path, IMagickImage<byte> image, EncodeSettings settings, BehaviorProfile behavior)
        => File.WriteAllText(path, CompatibilityAscii.Generate(image, settings, behavior != BehaviorProfile.Pixillion13_02), new UTF8Encoding(false));

    /// <summary>A Word package: each image inline in its own paragraph, on its own page, at its density (96 DPI if none), shrunk to fit a Letter page's text area.</summary>
    public static void Docx(string path, MagickImageCollection images)
    {
        const string Package = "http://schemas.openxmlformats.org/", Head = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>";
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // Each part is written as UTF-8 without a byte-order mark. Disposing the writer closes the
        // entry, which matters because a zip in Create mode allows only one open entry at a time.
        void Entry(string name, string text) { using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false)); writer.Write(text); }
        Entry("[Content_Types].xml", Head + $"<Types xmlns=\"{Package}package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
            "<Default Extension=\"xml\" ContentType=\"application/xml\"/><Default Extension=\"png\" ContentType=\"image/png\"/>" +
            "<Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>");
        Entry("_rels/.rels", Head + $"<Relationships xmlns=\"{Package}package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"{Package}officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>");
        var relationships = new StringBuilder(Head + $"<Relationships xmlns=\"{Package}package/2006/relationships\">");
        var body = new StringBuilder();
        // Image i becomes word/media/image{i}.png with relationship rId{i}. The package-level rId1
        // lives in a separate .rels part, so the ids do not clash.
        for (int i = 1; i <= images.Count; i++)
        {
            var image = images[i - 1];
            using (var stream = zip.CreateEntry($"word/media/image{i}.png").Open()) stream.Write(image.ToByteArray(MagickFormat.Png));
            relationships.Append($"<Relationship Id=\"rId{i}\" Type=\"{Package}officeDocument/2006/relationships/image\" Target=\"media/image{i}.png\"/>");
            // EMU: 914400 per inch; the text area is 6.5 x 9 inches.
            var density = PdfSourceDensity.Capture(image);
            // For example, a 1200 x 800 image at 96 DPI is 11,430,000 x 7,620,000 EMU. The scale
            // is min(1, 0.52, 1.08) = 0.52, giving about 5,943,600 x 3,962,400 EMU (6.5 x 4.33
            // inches). Images that already fit keep a scale of 1.
            double cx = image.Width * 914400 / density.X, cy = image.Height * 914400 / density.Y, scale = Math.Min(1, Math.Min(5943600 / cx, 8229600 / cy));
            // Each extent is floored at 1 EMU so a tiny image never gets a zero size.
            long w = Math.Max(1, (long)(cx * scale)), h = Math.Max(1, (long)(cy * scale));
            // Every image after the first opens its run with a page break, which puts each image
            // on its own page.
            body.Append("<w:p><w:r>").Append(i > 1 ? "<w:br w:type=\"page\"/>" : "").Append($"<w:drawing><wp:inline distT=\"0\" distB=\"0\" distL=\"0\" distR=\"0\"><wp:extent cx=\"{w}\" cy=\"{h}\"/>" +
                $"<wp:docPr id=\"{i}\" name=\"Picture {i}\"/><a:graphic xmlns:a=\"{Package}drawingml/2006/main\"><a:graphicData uri=\"{Package}drawingml/2006/picture\">" +
                $"<pic:pic xmlns:pic=\"{Package}drawingml/2006/picture\"><pic:nvPicPr><pic:cNvPr id=\"{i}\" name=\"image{i}.png\"/><pic:cNvPicPr/></pic:nvPicPr>" +
                $"<pic:blipFill><a:blip r:embed=\"rId{i}\"/><a:stretch><a:fillRect/></a:stretch></pic:blipFill><pic:spPr><a:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"{w}\" cy=\"{h}\"/></a:xfrm>" +
                "<a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></pic:spPr></pic:pic></a:graphicData></a:graphic></wp:inline></w:drawing></w:r></w:p>");
        }
        Entry("word/_rels/document.xml.rels", relationships.Append("</Relationships>").ToString());
        // The section sets a Letter page (12240 x 15840 twips) with 1440-twip (one-inch) margins,
        // which yields the 6.5 x 9 inch text area used for scaling above.
        Entry("word/document.xml", Head + $"<w:document xmlns:w=\"{Package}wordprocessingml/2006/main\" xmlns:r=\"{Package}officeDocument/2006/relationships\" " +
            $"xmlns:wp=\"{Package}drawingml/2006/wordprocessingDrawing\"><w:body>{body}<w:sectPr><w:pgSz w:w=\"12240\" w:h=\"15840\"/>" +
            "<w:pgMar w:top=\"1440\" w:right=\"1440\" w:bottom=\"1440\" w:left=\"1440\" w:header=\"720\" w:footer=\"720\" w:gutter=\"0\"/></w:sectPr></w:body></w:document>");
    }

    /// <summary>The HTML5 gallery folder: index.html and one PNG per frame.</summary>
    public static void Html(string path, MagickImageCollection images, EncodeSettings settings, bool nativePixelsAsPoints)
        => HtmlSlideshowWriter.Write(path, images, settings);

    /// <summary>
    /// SVG: Embed wraps the PNG; Outline fills the pixels darker than SvgThreshold in black; Color posterizes to
    /// SvgColors colours and fills each colour's region. Regions are traced as pixel runs, one path per colour.
    /// </summary>
    public static void Svg(string path, IMagickImage<byte> image, EncodeSettings settings)
    {
        int width = (int)image.Width, height = (int)image.Height;
        // crispEdges asks renderers not to antialias, so the abutting run rectangles do not show
        // seams.
        var svg = new StringBuilder($"<svg xmlns=\"http://www.w3.org/2000/svg\" xmlns:xlink=\"http://www.w3.org/1999/xlink\" version=\"1.1\" width=\"{width}\" height=\"{height}\" viewBox=\"0 0 {width} {height}\" shape-rendering=\"crispEdges\">");
        if (settings.SvgMode == SvgMode.Embed)
            svg.Append($"<image width=\"{width}\" height=\"{height}\" xlink:href=\"data:image/png;base64,{Convert.ToBase64String(image.ToByteArray(MagickFormat.Png))}\"/>");
        else
        {
            using var source = image.Clone();
            // Tracing works on an sRGB copy, so the RGBA export gives display colour bytes and the
            // caller's image is not changed.
            source.ColorSpace = ColorSpace.sRGB;
            // Colour mode posterizes without dithering to 2 to 256 colours, which keeps runs of
            // equal colour long. Outline keeps the full palette because it only thresholds
            // luminance.
            if (settings.SvgMode == SvgMode.Color) source.Quantize(new QuantizeSettings { Colors = (uint)Math.Clamp(settings.SvgColors, 2, 256), DitherMethod = DitherMethod.No });
            byte[] pixels;
            using (var collection = source.GetPixels()) pixels = collection.ToByteArray(PixelMapping.RGBA);
            // Fill returns null for pixels with alpha below 128, and in Outline mode also for
            // pixels whose Rec. 709 luminance is at or above SvgThreshold. Otherwise it returns a
            // lowercase hex colour. For example, (40, 40, 40) has luminance 40, so it is black
            // under a threshold of 128.
            string Fill(int i) => pixels[i * 4 + 3] < 128 ? null
                : settings.SvgMode == SvgMode.Outline ? (pixels[i * 4] * 0.2126 + pixels[i * 4 + 1] * 0.7152 + pixels[i * 4 + 2] * 0.0722 < settings.SvgThreshold ? "#000000" : null)
                : $"#{pixels[i * 4]:x2}{pixels[i * 4 + 1]:x2}{pixels[i * 4 + 2]:x2}";
            var regions = new Dictionary<string, StringBuilder>();
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width;)
                {
                    // Each row is split into maximal runs of equal fill. The inner while moves x
                    // past the run, so the outer loop needs no increment, and a transparent run is
                    // consumed but not drawn.
                    int start = x; string fill = Fill(y * width + x);
                    while (++x < width && Fill(y * width + x) == fill) { }
                    if (fill is null) continue;
                    if (!regions.TryGetValue(fill, out var region)) regions[fill] = region = new StringBuilder();
                    // Each run becomes a one-pixel-tall rectangle subpath. For example, pixels 3
                    // to 7 on row 2 give M3 2h5v1h-5z.
                    region.Append($"M{start} {y}h{x - start}v1h-{x - start}z");
                }
            // Each distinct fill gets a single path element that holds all of its runs.
            foreach (var (fill, region) in regions) svg.Append($"<path fill=\"{fill}\" d=\"{region}\"/>");
        }
        File.WriteAllText(path, svg.Append("</svg>").ToString(), new UTF8Encoding(false));
    }
}
