/*
 * Loads a native libheif build at runtime and encodes ImageMagick images as HEIF through it.
 * Configure resolves and test-loads the library, storing the handle and a status Note. A resolver
 * registered in the static constructor routes each "pixbatch-heif" import to that handle. Write
 * needs Configure to have succeeded, then copies RGBA pixels into a libheif image, attaches ICC
 * and Exif data when asked, encodes and writes the file. It releases the native objects in a
 * finally block.
 */
using System.Runtime.InteropServices;
using ImageMagick;
using PixBatch.Contracts;

namespace PixBatch.Worker;

internal static partial class HeifCodec
{
    /// <summary>
    /// Stays zero until Configure loads a library and is reset to zero on failure; Available
    /// depends only on it.
    /// </summary>
    private static nint _library;
    public static bool Available => _library != 0;
    /// <summary>
    /// Starts as a "missing" message so that Write reports it if Configure was never called.
    /// </summary>
    public static string Note { get; private set; } = "The bundled HEIF encoder is missing.";

    /// <summary>
    /// The resolver is tied to this assembly. Returning 0 for other names, or before a library is
    /// loaded, lets the runtime use its default search.
    /// </summary>
    static HeifCodec() =>
        NativeLibrary.SetDllImportResolver(typeof(HeifCodec).Assembly, (name, assembly, path) =>
            name == "pixbatch-heif" ? _library : 0);

    /// <summary>
    /// Path precedence is a non-blank argument, then the PIXBATCH_HEIF_LIBRARY variable, then
    /// codecs/libheif-pixbatch.dll under the app base directory. A load is confirmed by asking for
    /// an encoder for format 1. The listed load and libheif failures become an unavailable state
    /// with the reason in Note; other exceptions propagate.
    /// </summary>
    public static void Configure(string? configured)
    {
        var path = string.IsNullOrWhiteSpace(configured)
            ? Environment.GetEnvironmentVariable("PIXBATCH_HEIF_LIBRARY") : configured;
        if (string.IsNullOrWhiteSpace(path))
            path = Path.Combine(AppContext.BaseDirectory, "codecs", "libheif-pixbatch.dll");
        try
        {
            if (!Path.IsPathFullyQualified(path) || !File.Exists(path))
                throw new IOException("External libheif DLL path must name an existing absolute file.");
            // On Windows the library loads through LoadLibraryExW with explicit flags, and a 0
            // result raises the last Win32 error. Elsewhere, NativeLibrary.Load throws on failure
            // itself.
            _library = OperatingSystem.IsWindows() ? LoadLibraryExW(path, 0, 0x1100) : NativeLibrary.Load(path);
            if (_library == 0) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            // A context is allocated only to confirm that an encoder exists, and it is freed in
            // finally even when Check throws.
            var ctx = heif_context_alloc();
            if (ctx == 0) throw new IOException("libheif could not allocate a context.");
            try
            {
                Check(heif_context_get_encoder_for_format(ctx, 1, out var encoder));
                heif_encoder_release(encoder);
            }
            finally { heif_context_free(ctx); }
            // The bundled wording applies only when neither the argument nor the environment
            // variable named a path.
            Note = string.IsNullOrWhiteSpace(configured)
                && string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("PIXBATCH_HEIF_LIBRARY"))
                ? "Bundled HEVC encoder (Kvazaar). Lossless preserves YCbCr; RGB conversion may round channel values."
                : "HEVC encoding uses the configured external libheif installation.";
        }
        catch (Exception e) when (e is IOException or System.ComponentModel.Win32Exception
            or EntryPointNotFoundException or DllNotFoundException or BadImageFormatException)
        {
            // Frees a handle loaded before the failure, so a failed check leaves no library loaded
            // and Available false.
            if (_library != 0) NativeLibrary.Free(_library);
            _library = 0;
            Note = "External HEIF encoder unavailable: " + e.Message;
        }
    }

    /// <summary>
    /// Throws NotSupportedException with Note when no library is loaded. Each native object is
    /// tracked in a local that starts at 0, so finally releases only what was created.
    /// </summary>
    public static void Write(string path, IMagickImage<byte> image, EncodeSettings settings)
    {
        if (!Available) throw new NotSupportedException(Note);
        nint context = 0, encoder = 0, frame = 0, handle = 0;
        try
        {
            context = heif_context_alloc();
            if (context == 0) throw new IOException("libheif allocation failed.");
            Check(heif_context_get_encoder_for_format(context, 1, out encoder));
            // Quality is clamped, so 0 becomes 1 and 150 becomes 100. Lossless is enabled on top
            // of that when requested.
            Check(heif_encoder_set_lossy_quality(encoder, Math.Clamp(settings.Quality, 1, 100)));
            if (settings.Lossless) Check(heif_encoder_set_lossless(encoder, 1));
            heif_encoder_set_logging_level(encoder, 0);
            int w = (int)image.Width, h = (int)image.Height;
            // One 8-bit plane receives all four channels, and the stride check requires at least 4
            // bytes per pixel in each row.
            Check(heif_image_create(w, h, 1, 11, out frame));
            Check(heif_image_add_plane(frame, 10, w, h, 8));
            var data = heif_image_get_plane(frame, 10, out var stride);
            if (data == 0 || stride < w * 4) throw new IOException("Invalid HEIF image plane.");
            using var pixels = image.GetPixels();
            var bytes = pixels.ToByteArray(PixelMapping.RGBA);
            // Rows are copied one at a time because the plane's stride can exceed w * 4. For
            // example, width 100 with stride 416 leaves 16 padding bytes per row.
            for (int y = 0; y < h; y++) Marshal.Copy(bytes, y * w * 4, data + y * stride, w * 4);
            if (settings.PreserveMetadata)
            {
                // The ICC profile is set on the frame before encoding, while Exif is added
                // afterwards because it needs the handle returned by encoding.
                if (image.GetColorProfile() is { } icc)
                    { var iccData = icc.ToByteArray(); Check(heif_image_set_raw_color_profile(frame, "prof", iccData, (nuint)iccData.Length)); }
            }
            Check(heif_context_encode_image(context, frame, encoder, 0, out handle));
            if (settings.PreserveMetadata)
                if (image.GetExifProfile() is { } exif)
                    { var exifData = exif.ToByteArray(); Check(heif_context_add_exif_metadata(context, handle, exifData, exifData.Length)); }
            Check(heif_context_write_to_file(context, path));
        }
        finally
        {
            // Releases run in reverse order of creation, and each is skipped when its handle is
            // still 0.
            if (handle != 0) heif_image_handle_release(handle);
            if (frame != 0) heif_image_release(frame);
            if (encoder != 0) heif_encoder_release(encoder);
            if (context != 0) heif_context_free(context);
        }
    }

    /// <summary>
    /// Any nonzero code becomes an IOException carrying libheif's message, read as UTF-8.
    /// </summary>
    private static void Check(Error error)
    { if (error.Code != 0) throw new IOException("libheif: " + Marshal.PtrToStringUTF8(error.Message)); }

    [LibraryImport("kernel32", EntryPoint = "LoadLibraryExW", StringMarshalling = StringMarshalling.Utf16, SetLastError = true)]
    private static partial nint LoadLibraryExW(string path, nint file, uint flags);

    /// <summary>
    /// Every import below names "pixbatch-heif", which the resolver maps to the handle that
    /// Configure loaded.
    /// </summary>
    [LibraryImport("pixbatch-heif")] private static partial nint heif_context_alloc();
    [LibraryImport("pixbatch-heif")] private static partial void heif_context_free(nint context);
    [LibraryImport("pixbatch-heif")] private static partial Error heif_context_get_encoder_for_format(nint context, int format, out nint encoder);
    [LibraryImport("pixbatch-heif")] private static partial void heif_encoder_release(nint encoder);
    [LibraryImport("pixbatch-heif")] private static partial Error heif_encoder_set_lossy_quality(nint encoder, int quality);
    [LibraryImport("pixbatch-heif")] private static partial Error heif_encoder_set_lossless(nint encoder, int enable);
    [LibraryImport("pixbatch-heif")] private static partial Error heif_encoder_set_logging_level(nint encoder, int level);
    [LibraryImport("pixbatch-heif")] private static partial Error heif_image_create(int w, int h, int colorspace, int chroma, out nint image);
    [LibraryImport("pixbatch-heif")] private static partial Error heif_image_add_plane(nint image, int channel, int w, int h, int depth);
    [LibraryImport("pixbatch-heif")] private static partial nint heif_image_get_plane(nint image, int channel, out int stride);
    [LibraryImport("pixbatch-heif")] private static partial Error heif_context_encode_image(nint context, nint image, nint encoder, nint options, out nint handle);
    [LibraryImport("pixbatch-heif")] private static partial void heif_image_release(nint image);
    [LibraryImport("pixbatch-heif")] private static partial void heif_image_handle_release(nint handle);
    [LibraryImport("pixbatch-heif", StringMarshalling = StringMarshalling.Utf8)] private static partial Error heif_image_set_raw_color_profile(nint image, string type, byte[] data, nuint length);
    [LibraryImport("pixbatch-heif")] private static partial Error heif_context_add_exif_metadata(nint context, nint handle, byte[] data, int length);
    [LibraryImport("pixbatch-heif", StringMarshalling = StringMarshalling.Utf8)] private static partial Error heif_context_write_to_file(nint context, string path);

    /// <summary>
    /// Returned by value from libheif calls. The field order of code, subcode and message pointer
    /// must match the native struct layout.
    /// </summary>
    private readonly struct Error
    {
        public readonly int Code; public readonly int Subcode; public readonly nint Message;
    }
}
