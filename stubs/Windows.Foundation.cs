// Stand-in for WinRT's Windows.Foundation.Size on non-Windows hosts.
namespace Windows.Foundation;

public readonly record struct Size(double Width, double Height);
