/*
 * Encodes and decodes PGF images through a native library called by P/Invoke, passing 8-bit RGBA
 * pixels across the boundary. Buffers the library returns are copied into managed arrays and
 * handed back to pb_pgf_free in a finally block, so they are released even when validation throws.
 */
using System.Runtime.InteropServices;
using ImageMagick;
using PixBatch.Contracts;

namespace PixBatch.Worker;

internal static class PgfCodec
{
    [DllImport("PixBatch.Pgf", CallingConvention = CallingConvention.Cdecl)]
    private static extern int pb_pgf_encode(byte[] rgba, int width, int height, int quality, out IntPtr output, out UIntPtr length);

    [DllImport("PixBatch.Pgf", CallingConvention = CallingConvention.Cdecl)]
    private static extern int pb_pgf_decode(byte[] input, UIntPtr length, out IntPtr output, out int width, out int height);

    [DllImport("PixBatch.Pgf", CallingConvention = CallingConvention.Cdecl)]
    private static extern void pb_pgf_free(IntPtr pointer);

    /// <summary>
    /// Checks for the library file beside the application, named per platform, before any call
    /// would fail to load it.
    /// </summary>
    public static bool Available => File.Exists(Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "PixBatch.Pgf.dll" : "libPixBatch.Pgf.so"));

    public static void Write(string path, IMagickImage<byte> image, EncodeSettings settings)
    {
        using var pixels = image.GetPixels();
        byte[] data = pixels.ToByteArray(PixelMapping.RGBA);
        // Lossless maps to 0; otherwise integer division gives quality 85 → 1, 10 → 9 clamped to
        // 8, and 100 → 0, the same value as lossless.
        int quality = settings.Lossless ? 0 : Math.Clamp((100 - settings.Quality) / 10, 0, 8);
        int status = pb_pgf_encode(data, (int)image.Width, (int)image.Height, quality, out IntPtr encoded, out UIntPtr length);
        try
        {
            // Output over 512 MiB is rejected, so the checked int cast below cannot overflow.
            if (status != 0 || encoded == IntPtr.Zero || length > 512UL * 1024 * 1024)
                throw new IOException($"PGF encoder failed ({status}).");
            byte[] output = new byte[checked((int)length)];
            Marshal.Copy(encoded, output, 0, output.Length);
            File.WriteAllBytes(path, output);
        }
        finally { if (encoded != IntPtr.Zero) pb_pgf_free(encoded); }
    }

    public static MagickImageCollection Read(string path)
    {
        const long maxBytes = 512L * 1024 * 1024;
        if (new FileInfo(path).Length > maxBytes)
            throw new IOException("PGF exceeds the 512 MiB input limit.");
        byte[] bytes = File.ReadAllBytes(path);
        int status = pb_pgf_decode(bytes, (UIntPtr)bytes.Length, out IntPtr decoded, out int width, out int height);
        try
        {
            // The 64,000,000-pixel cap keeps width*height*4 within int range.
            if (status != 0 || decoded == IntPtr.Zero || width <= 0 || height <= 0 || (long)width * height > 64_000_000)
                throw new IOException($"PGF decoder failed ({status}).");
            byte[] pixels = new byte[checked(width * height * 4)];
            Marshal.Copy(decoded, pixels, 0, pixels.Length);
            // Pixels are imported onto a transparent canvas of the decoded size, giving a
            // one-image collection.
            var image = new MagickImage(MagickColors.Transparent, (uint)width, (uint)height);
            image.ImportPixels(pixels, new PixelImportSettings((uint)width, (uint)height, StorageType.Char, PixelMapping.RGBA));
            image.Depth = 8;
            return [image];
        }
        finally { if (decoded != IntPtr.Zero) pb_pgf_free(decoded); }
    }
}
