/*
 * Upscales an image 2x or 4x: each doubling is a Lanczos resize whose brightness is then
 * corrected, tile by tile, from an ONNX model run on the pre-resize luma, and 4x runs two
 * doublings. When affordable, alpha is resized separately beforehand and written over the Lanczos
 * alpha afterwards. The model session is created once on first use and shared.
 */
using ImageMagick;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace PixBatch.Worker;

static class SuperResolution
{
    /// <summary>
    /// Tiles cover 192 source pixels and are fed with up to 4 extra pixels on each side for edge
    /// context, but only the tile's own area is written back.
    /// </summary>
    private const int Tile = 192, Overlap = 4;
    private static readonly Lazy<InferenceSession> Session = new(() =>
    {
        var path = Path.Combine(AppContext.BaseDirectory, "models", "fsrcnn-small-x2.onnx");
        if (!File.Exists(path)) throw new IOException("The offline FSRCNN model is missing from the worker/models directory.");
        using var options = new SessionOptions { IntraOpNumThreads = 2, InterOpNumThreads = 1 };
        return new InferenceSession(path, options);
    });

    public static void Apply(IMagickImage<byte> image, int scale)
    {
        if (scale != 2 && scale != 4) throw new ArgumentException("AI upscale supports 2x or 4x.");
        // Example: 2000x2000 at 4x gives exactly 64,000,000 output pixels and passes; 4000x4000 at
        // 2x gives 64,000,000 too, while any larger total is rejected.
        if ((ulong)image.Width * image.Height * (uint)(scale * scale) > 64_000_000 ||
            (long)image.Width * scale > UInt16.MaxValue || (long)image.Height * scale > UInt16.MaxValue)
            throw new ArgumentException("AI output exceeds the 64-million-pixel limit.");
        var directAlpha = CaptureDirectAlpha(image, scale);
        Double(image); if (scale == 4) Double(image);
        if (directAlpha != null) RestoreAlpha(image, directAlpha);
    }

    private static byte[]? CaptureDirectAlpha(IMagickImage<byte> image, int scale)
    {
        // Without alpha, or when source plus output pixels exceed the resampler's limit, null is
        // returned and the Lanczos alpha is kept.
        if (!image.HasAlpha || (ulong)image.Width * image.Height * (uint)(1 + scale * scale) > CompatibilityResampler32.MaxTotalPixels) return null;
        using var native = image.Clone();
        if (!CompatibilityResampler32.TryResize(native, (int)image.Width * scale, (int)image.Height * scale)) return null;
        using var pixels = native.GetPixels();
        // One alpha byte per output pixel in row-major order, matching the y * width + x lookup in
        // RestoreAlpha.
        byte[] bytes = pixels.ToByteArray(PixelMapping.RGBA), alpha = new byte[bytes.Length / 4];
        for (var i = 0; i < alpha.Length; i++) alpha[i] = bytes[i * 4 + 3];
        return alpha;
    }

    private static void RestoreAlpha(IMagickImage<byte> image, byte[] alpha)
    {
        using var pixels = image.GetPixels();
        var index = pixels.GetChannelIndex(PixelChannel.Alpha) ?? throw new InvalidOperationException("AI output is missing the captured alpha channel.");
        var channels = (int)image.ChannelCount;
        var width = (int)image.Width;
        for (var y = 0; y < image.Height; y++)
        {
            var area = pixels.GetArea(0, y, image.Width, 1);
            // Area rows hold interleaved channels, so the alpha byte sits at the pixel offset plus
            // the channel index.
            for (var x = 0; x < width; x++) area[x * channels + index] = alpha[y * width + x];
            pixels.SetArea(0, y, image.Width, 1, area);
        }
    }

    private static void Double(IMagickImage<byte> image)
    {
        int width = (int)image.Width, height = (int)image.Height;
        using var pixels = image.GetPixels();
        var source = pixels.ToByteArray(PixelMapping.RGBA);
        var luma = new float[width * height];
        // Model input is luma in 0..1 from the unresized pixels, using 0.299/0.587/0.114 weights.
        for (var i = 0; i < luma.Length; i++) luma[i] = (0.299f * source[i*4] + 0.587f * source[i*4+1] + 0.114f * source[i*4+2]) / 255f;
        image.FilterType = FilterType.Lanczos; image.Resize((uint)width * 2, (uint)height * 2);
        using var outPixels = image.GetPixels();
        var output = outPixels.ToByteArray(PixelMapping.RGBA);
        for (var ty = 0; ty < height; ty += Tile)
        for (var tx = 0; tx < width; tx += Tile)
        {
            var x0 = Math.Max(0, tx - Overlap); var y0 = Math.Max(0, ty - Overlap);
            var x1 = Math.Min(width, tx + Tile + Overlap); var y1 = Math.Min(height, ty + Tile + Overlap);
            var w = x1 - x0; var h = y1 - y0;
            var input = new DenseTensor<float>(new[] { 1, 1, h, w });
            for (var y = 0; y < h; y++) luma.AsSpan((y0 + y) * width + x0, w).CopyTo(input.Buffer.Span.Slice(y * w, w));
            using var results = Session.Value.Run(new[] { NamedOnnxValue.CreateFromTensor("input", input) });
            var tensor = results.First().AsTensor<float>();
            // Model coordinates are relative to twice the padded tile origin, so the margin output
            // is skipped.
            for (var y = ty * 2; y < Math.Min(height, ty + Tile) * 2; y++)
            for (var x = tx * 2; x < Math.Min(width, tx + Tile) * 2; x++)
            {
                var k = (y * width * 2 + x) * 4;
                var oldLuma = 0.299f * output[k] + 0.587f * output[k + 1] + 0.114f * output[k + 2];
                // The luma difference is added equally to R, G and B. Example: model 0.5 gives
                // 127.5, Lanczos luma 120, delta 7.5, so a channel of 100 becomes 108.
                var delta = tensor[0, 0, y - y0 * 2, x - x0 * 2] * 255f - oldLuma;
                for (var c = 0; c < 3; c++) output[k + c] = (byte)Math.Clamp((int)MathF.Round(output[k + c] + delta), 0, 255);
            }
        }
        // Replaces the resized pixels with the corrected RGBA bytes; alpha stays as Lanczos
        // produced it.
        image.ImportPixels(output, new PixelImportSettings((uint)width * 2, (uint)height * 2, StorageType.Char, PixelMapping.RGBA));
    }
}
