/*
 * Tests PDF input and output through a WorkerClient pointed at PixBatch.Worker.dll in the test
 * output folder. One two-page PDF is built lazily and shared. Run sends a single request with a
 * fresh stage folder. Rasterize turns a PDF back into PNG at 72 dpi, where one pixel is one point,
 * so tests sample page positions in points.
 */
using ImageMagick;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PixBatch.Contracts;
using PixBatch.Core;
using Xunit;

namespace PixBatch.Tests;

public class PdfTests
{
    static readonly WorkerClient Worker = new(Path.Combine(AppContext.BaseDirectory, "PixBatch.Worker.dll"));
    static readonly Lazy<string> Document = new(MakePdf);

    /// <summary>
    /// Resolves every family, bold or italic request to the same DejaVu Sans file.
    /// </summary>
    sealed class DejaVu : IFontResolver
    {
        public FontResolverInfo ResolveTypeface(string family, bool bold, bool italic) => new("DejaVuSans");
        public byte[] GetFont(string face) => File.ReadAllBytes("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf");
    }

    // Page 1: 400x300 pt, red box at the top left, text (shown by the " operator), a line; no gs and no /Group, so the worker's own
    // rasterizer draws it. Page 2: 200x400 pt.
    static string MakePdf()
    {
        // The resolver is process-wide, so it is set only if none is set yet.
        GlobalFontSettings.FontResolver ??= new DejaVu();
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "in.pdf");
        using var document = new PdfDocument();
        document.Options.ColorMode = PdfColorMode.Undefined;
        foreach (var (width, height) in new[] { (400, 300), (200, 400) })
        {
            var page = document.AddPage(); page.Width = XUnit.FromPoint(width); page.Height = XUnit.FromPoint(height);
            using (var graphics = XGraphics.FromPdfPage(page))
            {
                graphics.DrawRectangle(XBrushes.Red, 10, 10, 100, 80);
                graphics.DrawString("PixBatch", new XFont("DejaVu Sans", 24), XBrushes.Black, 20, 150);
                graphics.DrawLine(new XPen(XColors.Green, 4), 0, height, width, 0);
            }
            // Page 1's content is replaced by a hand-written stream. PDF y runs upward, so 10 210
            // 100 80 re on the 300-pt page covers y 210 to 290. That is the same top-left box page
            // 2 draws at (10,10), and the line runs from the bottom-left corner to the top-right.
            if (width > 200) { page.Contents.Elements.Clear(); page.Contents.AppendContent().CreateStream(System.Text.Encoding.Latin1.GetBytes(
                "1 0 0 rg 10 210 100 80 re f 0 0 0 rg BT /F0 24 Tf 20 150 Td 0 0 (PixBatch) \" ET 0 0.502 0 RG 4 w 0 0 m 400 300 l S")); }
        }
        document.Save(path);
        return path;
    }

    static Task<WorkerResponse> Run(Operation operation, string input, EncodeSettings encoding, EffectSettings effects = null) =>
        Worker.RunAsync(new WorkerRequest { Operation = operation, Inputs = [input], StageDirectory = Directory.CreateTempSubdirectory().FullName,
            Encoding = encoding, Effects = effects ?? new() });

    static async Task<MagickImage> Rasterize(string pdf)
    {
        // At 72 dpi one pixel equals one point.
        var response = await Run(Operation.Convert, pdf, new() { Format = "png", PdfDpi = 72 });
        Assert.True(response.Success, response.Error);
        return new MagickImage(response.Artifacts[0].Path);
    }

    static IMagickColor<byte> Pixel(MagickImage image, int x, int y) => image.GetPixels().GetPixel(x, y).ToColor();

    /// <summary>
    /// Split at 144 dpi doubles both pages, 400x300 pt to 800x600 and 200x400 to 400x800. First
    /// with a 200-pixel width gives only page 1, at 200x150, with the width taking precedence over
    /// 300 dpi.
    /// </summary>
    [Theory]
    [InlineData(FrameMode.Split, 144, 0, "png", new[] { 800, 600, 400, 800 })]
    [InlineData(FrameMode.First, 300, 200, "jpeg", new[] { 200, 150 })]
    public async Task PdfInputIsProbedAndRasterizedPerPage(FrameMode frames, int dpi, int pixelWidth, string format, int[] sizes)
    {
        var probe = (await Run(Operation.Probe, Document.Value, new())).Probe;
        Assert.Equal(("PDF", 400, 300, 2), (probe.Format, probe.Width, probe.Height, probe.Frames));
        var response = await Run(Operation.Convert, Document.Value, new() { Format = format, PdfDpi = dpi, PdfPixelWidth = pixelWidth, Frames = frames });
        Assert.True(response.Success, response.Error);
        Assert.Equal(sizes, response.Artifacts.SelectMany(a => { using var page = new MagickImage(a.Path); return new[] { (int)page.Width, (int)page.Height }; }));
        using var first = new MagickImage(response.Artifacts[0].Path);
        // An eighth of each side lands in the red box at 10 to 110 by 10 to 90 pt, for example
        // (50, 37) pt on page 1.
        Assert.True(Pixel(first, (int)first.Width / 8, (int)first.Height / 8).R > 200 && Pixel(first, (int)first.Width / 8, (int)first.Height / 8).G < 60);
        // The strip from 44% to 49% of the height, a quarter of the width wide, sits just above
        // the text baseline at 150 pt, so dark pixels there mean the text was drawn.
        using var text = first.CloneArea((int)first.Width / 20, (int)first.Height * 44 / 100, first.Width / 4, first.Height / 20);
        Assert.True(text.Statistics().GetChannel(PixelChannel.Red)!.Minimum < 100);
    }

    /// <summary>
    /// With PdfRenderPages off the pages stay vector content, so the output must hold a font and no
    /// image object. A4 truncates to 595x841 and Letter is 612x792. On original paper a 90-degree
    /// turn makes the 400x300 page 300x400. Fit on A4 with 20-pt margins scales by 555/400 =
    /// 1.3875, putting the red box at x 34 to 173, so x 60 is red.
    /// </summary>
    [Theory]
    [InlineData(BehaviorProfile.PixBatch04, PdfPaper.A4, PdfScale.Fit, 0, FrameMode.First, 595, 841, 1, 60, 260)]
    [InlineData(BehaviorProfile.Pixillion13_02, PdfPaper.Letter, PdfScale.ShrinkOnly, 0, FrameMode.Preserve, 612, 792, 2, 150, 300)]
    [InlineData(BehaviorProfile.PixBatch04, PdfPaper.Original, PdfScale.Fit, 90, FrameMode.Split, 300, 400, 1, 250, 50)]
    public async Task PdfToPdfKeepsTextAndVectorsUnderTheLayout(BehaviorProfile behavior, PdfPaper paper, PdfScale scaling, int rotation, FrameMode frames,
        int pageWidth, int pageHeight, int pages, int redX, int redY)
    {
        var encoding = new EncodeSettings { Format = "pdf", PdfRenderPages = false, Frames = frames, PdfLayout = new() { Paper = paper, Scaling = scaling, MarginPoints = 20 } };
        var response = await Run(Operation.Convert, Document.Value, encoding, new() { Behavior = behavior, Rotation = rotation });
        Assert.True(response.Success, response.Error);
        Assert.Equal(frames == FrameMode.Split ? 2 : 1, response.Artifacts.Count);
        using (var output = PdfReader.Open(response.Artifacts[0].Path, PdfDocumentOpenMode.Import))
        {
            Assert.Equal((pages, pageWidth, pageHeight), (output.PageCount, (int)output.Pages[0].Width.Point, (int)output.Pages[0].Height.Point));
            var objects = output.Internals.GetAllObjects().OfType<PdfDictionary>().ToArray();
            Assert.Contains(objects, o => o.Elements.GetName("/Type") == "/Font");
            Assert.DoesNotContain(objects, o => o.Elements.GetName("/Subtype") == "/Image");
        }
        using var page = await Rasterize(response.Artifacts[0].Path);
        Assert.True(Pixel(page, redX, redY).R > 200 && Pixel(page, redX, redY).G < 60);
        // A negative filter is refused for the same vector-keeping conversion.
        var refused = await Run(Operation.Convert, Document.Value, encoding, new() { Behavior = behavior, Filters = [new() { Type = FilterPreset.Negative }] });
        Assert.False(refused.Success);
    }

    /// <summary>
    /// The 400x200 blue image has a red 100x100 top-right corner. Fit on A4 scales it by 555/400 =
    /// 1.3875 to 555x277.5, aligned top-right inside 20-pt margins. The red then spans x 436 to 575
    /// and y 20 to 159, which contains (556, 21).
    /// </summary>
    [Theory]
    [InlineData(BehaviorProfile.PixBatch04, 0, 841, 556, 21)]
    [InlineData(BehaviorProfile.Pixillion13_02, 90, 842, 550, 800)]
    public async Task ImagesBecomePdfPagesUnderTheLayout(BehaviorProfile behavior, int rotation, int pageHeight, int redX, int redY)
    {
        var source = Path.Combine(Directory.CreateTempSubdirectory().FullName, "in.png");
        using (var image = new MagickImage(MagickColors.Blue, 400, 200))
        {
            image.Draw(new ImageMagick.Drawing.Drawables().FillColor(MagickColors.Red).Rectangle(300, 0, 399, 99));
            image.Write(source);
        }
        var layout = new PdfLayoutSettings { Paper = PdfPaper.A4, Scaling = PdfScale.Fit, Alignment = Anchor.TopRight, MarginPoints = 20, ClockwiseRotation = rotation };
        var response = await Run(Operation.Convert, source, new() { Format = "pdf", Lossless = true, PdfLayout = layout }, new() { Behavior = behavior });
        Assert.True(response.Success, response.Error);
        using (var output = PdfReader.Open(response.Artifacts[0].Path, PdfDocumentOpenMode.Import))
            Assert.Equal((595, pageHeight), ((int)output.Pages[0].Width.Point, (int)output.Pages[0].Height.Point));
        using var page = await Rasterize(response.Artifacts[0].Path);
        Assert.True(Pixel(page, redX, redY).R > 200 && Pixel(page, redX, redY).B < 60);
        // (5,5) lies in the 20-pt margin, outside the image.
        Assert.Equal(255, Pixel(page, 5, 5).B);
    }

    [Fact]
    public async Task AGrayImageFillsItsLossyPdfPage()
    {
        var source = Path.Combine(Directory.CreateTempSubdirectory().FullName, "in.png");
        using (var image = new MagickImage(new MagickColor(128, 128, 128), 100, 60)) image.Write(source);
        var response = await Run(Operation.Convert, source, new() { Format = "pdf" });
        Assert.True(response.Success, response.Error);
        using var page = await Rasterize(response.Artifacts[0].Path);
        // The sample points along a line through (297,420) must all read gray 128 within 8 in red
        // and blue, so the small image is scaled up to cover them.
        Assert.All(new[] { Pixel(page, 258, 396), Pixel(page, 297, 420), Pixel(page, 337, 445) }, p => Assert.True(Math.Abs(p.R - 128) < 8 && Math.Abs(p.B - 128) < 8, p.ToString()));
    }
}
