/*
 * TryDecode checks the image, deflates its rows, and frames the IHDR, IDAT and IEND chunks through
 * Chunk and its CRC helper. It then passes the bytes to TrySystemDecode, which starts GDI+, loads
 * the PNG through an HGLOBAL-backed stream, copies the locked 32-bit pixels out and releases each
 * acquired native resource in finally. GDI+ and COM out-of-memory results become
 * OutOfMemoryException; other failures give false.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using ImageMagick;

namespace PixBatch.Worker;

/// <summary>
/// Decodes a 16-bit single-channel grayscale image into 8-bit BGRA pixels by re-encoding it as a
/// PNG and decoding that with the system GDI+ codec. Unsupported images and decoding failures
/// return false.
/// </summary>
internal static class CompatibilityGray16Decoder
{
    internal static bool TryDecode(IMagickImage<byte> image, out byte[] bgra)
    {
        bgra = [];
        // Besides the format checks, these limits keep width*4 and width*height*4 within int for
        // the copy in TrySystemDecode.
        if (!OperatingSystem.IsWindows() || image.Depth != 16 || image.ColorSpace != ColorSpace.Gray ||
            image.HasAlpha || image.ChannelCount != 1 || image.GetColorProfile() is not null ||
            image.Width is < 1 or > 65535 || image.Height is < 1 or > 65535 ||
            (ulong)image.Width * image.Height > 32000000) return false;

        int width = (int)image.Width, height = (int)image.Height;
        using var compressed = new MemoryStream();
        // Leave the buffer open so it can still be read after the compressor is disposed.
        using (var zlib = new ZLibStream(compressed, CompressionLevel.Fastest, true))
        {
            using var pixels = image.GetPixels();
            // Byte 0 of each scanline stays 0 (PNG filter type None), followed by big-endian
            // 16-bit samples.
            var scan = new byte[1 + width * 2];
            for (var y = 0; y < height; ++y)
            {
                var row = pixels.GetArea(0, y, image.Width, 1);
                if (row is null || row.Length != width) return false;
                // Multiplying by 257 widens an 8-bit sample to 16 bits by repeating the byte, e.g.
                // 128 becomes 32896 (0x8080) and 255 becomes 65535.
                for (var x = 0; x < width; ++x) BinaryPrimitives.WriteUInt16BigEndian(scan.AsSpan(1 + x * 2), (ushort)(row[x] * 257));
                zlib.Write(scan);
            }
        }

        using var png = new MemoryStream();
        png.Write(ImageValidation.PngSignature);
        // Bytes 9 to 12 stay 0: grayscale colour type, standard compression and filter method, no
        // interlace.
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 16;
        Chunk(png, "IHDR"u8, header);
        // The compressor was disposed above, so its final block is already in the buffer; all rows
        // go in a single IDAT chunk.
        Chunk(png, "IDAT"u8, compressed.ToArray());
        Chunk(png, "IEND"u8, default);
        return TrySystemDecode(png.ToArray(), width, height, out bgra);
    }

    private static void Chunk(Stream output, ReadOnlySpan<byte> type, ReadOnlySpan<byte> data)
    {
        Span<byte> length = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(length, data.Length);
        output.Write(length);
        output.Write(type);
        output.Write(data);
        // The PNG chunk CRC is CRC-32 over type and data only, not the length. It starts at all
        // ones and is inverted at the end.
        var crc = 0xffffffffU;
        foreach (var b in type) crc = Update(crc, b);
        foreach (var b in data) crc = Update(crc, b);
        BinaryPrimitives.WriteUInt32BigEndian(length, ~crc);
        output.Write(length);
    }

    private static uint Update(uint crc, byte b)
    {
        crc ^= b;
        for (var bit = 0; bit < 8; ++bit) crc = (crc >> 1) ^ ((crc & 1) != 0 ? 0xedb88320U : 0);
        return crc;
    }

    [DllImport("gdiplus.dll", CallingConvention = CallingConvention.StdCall)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int GdiplusStartup(out nuint token, ref Startup input, nint output);

    [DllImport("gdiplus.dll", CallingConvention = CallingConvention.StdCall)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern void GdiplusShutdown(nuint token);

    [DllImport("gdiplus.dll", CallingConvention = CallingConvention.StdCall)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int GdipCreateBitmapFromStream([MarshalAs(UnmanagedType.Interface)] IStream stream, out nint bitmap);

    [DllImport("gdiplus.dll", CallingConvention = CallingConvention.StdCall)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int GdipBitmapLockBits(nint bitmap, ref Rectangle rectangle, uint mode, int format, ref BitmapData data);

    [DllImport("gdiplus.dll", CallingConvention = CallingConvention.StdCall)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int GdipBitmapUnlockBits(nint bitmap, ref BitmapData data);

    [DllImport("gdiplus.dll", CallingConvention = CallingConvention.StdCall)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int GdipDisposeImage(nint image);

    [DllImport("ole32.dll", CallingConvention = CallingConvention.StdCall, PreserveSig = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int CreateStreamOnHGlobal(nint memory,
        [MarshalAs(UnmanagedType.Bool)] bool deleteOnRelease, out IStream stream);

    private static bool TrySystemDecode(byte[] png, int width, int height, out byte[] bgra)
    {
        bgra = [];
        nuint token = 0;
        nint image = 0;
        IStream? stream = null;
        var locked = false;
        var bitmapData = default(BitmapData);
        try
        {
            var startup = new Startup { Version = 1, SuppressExternalCodecs = 1 };
            if (!NativeSucceeded(GdiplusStartup(out token, ref startup, 0))) return false;
            // The stream owns a fresh HGLOBAL that is freed when the stream is released in
            // finally.
            if (!ComSucceeded(CreateStreamOnHGlobal(0, true, out stream)) || stream is null) return false;
            // Write and Seek pass null for their optional out pointers. Seek(0, 0, 0) rewinds to
            // the start so GDI+ reads from the PNG signature.
            stream.Write(png, png.Length, 0);
            stream.Seek(0, 0, 0);
            if (!NativeSucceeded(GdipCreateBitmapFromStream(stream, out image))) return false;
            // The rectangle starts at 0,0 and covers the whole image. Lock mode 1 is read-only,
            // and Format32bppArgb keeps each pixel as B, G, R, A bytes in memory.
            var rectangle = new Rectangle { Width = width, Height = height };
            // 2498570 is System.Drawing.Imaging.PixelFormat.Format32bppArgb.
            if (!NativeSucceeded(GdipBitmapLockBits(image, ref rectangle, 1, 2498570, ref bitmapData))) return false;
            // This is set only after a successful lock, so finally unlocks only a locked bitmap.
            locked = true;
            // Stride can be negative for bottom-up bitmaps, hence Math.Abs. The copy below steps
            // by Stride, so either direction works.
            if (bitmapData.Width != width || bitmapData.Height != height || bitmapData.Scan0 == 0 ||
                Math.Abs((long)bitmapData.Stride) < width * 4L) return false;
            var result = new byte[checked(width * height * 4)];
            for (var row = 0; row < height; ++row)
                Marshal.Copy(bitmapData.Scan0 + row * bitmapData.Stride, result, row * width * 4, width * 4);
            bgra = result;
            return true;
        }
        catch (ExternalException error)
        {
            // Failed HRESULTs from the IStream calls surface as exceptions such as COMException,
            // which derive from ExternalException.
            return RecoverExternalFailure(error);
        }
        catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException)
        {
            return false;
        }
        finally
        {
            // Resources are released in reverse order of acquisition, so the bitmap is disposed
            // before GDI+ is shut down.
            if (locked) GdipBitmapUnlockBits(image, ref bitmapData);
            if (image != 0) GdipDisposeImage(image);
            if (stream is not null) Marshal.FinalReleaseComObject(stream);
            if (token != 0) GdiplusShutdown(token);
        }
    }

    /// <summary>
    /// Status 3 throws an OutOfMemoryException that neither catch in TrySystemDecode handles, so it
    /// passes through finally to the caller. Any other nonzero status gives false.
    /// </summary>
    internal static bool NativeSucceeded(int status) => status switch
    {
        3 => throw new OutOfMemoryException("System GDI+ could not allocate the Gray16 decode frame."),
        _ => status == 0
    };

    /// <summary>
    /// Only S_OK counts as success: E_OUTOFMEMORY throws, and any other result gives false.
    /// </summary>
    internal static bool ComSucceeded(int result) => result switch
    {
        unchecked((int)0x8007000e) => throw new OutOfMemoryException("Unable to allocate the Gray16 image stream."),
        _ => result == 0
    };

    // Other external failures report false; an out-of-memory failure is rethrown.
    internal static bool RecoverExternalFailure(ExternalException error) => error.HResult switch
    {
        unchecked((int)0x8007000e) => throw new OutOfMemoryException(
            "System Gray16 decode ran out of memory.", error),
        _ => false
    };

    /// <summary>
    /// These mirror the native GDI+ BitmapData, Rect and GdiplusStartupInput layouts, so field
    /// order and types must match them.
    /// </summary>
    private struct BitmapData
    {
        public uint Width, Height;
        public int Stride, PixelFormat;
        public nint Scan0;
        public nuint Reserved;
    }
    private struct Rectangle { public int X, Y, Width, Height; }
    private struct Startup
    {
        public uint Version;
        public nint Callback;
        public int SuppressBackgroundThread;
        public int SuppressExternalCodecs;
    }
}
