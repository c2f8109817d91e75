/*
 * Runs one conversion per case through WorkerTests.Run with effect settings written as JSON, then
 * checks the output's size and sampled colours. The input is WorkerTests' 200x120 image, white on
 * the left and blue on the right, with a brown square drawn in. The JSON is written with single
 * quotes, which are swapped for double quotes before parsing.
 */
using System.Text.Json;
using ImageMagick;
using ImageMagick.Drawing;
using PixBatch.Contracts;
using Xunit;

namespace PixBatch.Tests;

public class EffectTests
{
    // WorkerTests' white/blue input with a brown 20x20 square at (40,50); gray: stored as grayscale.
    static string Input(bool gray = false)
    {
        var path = WorkerTests.Input("png");
        using var image = new MagickImage(path);
        image.Draw(new Drawables().FillColor(new MagickColor("#c08040")).Rectangle(40, 50, 59, 69));
        // Storing the image as grayscale lets the watermark cases check that a coloured mark still
        // comes out in colour.
        if (gray) image.ColorType = ColorType.Grayscale;
        image.Write(path);
        return path;
    }

    static async Task<MagickImage> Convert(string effects, string input = null, string format = "png")
    {
        var response = await WorkerTests.Run(Operation.Convert, [input ?? Input()], new() { Format = format },
            JsonSerializer.Deserialize<EffectSettings>(effects, Protocol.Json));
        // Single fails the test if the effects produce anything other than exactly one artifact.
        Assert.True(response.Success, response.Error);
        return new MagickImage(response.Artifacts.Single().Path);
    }

    static void AssertColor(MagickImage image, int x, int y, string expected)
    {
        // R, G and B may each differ by up to 8 from the expected colour, which absorbs resampling
        // and rounding; alpha is not checked.
        var (actual, wanted) = (image.GetPixels().GetPixel(x, y).ToColor()!, new MagickColor(expected));
        Assert.True(Math.Abs(actual.R - wanted.R) <= 8 && Math.Abs(actual.G - wanted.G) <= 8 && Math.Abs(actual.B - wanted.B) <= 8, $"{actual} at {x},{y}, expected {expected}");
    }

    /// <summary>
    /// Each case checks the size and one colour. The crop at (90,60), 20x100, is clipped to 60 rows
    /// by the 120-pixel height, and its pixel (19,0) is source (109,60), in the blue half. The 25%
    /// by 50% bottom-left crop keeps 50x60 pixels from row 60 on, so (45,5) falls in the brown
    /// square. The two profiles disagree on rotation with flip, and order decides whether the
    /// 90-degree turn comes before or after the crop.
    /// </summary>
    [Theory]
    [InlineData("{'cropX':90,'cropY':60,'cropWidth':20,'cropHeight':100}", 20, 60, 19, 0, "#0000ff")]
    [InlineData("{'behavior':'Pixillion13_02','crop':{'enabled':true,'unit':'Percent','width':25,'height':50,'anchor':'BottomLeft'}}", 50, 60, 45, 5, "#c08040")]
    [InlineData("{'cropSquare':true}", 120, 120, 119, 0, "#0000ff")]
    [InlineData("{'resize':'Fit','width':100,'height':100}", 100, 60, 90, 50, "#0000ff")]
    [InlineData("{'behavior':'Pixillion13_02','resize':'Stretch','width':50,'height':300,'upscaleSampler':'Sharp'}", 50, 300, 24, 0, "#ffffff")]
    [InlineData("{'resize':'LongSide','longSide':100,'downscaleSampler':'Sharp'}", 100, 60, 50, 0, "#0000ff")]
    [InlineData("{'resize':'SuperResolution','superResolutionScale':4}", 800, 480, 790, 470, "#0000ff")]
    [InlineData("{'rotation':90,'flipHorizontal':true}", 120, 200, 0, 0, "#ffffff")]
    [InlineData("{'behavior':'Pixillion13_02','rotation':90,'flipHorizontal':true}", 120, 200, 0, 0, "#0000ff")]
    [InlineData("{'rotation':90,'cropWidth':100,'cropHeight':50}", 50, 100, 0, 0, "#ffffff")]
    [InlineData("{'rotation':90,'cropWidth':100,'cropHeight':50,'order':['Rotation','Crop']}", 100, 50, 0, 0, "#ffffff")]
    public async Task GeometryFollowsModeProfileAndOrder(string effects, int width, int height, int x, int y, string color)
    {
        using var image = await Convert(effects.Replace('\'', '"'));
        Assert.Equal(((uint)width, (uint)height), (image.Width, image.Height));
        AssertColor(image, x, y, color);
    }

    /// <summary>
    /// Colours are checked at one white point and one blue point. A 30% negative turns white 255
    /// into 255*0.7 = 178.5, shown as #b2, and blue's zero red into 255*0.3 = 76.5, shown as #4d.
    /// At 50% white becomes #7f. A disabled filter in the list leaves white unchanged.
    /// </summary>
    [Theory]
    [InlineData("{'brightness':-50,'saturation':50}", "#bfbfbf", "#0000bf")]
    [InlineData("{'behavior':'Pixillion13_02','contrast':-50,'autoColor':true}", "#bfbfbf", "#4040bf")]
    [InlineData("{'saturation':-100}", "#ffffff", "#808080")]
    [InlineData("{'filter':'Sepia'}", "#fff4b5", "#272814")]
    [InlineData("{'filters':[{'type':'Negative','strength':50}]}", "#7f7f7f", "#80807f")]
    [InlineData("{'behavior':'Pixillion13_02','filters':[{'type':'Negative','nativeStrength':30}]}", "#b2b2b2", "#4d4db2")]
    [InlineData("{'behavior':'Pixillion13_02','filters':[{'type':'BlackAndWhite'},{'type':'Negative','enabled':false}]}", "#ffffff", "#181818")]
    [InlineData("{'behavior':'Pixillion13_02','filters':[{'type':'Amber','brightness':10}]}", "#ffd59f", "#2e179f")]
    [InlineData("{'behavior':'Pixillion13_02','filters':[{'type':'Vintage','vintage':{'bleachEnabled':false,'vignetteSize':50,'vignetteStrength':100}}]}", "#3c3c36", "#1320ab")]
    [InlineData("{'filters':[{'type':'Vintage','vintage':{'bleachEnabled':false,'vignetteSize':50,'vignetteStrength':100}}]}", "#b5b4a4", "#1726cc")]
    [InlineData("{'behavior':'Pixillion13_02','filters':[{'type':'OldPhoto','oldPhoto':{'grayscaleFilter':3,'sepiaStrength':0,'bleachStrength':0,'dustStrength':0}}]}", "#3e3e3e", "#7272e4")]
    public async Task ColourAndFilterSettingsGiveTheirColours(string effects, string white, string blue)
    {
        using var image = await Convert(effects.Replace('\'', '"'));
        AssertColor(image, 0, 0, white);
        AssertColor(image, 150, 30, blue);
    }

    /// <summary>
    /// Pairs every profile with every preset except None and AutoLevels, which this test leaves
    /// out.
    /// </summary>
    public static IEnumerable<object[]> Presets() =>
        from behavior in Enum.GetValues<BehaviorProfile>() from preset in Enum.GetValues<FilterPreset>()
        where preset is not (FilterPreset.None or FilterPreset.AutoLevels) select new object[] { behavior, preset };

    [Theory, MemberData(nameof(Presets))]
    public async Task EveryFilterPresetChangesTheImage(BehaviorProfile behavior, FilterPreset preset)
    {
        var input = Input();
        using var image = await Convert(JsonSerializer.Serialize(new EffectSettings { Behavior = behavior, Filter = preset }, Protocol.Json), input);
        using var original = new MagickImage(input);
        // The root-mean-square difference from the input must exceed 0.01.
        Assert.True(original.Compare(image, ErrorMetric.RootMeanSquared) > 0.01);
    }

    /// <summary>
    /// Each case checks the size and one colour. The border case turns 200x120 into 120x200 and
    /// adds 10 pixels on each side, giving 140x220 with green at the corner.
    /// </summary>
    [Theory]
    [InlineData("{'brick':'Rectangular'}", 200, 120, 5, 0, "#414141")]
    [InlineData("{'behavior':'Pixillion13_02','brick':'Hexagonal','brickSize':30}", 200, 120, 12, 0, "#414141")]
    [InlineData("{'pixelate':13}", 200, 120, 150, 30, "#0000ff")]
    [InlineData("{'behavior':'Pixillion13_02','noiseReduction':3}", 200, 120, 150, 30, "#0000ff")]
    [InlineData("{'oilPaint':3,'pastelColors':true}", 200, 120, 150, 30, "#4242d7")]
    [InlineData("{'deblur':'Fast','deblurAmount':100}", 200, 120, 150, 30, "#0000ff")]
    [InlineData("{'behavior':'Pixillion13_02','deblur':'Iterative','deblurAmount':100}", 200, 120, 150, 30, "#0000ff")]
    [InlineData("{'sharpen':5}", 200, 120, 150, 30, "#0000ff")]
    // The vignette rolls off towards the image's background colour (blue in WorkerTests' input).
    [InlineData("{'behavior':'Pixillion13_02','vignette':50}", 200, 120, 0, 0, "#0000ff")]
    [InlineData("{'border':10,'borderColor':'#00ff00','rotation':90}", 140, 220, 0, 0, "#00ff00")]
    public async Task DetailEffectsChangeTheImage(string effects, int width, int height, int x, int y, string color)
    {
        var input = Input();
        using var image = await Convert(effects.Replace('\'', '"'), input);
        using var original = new MagickImage(input);
        Assert.Equal(((uint)width, (uint)height), (image.Width, image.Height));
        AssertColor(image, x, y, color);
        // Compare needs equal sizes, so the difference check runs only when the width is
        // unchanged.
        if (image.Width == original.Width) Assert.True(original.Compare(image, ErrorMetric.RootMeanSquared) > 0.001);
    }

    /// <summary>
    /// Watermarks come from a 10x10 red image or from text on a coloured background. At 50% opacity
    /// the red mark over blue gives #800080. With gray set, red must still appear on an input
    /// stored as grayscale.
    /// </summary>
    [Theory]
    [InlineData("{'watermarkImage':'WM','imageScale':10,'imageAnchor':'TopLeft','imageOffsetX':5,'imageOffsetY':5}", false, 10, 10, "#ff0000")]
    [InlineData("{'behavior':'Pixillion13_02','watermarkImage':'WM','imageScale':10,'imageOpacity':50,'imageOffsetX':10,'imageOffsetY':10,'imageOffsetUnit':'Percent'}", false, 170, 95, "#800080")]
    [InlineData("{'watermarkText':'PixBatch','fontSize':30,'textAnchor':'TopLeft','textBackgroundEnabled':true,'textBackgroundColor':'#ffff00'}", false, 1, 1, "#ffff00")]
    [InlineData("{'behavior':'Pixillion13_02','watermarkText':'PixBatch','textAnchor':'TopRight','textBackgroundEnabled':true,'textBackgroundColor':'#ffff00','italic':true}", false, 198, 1, "#ffff00")]
    [InlineData("{'watermarkText':'PixBatch','textSizeDimension':'Width','textSizeUnit':'Percent','textSize':100,'textAnchor':'CenterLeft','textBackgroundEnabled':true,'textBackgroundColor':'#ffff00'}", false, 198, 40, "#ffff00")]
    [InlineData("{'behavior':'Pixillion13_02','watermarkText':'PixBatch','textAnchor':'TopLeft','textBackgroundEnabled':true,'textBackgroundColor':'#ff0000','textOpacity':100}", true, 1, 1, "#ff0000")]
    [InlineData("{'watermarkImage':'WM','imageScale':10,'imageAnchor':'Center'}", true, 100, 60, "#ff0000")]
    public async Task WatermarksLandWhereAsked(string effects, bool gray, int x, int y, string color)
    {
        var watermark = Path.Combine(Directory.CreateTempSubdirectory().FullName, "wm.png");
        using (var red = new MagickImage(MagickColors.Red, 10, 10)) red.Write(watermark);
        using var image = await Convert(effects.Replace('\'', '"').Replace("WM", watermark), Input(gray));
        AssertColor(image, x, y, color);
    }

    [Fact]
    public async Task DefaultFontHasABoldFace()
    {
        async Task<int> Ink(bool bold)
        {
            using var image = await Convert($"{{\"watermarkText\":\"PixBatch\",\"fontSize\":40,\"textColor\":\"#ff0000\",\"bold\":{(bold ? "true" : "false")}}}");
            // Counts strongly red pixels in the RGB bytes; the bold text must cover more than 1.2
            // times the regular text's ink.
            return image.GetPixels().ToByteArray(PixelMapping.RGB)!.Chunk(3).Count(p => p[0] > 200 && p[1] < 60 && p[2] < 60);
        }
        Assert.True(await Ink(true) > await Ink(false) * 1.2);
    }

    [Theory]
    [InlineData(BehaviorProfile.PixBatch04, "jpeg")]
    [InlineData(BehaviorProfile.Pixillion13_02, "png")]
    public async Task OutputDpiIsWritten(BehaviorProfile behavior, string format)
    {
        using var image = await Convert($"{{\"behavior\":\"{behavior}\",\"outputDpi\":300}}", format: format);
        // Density is converted to pixels per inch before the compare, so a file that records it in
        // another unit still matches 300, rounded to whole numbers.
        Assert.Equal(300, image.Density.ChangeUnits(DensityUnit.PixelsPerInch).X, 0);
    }
}
