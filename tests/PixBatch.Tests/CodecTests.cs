/*
 * Calls the worker directly through WorkerClient.RunAsync with small generated PNGs. Each request
 * gets its own stage folder, lossless quality-95 encoding and the system libheif path, and every
 * response must succeed. One theory checks that the heif, pgf and jxr codecs report that they can
 * write and survive an encode and decode round trip. The other checks super-resolution sizes and
 * alpha.
 */
using System.Runtime.InteropServices;
using ImageMagick;
using PixBatch.Contracts;
using PixBatch.Core;
using Xunit;

namespace PixBatch.Tests;

public class CodecTests
{
    static readonly WorkerClient Worker = new(Path.Combine(AppContext.BaseDirectory, "PixBatch.Worker.dll"));
    /// <summary>
    /// Multiarch libheif path for the running process architecture, aarch64 on Arm64 and x86_64
    /// otherwise; it reaches the worker as Encoding.HeifLibrary.
    /// </summary>
    static readonly string Heif = $"/usr/lib/{(RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "aarch64" : "x86_64")}-linux-gnu/libheif.so.1";

    static async Task<WorkerResponse> Run(Operation operation, string input, string format, EffectSettings effects = null)
    {
        var response = await Worker.RunAsync(new WorkerRequest { Operation = operation, Inputs = input == null ? [] : [input],
            StageDirectory = Directory.CreateTempSubdirectory().FullName, Encoding = new() { Format = format, Lossless = true, Quality = 95, HeifLibrary = Heif },
            Effects = effects ?? new() });
        // The worker's error text becomes the assertion message when a request fails.
        Assert.True(response.Success, response.Error);
        return response;
    }

    static string Png(bool alpha)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "in.png");
        // With alpha the canvas starts fully transparent, otherwise it is a gradient; in both
        // cases the right half (x 20 to 39) is then covered by an opaque gradient, so only the
        // left half differs.
        using var image = new MagickImage(alpha ? "xc:none" : "gradient:red-blue", 40, 30);
        using var right = new MagickImage("gradient:red-blue", 20, 30);
        image.Composite(right, 20, 0, CompositeOperator.Over);
        image.Write(path);
        return path;
    }

    [Theory]
    [InlineData("heif")]
    [InlineData("pgf")]
    [InlineData("jxr")]
    public async Task CodecIsWritableAndRoundTrips(string format)
    {
        Assert.True((await Run(Operation.Capabilities, null, format)).Capabilities.Single(c => c.Key == format).CanWrite);
        var source = Png(false);
        var encoded = (await Run(Operation.Convert, source, format)).Artifacts.Single().Path;
        var decoded = (await Run(Operation.Convert, encoded, "png")).Artifacts.Single().Path;
        using var original = new MagickImage(source);
        using var result = new MagickImage(decoded);
        // The decoded PNG must stay within 0.03 root-mean-square error of the source.
        Assert.True(original.Compare(result, ErrorMetric.RootMeanSquared) < 0.03);
    }

    [Theory]
    [InlineData(2, false)]
    [InlineData(4, false)]
    [InlineData(2, true)]
    [InlineData(4, true)]
    public async Task SuperResolutionScalesAndKeepsAlpha(int scale, bool alpha)
    {
        var output = (await Run(Operation.Convert, Png(alpha), "png", new() { Resize = ResizeMode.SuperResolution, SuperResolutionScale = scale })).Artifacts.Single();
        using var result = new MagickImage(output.Path);
        Assert.Equal((40u * (uint)scale, 30u * (uint)scale), (result.Width, result.Height));
        using var pixels = result.GetPixels();
        // Pixel (2,2) lies in the left half and is transparent only in the alpha case; the pixel
        // near the right edge lies in the opaque half and must stay opaque after scaling.
        Assert.Equal(alpha ? 0 : 255, pixels.GetPixel(2, 2).ToColor()!.A);
        Assert.Equal(255, pixels.GetPixel((int)result.Width - 2, 2).ToColor()!.A);
    }
}
