/*
 * Resizes Magick.NET images by flattening their pixels to 8-bit BGRA bytes, resampling those bytes
 * and importing the result back at the target size. TryResizeNative checks format, size and colour
 * profile, builds a separate BGRA frame and hands it to TryResizeSharp or TryResize; only after
 * the resampled bytes are validated does it rewrite the caller's image. TryResizeSharp does its
 * own nearest-pixel mapping, and Import writes its output back. ExchangeAsync runs an external
 * helper over stdin/stdout with fixed little-endian headers under one shared deadline.
 * ResolveNativeSampler chooses the sampler code from the scale direction.
 */
using System.Buffers.Binary;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using ImageMagick;

namespace PixBatch.Worker;

internal static partial class CompatibilityResampler32
{
    internal const int ProtocolVersion = 1;
    /// <summary>
    /// Caps the source pixel count plus the target pixel count. For example, 4000x4000 into
    /// 4000x4000 is exactly 32,000,000 and passes; one more pixel is rejected.
    /// </summary>
    internal const long MaxTotalPixels = 32_000_000;
    /// <summary>
    /// One deadline for the whole helper exchange: writing, reading, draining stderr and waiting
    /// for exit.
    /// </summary>
    internal const int TimeoutMilliseconds = 20_000;
    /// <summary>
    /// Uses forward slashes; HelperPath swaps them for the platform separator.
    /// </summary>
    internal const string HelperRelativePath = "codecs/PixBatch.Resampler32.exe";
    internal const string SourceSha256 = "6f712781a78b77f6d0e3de58a2e8b3b30841c1db5aebd29cbf47efdc82d2928a";
    internal const string ExpectedHelperSha256 = "54ec67496e25345066665e35da8dc5e4b0b9d820ccef786ab816466efbf9e55c";
    /// <summary>
    /// Compared with the lowercase hex SHA-256 of an embedded colour profile in TryResizeSharp.
    /// </summary>
    internal const string LegacySrgbProfileSha256 = "480990839931430cf7830d23e5e102bcffb1dccb7471cc4513dd84ff3067d3f1";
    /// <summary>
    /// Four-character ICC tag signatures for tone curves, colorant XYZ values, chromatic
    /// adaptation, chromaticity and white point, kept in sorted order.
    /// </summary>
    private static readonly string[] NativeColorTags = { "bTRC", "bXYZ", "chad", "chrm", "gTRC", "gXYZ", "rTRC", "rXYZ", "wtpt" };
    /// <summary>
    /// Written as the first little-endian field of every request header; the reply must start with
    /// ResponseMagic or it is rejected.
    /// </summary>
    private const uint RequestMagic = 0x32524250;
    private const uint ResponseMagic = 0x324F4250;
    internal const string NativeSrgbColorSignature = "77b2a773e16698cd2b7c90a313bd2cbb275252059d0436bbee13d2e02b712732";

    internal sealed record Provenance(string SourceSha256, string HelperSha256, string HelperRelativePath, int ProtocolVersion, long MaxTotalPixels, int TimeoutMilliseconds, string NativeState, string Coverage);
    /// <summary>
    /// Resolves beside the loaded assembly, or under AppContext.BaseDirectory when the assembly
    /// location yields no directory.
    /// </summary>
    internal static string HelperPath => Path.Combine(Path.GetDirectoryName(typeof(CompatibilityResampler32).Assembly.Location) ?? AppContext.BaseDirectory, HelperRelativePath.Replace('/', Path.DirectorySeparatorChar));
    /// <summary>
    /// Bundles the constants with two fixed descriptive strings for reporting.
    /// </summary>
    internal static Provenance GetProvenance() => new(SourceSha256, ExpectedHelperSha256, HelperRelativePath, ProtocolVersion, MaxTotalPixels, TimeoutMilliseconds,
        "x86 system gdiplus.dll; HQBicubic/Default/TileFlipXY/SourceCopy/Default; BGRA8",
        "Pixillion13.02: old BEH11 full; fresh committed-size observations in recorded top25 regions; effective sampler state and watermark stage not fully established");

    /// <summary>
    /// Returns null if the helper fails to start or exits non-zero. It throws InvalidDataException
    /// on a malformed reply, EndOfStreamException on a short one and OperationCanceledException
    /// when the deadline passes.
    /// </summary>
    private static async Task<byte[]?> ExchangeAsync(string helper, byte[] input, int sourceWidth, int sourceHeight, int width, int height)
    {
        using var deadline = new CancellationTokenSource(TimeoutMilliseconds);
        var token = deadline.Token;
        using var process = new Process { StartInfo = new ProcessStartInfo(helper) { UseShellExecute=false, CreateNoWindow=true, RedirectStandardInput=true, RedirectStandardOutput=true, RedirectStandardError=true, WorkingDirectory=Path.GetDirectoryName(helper)! } };
        bool started = false;
        // Seven little-endian uint32 fields: magic, version 1, source width, source height, target
        // width, target height and payload byte count.
        var header = new byte[28];
        try
        {
            started = process.Start();
            if(!started) return null;
            BinaryPrimitives.WriteUInt32LittleEndian(header, RequestMagic); BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(4), 1); BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(8), (uint)sourceWidth);
            BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(12), (uint)sourceHeight); BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(16), (uint)width); BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(20), (uint)height);
            BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(24), (uint)input.Length);
            // Writing, reading and stderr draining run at the same time. Done one after another,
            // the helper could block on a full pipe while this side waits on a different one.
            var writing = WriteInputAsync();
            var reading = ReadOutputAsync();
            var readingError = process.StandardError.BaseStream.CopyToAsync(Stream.Null, token);
            var waiting = process.WaitForExitAsync(token);
            // WhenAll throws if any task fails. A completed read is still discarded when the exit
            // code is non-zero.
            await Task.WhenAll(writing, reading, readingError, waiting).ConfigureAwait(false);
            return process.ExitCode == 0 ? await reading.ConfigureAwait(false) : null;
        }
        finally
        {
            // Kills the process tree if it is still running after a timeout or exception. Errors
            // from a process that exits during this race are ignored.
            if(started)
                try { if(!process.HasExited) { process.Kill(true); process.WaitForExit(2000); } }
                catch(Exception ex) when(ex is Win32Exception or InvalidOperationException) { }
        }

        async Task WriteInputAsync()
        {
            try
            {
                await process.StandardInput.BaseStream.WriteAsync(header, token).ConfigureAwait(false);
                await process.StandardInput.BaseStream.WriteAsync(input, token).ConfigureAwait(false);
                await process.StandardInput.BaseStream.FlushAsync(token).ConfigureAwait(false);
            }
            finally { process.StandardInput.Close(); }
        }

        // Reads a 20-byte reply of five uint32 fields: magic, version 1, width, height and payload
        // length.
        async Task<byte[]> ReadOutputAsync()
        {
            var stream = process.StandardOutput.BaseStream;
            var reply = new byte[20];
            await stream.ReadExactlyAsync(reply, token).ConfigureAwait(false);
            // Expected payload is width*height*4, so 100x50 gives 20000 bytes. checked turns
            // overflow into OverflowException.
            int length = checked(width * height * 4);
            if(BinaryPrimitives.ReadUInt32LittleEndian(reply) != ResponseMagic || BinaryPrimitives.ReadUInt32LittleEndian(reply.AsSpan(4)) != 1
                || BinaryPrimitives.ReadUInt32LittleEndian(reply.AsSpan(8)) != width || BinaryPrimitives.ReadUInt32LittleEndian(reply.AsSpan(12)) != height
                || BinaryPrimitives.ReadUInt32LittleEndian(reply.AsSpan(16)) != length)
                throw new InvalidDataException("Invalid resampler response header.");
            var bytes = new byte[length];
            await stream.ReadExactlyAsync(bytes, token).ConfigureAwait(false);
            var probe = new byte[1];
            // A successful one-byte read past the payload means the helper sent extra data, and
            // the reply is rejected.
            if(await stream.ReadAsync(probe, token).ConfigureAwait(false) != 0)
                throw new InvalidDataException("Trailing resampler output.");
            return bytes;
        }
    }

    /// <summary>
    /// Returns false for any unsupported input or failed step without touching image; the caller's
    /// image is changed only after the resampled bytes pass the size check.
    /// </summary>
    internal static bool TryResizeNative(IMagickImage<byte> image, int width, int height, int sampler)
    {
        ArgumentNullException.ThrowIfNull(image);
        // A single-channel 16-bit gray image without alpha goes through CompatibilityGray16Decoder
        // instead of channel-by-channel reading.
        bool gray = image.Depth == 16 && image.ColorSpace == ColorSpace.Gray && !image.HasAlpha && image.ChannelCount == 1;
        // Only sampler codes 0 and 1, Windows, depth 8 or 16, sRGB or the gray case, and every
        // dimension within 1..65535 under the pixel budget are accepted.
        if(sampler is 0 or 1 && OperatingSystem.IsWindows() && (image.Depth == 8 || image.Depth == 16) && (image.ColorSpace == ColorSpace.sRGB || gray)
            && width is >= 1 and <= ushort.MaxValue && height is >= 1 and <= ushort.MaxValue && image.Width is >= 1 and <= ushort.MaxValue
            && image.Height is >= 1 and <= ushort.MaxValue && ((long)image.Width * image.Height + (long)width * height) <= MaxTotalPixels)
        {
            var sourceProfile = image.GetColorProfile();
            // An image with no profile passes; an embedded profile must satisfy
            // IsNativeSrgbProfile.
            if(sourceProfile is not null && !IsNativeSrgbProfile(sourceProfile.ToByteArray())) return false;
            int sourceWidth = (int)image.Width, sourceHeight = (int)image.Height; bool alpha = image.HasAlpha; byte[] input;
            if(gray)
            {
                if(!CompatibilityGray16Decoder.TryDecode(image, out input)) return false;
            }
            else
            {
                input = new byte[checked(sourceWidth * sourceHeight * 4)];
                using var pixels = image.GetPixels();
                var r = pixels.GetChannelIndex(PixelChannel.Red); var g = pixels.GetChannelIndex(PixelChannel.Green); var blue = pixels.GetChannelIndex(PixelChannel.Blue); var a = pixels.GetChannelIndex(PixelChannel.Alpha);
                int channels = (int)image.ChannelCount;
                // Red, green and blue must have distinct indices, there must be 3 or 4 channels,
                // and an image with alpha must expose an alpha index.
                if(r is null || g is null || blue is null || r == g || r == blue || g == blue || channels is < 3 or > 4 || (alpha && a is null)) return false;
                for(int y=0;y<sourceHeight;y++)
                {
                    var row = pixels.GetArea(0, y, image.Width, 1);
                    // Each row must hold exactly sourceWidth*channels bytes.
                    if(row is null || row.Length != checked(sourceWidth * channels)) return false;
                    for(int x=0;x<sourceWidth;x++)
                    {
                        int p = x * channels;
                        // With indices R0 G1 B2 A3, pixel x=2 starts at p=8, so red is row[8].
                        // Images without an alpha channel get 255.
                        byte red = row[p + (int)r.Value], green = row[p + (int)g.Value], blueValue = row[p + (int)blue.Value], alphaValue = a is { } alphaChannel ? row[p + (int)alphaChannel] : byte.MaxValue;
                        int o = (y * sourceWidth + x) * 4;
                        input[o]=blueValue; input[o+1]=green; input[o+2]=red; input[o+3]=alphaValue;
                    }
                }
            }
            // A separate 8-bit frame with no colour profile, so TryResizeSharp's profile check
            // passes on it.
            using var frame = new MagickImage(MagickColors.Transparent, (uint)sourceWidth, (uint)sourceHeight);
            frame.ColorType = alpha ? ColorType.TrueColorAlpha : ColorType.TrueColor;
            frame.ImportPixels(input, new PixelImportSettings((uint)sourceWidth, (uint)sourceHeight, StorageType.Char, PixelMapping.BGRA));
            // Removing the alpha channel keeps opaque sources opaque after the BGRA import.
            if(!alpha) frame.Alpha(AlphaOption.Off);
            frame.Depth = 8;
            // Sampler 0 selects TryResizeSharp and sampler 1 selects TryResize.
            if((sampler == 0 ? !TryResizeSharp(frame, width, height) : !TryResize(frame, width, height))) return false;
            using var output = frame.GetPixels();
            var bytes = output.ToByteArray(PixelMapping.BGRA) ?? throw new IOException("Unable to export native resize frame.");
            if(bytes.Length != checked(width * height * 4)) return false;
            // Gray input becomes sRGB so the BGRA import fills three colour channels; output is
            // always 8-bit colour.
            if(gray) image.ColorSpace = ColorSpace.sRGB;
            // Extent resizes the canvas, anchored top-left; the import that follows overwrites
            // every pixel.
            image.Extent((uint)width, (uint)height, Gravity.Northwest);
            image.ColorType = alpha ? ColorType.TrueColorAlpha : ColorType.TrueColor;
            image.ImportPixels(bytes, new PixelImportSettings((uint)width, (uint)height, StorageType.Char, PixelMapping.BGRA));
            if(!alpha) image.Alpha(AlphaOption.Off);
            image.Depth = 8;
            image.ResetPage();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Returns upscale when both dimensions grow, downscale when both shrink, and 1 for mixed or
    /// unchanged sizes. For example, 800x600 to 1600x1200 gives upscale, and 800x600 to 400x900
    /// gives 1. TryResizeNative accepts only 0 or 1, so a returned 2 makes it return false.
    /// </summary>
    internal static int ResolveNativeSampler(int sourceWidth, int sourceHeight, int targetWidth, int targetHeight, int upscale, int downscale)
    {
        if(sourceWidth < 1 || sourceHeight < 1 || targetWidth < 1 || targetHeight < 1) throw new ArgumentOutOfRangeException(nameof(targetWidth));
        if(upscale is < 0 or > 2 || downscale is < 0 or > 1) throw new ArgumentOutOfRangeException(nameof(upscale));
        if(sourceWidth < targetWidth && sourceHeight < targetHeight) return upscale;
        if(sourceWidth > targetWidth && sourceHeight > targetHeight) return downscale;
        return 1;
    }

    /// <summary>
    /// Nearest-pixel resampling at pixel centres. Long arithmetic keeps 2*65535*65535 from
    /// overflowing.
    /// </summary>
    internal static bool TryResizeSharp(IMagickImage<byte> image, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(image);
        if(Outside(image, width, height)) return false;
        var sourceProfile = image.GetColorProfile();
        // Any embedded profile must match LegacySrgbProfileSha256 byte for byte.
        if(sourceProfile is not null && Convert.ToHexStringLower(SHA256.HashData(sourceProfile.ToByteArray())) != LegacySrgbProfileSha256) return false;
        int sourceWidth = (int)image.Width, sourceHeight = (int)image.Height;
        byte[] input;
        using (var pixels = image.GetPixels())
        {
            var r=pixels.GetChannelIndex(PixelChannel.Red); var g=pixels.GetChannelIndex(PixelChannel.Green); var b=pixels.GetChannelIndex(PixelChannel.Blue); var a=pixels.GetChannelIndex(PixelChannel.Alpha);
            int channels=(int)image.ChannelCount;
            if(r is null || g is null || b is null || r==g || r==b || g==b || channels is <3 or >4 || (image.HasAlpha && a is null)) return false;
            input=pixels.ToByteArray(PixelMapping.BGRA) ?? throw new IOException("Unable to export sharp resampler BGRA pixels.");
        }
        if(input.Length!=checked(sourceWidth*sourceHeight*4)) return false;
        var output=new byte[checked(width*height*4)];
        var xmap=new int[width];
        // For source width 10 and target width 4: (1*10)/8=1, 30/8=3, 50/8=6 and 70/8=8.
        for(int x=0;x<width;x++) xmap[x]=(int)((2L*x+1)*sourceWidth/(2L*width));
        for(int y=0;y<height;y++)
        {
            int source=(int)((2L*y+1)*sourceHeight/(2L*height));
            // Copies one whole 4-byte BGRA pixel from the mapped source position.
            for(int x=0;x<width;x++) input.AsSpan((source*sourceWidth+xmap[x])*4,4).CopyTo(output.AsSpan((y*width+x)*4,4));
        }
        Import(image, output, width, height); return true;
    }

    /// <summary>
    /// True when TryResizeSharp must refuse; unlike TryResizeNative, it also rejects depth 16 and
    /// gray.
    /// </summary>
    static bool Outside(IMagickImage<byte> image, int width, int height) =>
        !OperatingSystem.IsWindows() || image.Depth > 8 || image.ColorSpace != ColorSpace.sRGB
            || width is < 1 or > ushort.MaxValue || height is < 1 or > ushort.MaxValue
            || image.Width is < 1 or > ushort.MaxValue || image.Height is < 1 or > ushort.MaxValue
            || ((long)image.Width * image.Height + (long)width * height) > MaxTotalPixels;

    static void Import(IMagickImage<byte> image, byte[] output, int width, int height)
    {
        // Read before Extent so the alpha state used for ColorType and the final Alpha call
        // reflects the source.
        bool alpha=image.HasAlpha;
        image.Extent((uint)width,(uint)height,Gravity.Northwest); image.ColorType=alpha?ColorType.TrueColorAlpha:ColorType.TrueColor;
        image.ImportPixels(output,new PixelImportSettings((uint)width,(uint)height,StorageType.Char,PixelMapping.BGRA));
        if(!alpha) image.Alpha(AlphaOption.Off);
        image.Depth=8; image.ResetPage();
    }
}
