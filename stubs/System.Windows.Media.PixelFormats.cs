// Stand-in for WPF's System.Windows.Media.PixelFormat(s) on non-Windows hosts: byte layouts named as Magick.NET maps them.
namespace System.Windows.Media;

public readonly struct PixelFormat
{
    internal PixelFormat(int bitsPerPixel, string mapping) => (BitsPerPixel, Mapping) = (bitsPerPixel, mapping);

    public int BitsPerPixel { get; }

    internal string Mapping { get; }
}

public static class PixelFormats
{
    public static PixelFormat Bgr24 { get; } = new(24, "BGR");

    public static PixelFormat Bgra32 { get; } = new(32, "BGRA");
}
