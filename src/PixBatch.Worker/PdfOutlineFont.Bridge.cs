/*
 * Loads the outline-font native library from the codecs folder beside the worker and binds four of
 * its exports into an Api. It returns null instead when the host is not Windows, the file is
 * absent, or its SHA-256 differs from ExpectedLibrarySha256.
 */
namespace PixBatch.Worker;

using System.Runtime.InteropServices;
using System.Security.Cryptography;

// The pinned outline-font bridge: found beside the worker and verified by its SHA-256; null (unavailable) when it is absent.
internal sealed partial class PdfOutlineFont
{
    internal const string LibraryRelativePath = "codecs/PixBatch.PdfOutline.dll";

    private static Api? Load()
    {
        string path = Path.Combine(AppContext.BaseDirectory, LibraryRelativePath.Replace('/', Path.DirectorySeparatorChar));
        if (!OperatingSystem.IsWindows() || !File.Exists(path))
            return null;
        // The hash is checked before NativeLibrary.Load, so a file whose hash does not match is
        // never loaded into the process.
        using (var file = File.OpenRead(path))
            if (Convert.ToHexStringLower(SHA256.HashData(file)) != ExpectedLibrarySha256)
                return null;
        nint library = NativeLibrary.Load(path);
        T Export<T>(string name) => Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(library, name));
        return new Api(Export<OpenFace>("pb_outline_open"), Export<Outline>("pb_outline_glyph"),
            Export<FreeOutline>("pb_outline_free"), Export<CloseFace>("pb_outline_close"));
    }
}
