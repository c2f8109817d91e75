/*
 * Wraps a native font bridge that opens an embedded font from bytes and returns glyph outlines as
 * segment arrays. The bridge is loaded once and shared by every instance, and construction throws
 * when it is unavailable. Each instance owns one native face, released through a safe handle, and
 * each outline buffer is copied to managed memory and then freed.
 */
namespace PixBatch.Worker;

using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

internal sealed partial class PdfOutlineFont : IDisposable
{
    internal const string ExpectedLibrarySha256 = "190158737687333575f4cdc5b7b93d3cdc4205ae4017ac14f480aa2d5febd0e1";
    internal const string NativeSourceSha256 = "21f3a80617abea221738aeb47756a9978ca7678c80f15023042eb70cc9753b5b";

    private static readonly Lazy<Api?> Bridge = new(Load);

    private readonly Api _api;
    private readonly FaceHandle _face;

    internal PdfOutlineFont(byte[] bytes)
    {
        _api = Bridge.Value ?? throw new NotSupportedException("Independent PDF font bridge is unavailable.");
        int status = _api.Open(bytes, bytes.Length, out nint face);
        // Status 100 signals a native allocation failure; any other nonzero status or a null face
        // means the font was rejected.
        if (status == 100)
            throw new OutOfMemoryException("Independent PDF font allocation failed.");
        if (status != 0 || face == 0)
            throw new NotSupportedException("Embedded PDF font is outside the outline bridge contract.");
        // If wrapping throws, the face is closed directly so it does not leak.
        try
        {
            _face = new FaceHandle(face, _api.Close);
        }
        catch
        {
            _api.Close(face);
            throw;
        }
    }

    internal Segment[] GetOutline(uint glyph, double em, double x, double y)
    {
        // The bounds keep each value times 64 inside int (2048 × 64 = 131072, 32768 × 64 =
        // 2097152), since scale and position are passed in fixed point with 64 units per unit.
        if (!double.IsFinite(em) || em < 1d || em > 2048d || !double.IsFinite(x) || !double.IsFinite(y)
            || Math.Abs(x) > 32768d || Math.Abs(y) > 32768d)
            throw new NotSupportedException("PDF glyph scale or position is outside the verified outline contract.");
        int status = _api.GetOutline(_face, glyph, checked((int)(em * 64d)), (int)(x * 64d), (int)(y * 64d),
            out nint segments, out uint count);
        try
        {
            if (status == 100)
                throw new OutOfMemoryException("Independent PDF outline allocation failed.");
            // The count cap and the null check on a nonzero count keep the copy loop inside the
            // native buffer.
            if (status != 0 || count > 65536u || count != 0u && segments == 0)
                throw new NotSupportedException("Embedded PDF glyph cannot be decoded by the independent bridge.");
            var outline = new Segment[(int)count];
            // Each segment is seven 4-byte ints, 28 bytes, read in sequence.
            for (int index = 0; index < outline.Length; index++)
                outline[index] = Marshal.PtrToStructure<Segment>(segments + checked(index * 28));
            return outline;
        }
        finally
        {
            // The buffer is freed in all cases, including after the throws above.
            if (segments != 0)
                _api.Free(segments);
        }
    }

    public void Dispose() => _face.Dispose();

    private sealed record Api(OpenFace Open, Outline GetOutline, FreeOutline Free, CloseFace Close);

    /// <summary>
    /// Runs the bridge's close function when released; passing this handle to the outline call
    /// keeps the face alive during the call.
    /// </summary>
    private sealed class FaceHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        private readonly CloseFace _close;

        internal FaceHandle(nint face, CloseFace close) : base(true)
        {
            _close = close;
            SetHandle(face);
        }

        protected override bool ReleaseHandle()
        {
            _close(handle);
            return true;
        }
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void CloseFace(nint face);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void FreeOutline(nint segments);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int OpenFace(byte[] bytes, int length, out nint face);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int Outline(FaceHandle face, uint glyph, int em64, int x64, int y64, out nint segments, out uint count);

    internal struct Segment
    {
        public int Kind;
        public int X1;
        public int Y1;
        public int X2;
        public int Y2;
        public int X3;
        public int Y3;
    }
}
