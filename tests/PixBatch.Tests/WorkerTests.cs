/*
 * Runs the out-of-process worker end to end. Each test builds a request through Run, which the
 * shared WorkerClient sends to the worker assembly, and then checks the response or the files it
 * names. Inputs are synthetic two-color images, so expected sizes and colors can be worked out
 * exactly.
 */
using ImageMagick;
using PixBatch.Contracts;
using PixBatch.Core;
using Xunit;

namespace PixBatch.Tests;

public class WorkerTests
{
    /// <summary>
    /// One client is shared by every test and targets the worker assembly beside the test binaries.
    /// </summary>
    static readonly WorkerClient Worker = new(Path.Combine(AppContext.BaseDirectory, "PixBatch.Worker.dll"));

    /// <summary>
    /// Each call gets a fresh temporary stage directory, null settings become default instances,
    /// and previews are capped at 100 pixels.
    /// </summary>
    internal static Task<WorkerResponse> Run(Operation operation, string[] inputs, EncodeSettings encoding = null, EffectSettings effects = null) =>
        Worker.RunAsync(new WorkerRequest { Operation = operation, Inputs = inputs, StageDirectory = Directory.CreateTempSubdirectory().FullName,
            Encoding = encoding ?? new(), Effects = effects ?? new(), PreviewSize = 100 });

    // White left half, blue right half.
    internal static string Input(string extension)
    {
        // A new temporary directory per call keeps inputs apart, and the extension picks the
        // written format.
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "in." + extension);
        using var image = new MagickImage(MagickColors.Blue, 200, 120);
        image.Draw(new ImageMagick.Drawing.Drawables().FillColor(MagickColors.White).Rectangle(0, 0, 99, 119));
        image.Write(path);
        return path;
    }

    [Fact]
    public async Task CapabilitiesListTheWritableFormats()
    {
        var response = await Run(Operation.Capabilities, []);
        Assert.True(response.Success, response.Error);
        // Single fails on a missing or repeated key, so each format must appear exactly once.
        foreach (var format in new[] { "jpeg", "png", "webp", "tiff", "gif", "bmp", "ico" })
            Assert.True(response.Capabilities.Single(c => c.Key == format).CanWrite, format);
    }

    [Theory]
    [InlineData("png", "Png")]
    [InlineData("jpg", "Jpeg")]
    public async Task ProbeReadsFormatAndSize(string extension, string format)
    {
        var probe = (await Run(Operation.Probe, [Input(extension)])).Probe;
        Assert.Equal((format, 200, 120, 1), (probe.Format, probe.Width, probe.Height, probe.Frames));
    }

    [Fact]
    public async Task PreviewWritesAScaledPngAndProbesTheSource()
    {
        var input = Input("png");
        // With the source rewritten as 16-bit PNG, a BitDepth of 16 shows the probe read the
        // source, not the preview.
        using (var source = new MagickImage(input)) source.Write(input, MagickFormat.Png48);
        var response = await Run(Operation.Preview, [input]);
        using var preview = new MagickImage(response.PreviewPath);
        // Fitting 200x120 into 100 scales by 0.5, giving 100x60.
        Assert.Equal((MagickFormat.Png, 100u, 60u, 200, 16), (preview.Format, preview.Width, preview.Height, response.Probe.Width, response.Probe.BitDepth));
    }

    [Theory]
    [InlineData(BehaviorProfile.PixBatch04, "jpeg")]
    [InlineData(BehaviorProfile.Pixillion13_02, "gif")]
    public async Task ConvertAppliesResizeFilterAndText(BehaviorProfile behavior, string format)
    {
        var effects = new EffectSettings { Behavior = behavior, Resize = ResizeMode.Percentage, Percentage = 150, Filters = [new() { Type = FilterPreset.Negative }],
            WatermarkText = "PixBatch", FontSize = 30, TextColor = "#ff0000", TextAnchor = Anchor.TopLeft };
        var artifact = (await Run(Operation.Convert, [Input("png")], new() { Format = format }, effects)).Artifacts.Single();
        using var result = new MagickImage(artifact.Path);
        using var pixels = result.GetPixels();
        // 150 percent of 200x120 is 300x180.
        Assert.Equal((300u, 180u), (result.Width, result.Height));
        // Row 170 lies below the text. Negating turns the white half black and the blue half
        // yellow, with full red.
        Assert.True(pixels.GetPixel(50, 170).ToColor()!.R < 30 && pixels.GetPixel(250, 170).ToColor()!.R > 225, "negated halves");
        // The top-left 120x40 block must hold a strongly red watermark pixel.
        Assert.Contains(Enumerable.Range(0, 40).SelectMany(y => Enumerable.Range(0, 120).Select(x => pixels.GetPixel(x, y).ToColor()!)), c => c.R > c.G + 60);
    }

    [Fact]
    public async Task EmptyInputListAnswersWithItsError()
    {
        var response = await Run(Operation.Convert, []);
        Assert.False(response.Success);
        Assert.Equal("没有输入文件。", response.Error);
    }
}
