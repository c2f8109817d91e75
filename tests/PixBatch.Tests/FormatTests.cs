/*
 * Checks encoders and multi-input output through the worker: document formats, ASCII text, frame
 * handling for animations, header bytes of special formats, palette transparency, and Combine
 * through the batch runner. Animation writes a three-frame GIF in red, lime and blue. Transparent
 * clears a 10x10 corner. Artifacts runs one operation and returns its outputs after asserting
 * success.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text.Json;
using ImageMagick;
using PdfSharp.Pdf.IO;
using PixBatch.Contracts;
using Xunit;

namespace PixBatch.Tests;

public class FormatTests
{
    /// <summary>
    /// Frame order matters here, since frame i of the animation is Colors[i].
    /// </summary>
    static readonly MagickColor[] Colors = [MagickColors.Red, MagickColors.Lime, MagickColors.Blue];

    static string Animation()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "in.gif");
        using var frames = new MagickImageCollection();
        foreach (var color in Colors) frames.Add(new MagickImage(color, 50, 40) { AnimationDelay = 20 });
        frames.Write(path);
        return path;
    }

    // WorkerTests' input with a transparent corner (a palette image with alpha).
    static string Transparent()
    {
        var path = WorkerTests.Input("png");
        using var image = new MagickImage(path);
        using var corner = new MagickImage(MagickColors.Transparent, 10, 10);
        // The alpha channel must exist before the Copy composite, which then replaces the top-left
        // 10x10 pixels, alpha included, with transparency.
        image.Alpha(AlphaOption.Set);
        image.Composite(corner, CompositeOperator.Copy);
        image.Write(path);
        return path;
    }

    static async Task<List<StagedArtifact>> Artifacts(string input, EncodeSettings encoding, Operation operation = Operation.Convert)
    {
        var response = await WorkerTests.Run(operation, [input], encoding);
        Assert.True(response.Success, response.Error);
        return response.Artifacts;
    }

    [Theory]
    [InlineData("docx")]
    [InlineData("html5")]
    [InlineData("svg", SvgMode.Embed)]
    [InlineData("svg", SvgMode.Outline)]
    [InlineData("svg", SvgMode.Color)]
    [InlineData("txt", SvgMode.Color, AsciiCharacterSet.AllPrintable, AsciiDetail.Medium)]
    [InlineData("txt", SvgMode.Color, AsciiCharacterSet.Simplified, AsciiDetail.High)]
    [InlineData("txt", SvgMode.Color, AsciiCharacterSet.Custom, AsciiDetail.High)]
    public async Task DocumentsShowTheImage(string format, SvgMode svg = SvgMode.Color, AsciiCharacterSet set = default, AsciiDetail detail = default)
    {
        var encoding = new EncodeSettings { Format = format, SvgMode = svg, AsciiCharacterSet = set, AsciiDetail = detail, AsciiWidth = 40, AsciiCharacters = "@#+-. " };
        // Text output goes through Operation.Ascii; every other format goes through Convert.
        var output = (await Artifacts(WorkerTests.Input("png"), encoding, format == "txt" ? Operation.Ascii : Operation.Convert)).Single().Path;
        if (format == "txt")
        {
            var lines = File.ReadAllLines(output);
            // 40 columns over the 200-pixel width give 5 pixels per column, so columns 0 to 19
            // cover the white left half. Over 13 lines, that half must be all blanks and the blue
            // half must hold no spaces.
            Assert.Equal((13, 40), (lines.Length, lines[0].Length));
            Assert.All(lines, line => Assert.True(line[..20].Trim().Length == 0 && !line[20..].Contains(' '), line));
            return;
        }
        if (format == "html5") Assert.Contains("image-001.png", File.ReadAllText(Path.Combine(output, "index.html")));
        using var zip = format == "docx" ? ZipFile.OpenRead(output) : null;
        // docx is a zip holding the picture at word/media/image1.png; html5 is a folder whose
        // index.html refers to image-001.png.
        using var image = format == "docx" ? new MagickImage(zip.GetEntry("word/media/image1.png")!.Open())
            : new MagickImage(format == "html5" ? Path.Combine(output, "image-001.png") : output);
        using var pixels = image.GetPixels();
        Assert.Equal((200u, 120u), (image.Width, image.Height));
        // The first seven hex characters drop alpha; the blue half reads black only in SVG outline
        // mode.
        Assert.Equal("#FFFFFF", pixels.GetPixel(50, 60).ToColor()!.ToHexString()[..7]);
        Assert.Equal(svg == SvgMode.Outline ? "#000000" : "#0000FF", pixels.GetPixel(150, 60).ToColor()!.ToHexString()[..7]);
    }

    /// <summary>
    /// Preserve keeps all three frames in one file, Split gives one file per frame, and First keeps
    /// only the red frame.
    /// </summary>
    [Theory]
    [InlineData("gif", FrameMode.Preserve, 1, 3)]
    [InlineData("gif", FrameMode.Split, 3, 1)]
    [InlineData("tiff", FrameMode.Preserve, 1, 3)]
    [InlineData("tiff", FrameMode.First, 1, 1)]
    [InlineData("apng", FrameMode.Preserve, 1, 3)]
    public async Task AnimationsKeepSplitOrDropTheirFrames(string format, FrameMode frames, int files, int framesPerFile)
    {
        var outputs = await Artifacts(Animation(), new() { Format = format, Frames = frames });
        Assert.Equal(files, outputs.Count);
        for (int i = 0; i < files; i++)
        {
            // The worker re-encodes each output to multi-frame TIFF so every format is read back
            // the same way; output i must start with frame i's colour.
            var decoded = (await Artifacts(outputs[i].Path, new() { Format = "tiff", Frames = FrameMode.Preserve })).Single();
            using var images = new MagickImageCollection(decoded.Path);
            Assert.Equal(Colors.Skip(i).Take(framesPerFile).Select(c => c.ToHexString()), images.Select(image => image.GetPixels().GetPixel(40, 30).ToColor()!.ToHexString()[..7]));
        }
    }

    /// <summary>
    /// The regex runs on the hex of the first 32 bytes, two characters per byte. So .{8} skips 4
    /// bytes, and .{52} after the 2-byte start skips 26, testing the two bytes at offset 28. Width
    /// is the size after reading back to PNG, 16 for the icons. The red-channel check expects white
    /// at a quarter of the width and blue at three quarters.
    /// </summary>
    [Theory]
    [InlineData("""{"format":"iff","iffVariant":"Maya"}""", "^464F5234.{8}43494D47", 200)]
    [InlineData("""{"format":"iff","iffVariant":"Ilbm"}""", "^464F524D.{8}494C424D", 200)]
    [InlineData("""{"format":"pbm","pnm":"P1"}""", "^5031", 200)]
    [InlineData("""{"format":"pgm","pnm":"P2"}""", "^5032", 200)]
    [InlineData("""{"format":"pnm","pnm":"P3"}""", "^5033", 200)]
    [InlineData("""{"format":"pnm","pnm":"P4"}""", "^5034", 200)]
    [InlineData("""{"format":"pnm","pnm":"P5"}""", "^5035", 200)]
    [InlineData("""{"format":"ppm","pnm":"P6"}""", "^5036", 200)]
    [InlineData("""{"format":"bmp","bmp":{"pixelFormat":"Indexed1"}}""", "^424D.{52}0100", 200)]
    [InlineData("""{"format":"bmp","bmp":{"pixelFormat":"Rgb565"}}""", "^424D.{52}1000", 200)]
    [InlineData("""{"format":"bmp","bmp":{"pixelFormat":"Rgba32"}}""", "^424D.{52}2000", 200)]
    [InlineData("""{"format":"ico","iconSizes":[16,32,48]}""", "^000001000300", 16)]
    [InlineData("""{"format":"ico","iconEntries":[{"size":16,"bitsPerPixel":4},{"size":48,"bitsPerPixel":32,"payload":"Png"}]}""", "^0000010002001010100001000400", 16)]
    [InlineData("""{"format":"psd"}""", "^38425053", 200)]
    [InlineData("""{"format":"tga"}""", "^00", 200)]
    [InlineData("""{"format":"pcx"}""", "^0A05", 200)]
    [InlineData("""{"format":"ras"}""", "^59A66A95", 200)]
    [InlineData("""{"format":"wbmp"}""", "^0000814878", 200)]
    [InlineData("""{"format":"jp2"}""", "^0000000C6A502020", 200)]
    [InlineData("""{"format":"avif"}""", "^.{8}6674797061766966", 200)]
    [InlineData("""{"format":"eps"}""", "^252150532D41646F6265", 200)]
    public async Task SpecialFormatsWriteTheirVariantAndReadBack(string settings, string header, int width)
    {
        var output = (await Artifacts(Transparent(), JsonSerializer.Deserialize<EncodeSettings>(settings, Protocol.Json))).Single().Path;
        Assert.Matches(header, Convert.ToHexString(File.ReadAllBytes(output)[..32]));
        using var image = new MagickImage((await Artifacts(output, new() { Format = "png" })).Single().Path);
        using var pixels = image.GetPixels();
        Assert.Equal(width, (int)image.Width);
        Assert.True(pixels.GetPixel(width / 4, (int)image.Height / 2).ToColor()!.R > 200 && pixels.GetPixel(width * 3 / 4, (int)image.Height / 2).ToColor()!.R < 60);
    }

    [Fact]
    public async Task APalettePngKeepsItsTransparency()
    {
        // A 16-colour palette must still keep the transparent corner at alpha 0 and the content
        // opaque.
        var output = (await Artifacts(Transparent(), new() { Format = "png", Png = new() { ColorMode = PngColorMode.Palette, PaletteColors = 16 } })).Single().Path;
        using var image = new MagickImage(output);
        using var pixels = image.GetPixels();
        Assert.Equal((0, 255), (pixels.GetPixel(5, 5).ToColor()!.A, pixels.GetPixel(50, 60).ToColor()!.A));
    }

    [Theory]
    [InlineData("gif")]
    [InlineData("tiff")]
    [InlineData("pdf")]
    [InlineData("apng")]
    [InlineData("docx")]
    [InlineData("html5")]
    [InlineData("jpeg")]
    public async Task CombineKeepsTheFirstFrameOfEachInput(string format)
    {
        // There are three inputs: the PNG, the three-frame GIF and a JPEG; the first input also
        // serves as the conversion source.
        string dir = Directory.CreateTempSubdirectory().FullName, first = WorkerTests.Input("png");
        // Only html5 gets per-item effects, a negative on the first item.
        var outcome = await BatchRunnerTests.Runner.ConvertAsync(first, new() { Format = format }, new(), new() { Folder = dir, FileName = "album" }, default, Operation.Combine,
            items: [first, Animation(), WorkerTests.Input("jpg")], itemEffects: format == "html5" ? [new() { Filters = [new() { Type = FilterPreset.Negative }] }, new(), new()] : null);
        // JPEG cannot hold several images, so Combine fails with a fixed message.
        if (format == "jpeg") { Assert.Equal((false, "当前输出格式不能合并多张图片。"), (outcome.Success, outcome.Error)); return; }
        Assert.True(outcome.Success, outcome.Error);
        string path = outcome.Files.Single();
        using var zip = format == "docx" ? ZipFile.OpenRead(path) : null;
        using var images = format is "gif" or "tiff" ? new MagickImageCollection(path) : null;
        // Three pages, frames or pictures means one per input, so the animation adds only its
        // first frame; for apng the count is the big-endian 32-bit value at byte 41.
        Assert.Equal(3, format switch
        {
            "html5" => Directory.GetFiles(path, "image-*.png").Length,
            "docx" => zip.Entries.Count(e => e.FullName.StartsWith("word/media/")),
            "pdf" => PdfReader.Open(path, PdfDocumentOpenMode.Import).PageCount,
            "apng" => (int)BinaryPrimitives.ReadUInt32BigEndian(File.ReadAllBytes(path).AsSpan(41)),
            _ => images.Count,
        });
        // The negative on the first item turns its white point at (50,60) nearly black.
        if (format == "html5") Assert.True(new MagickImage(Path.Combine(path, "image-001.png")).GetPixels().GetPixel(50, 60).ToColor()!.R < 30);
    }
}
