// Stand-in for WinRT's Windows.UI.Color on non-Windows hosts.
namespace Windows.UI;

public struct Color
{
    public byte A;
    public byte R;
    public byte G;
    public byte B;
}
