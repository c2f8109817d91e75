// Stand-in for WPF's System.IO.FileFormatException (WindowsBase) on non-Windows hosts.
namespace System.IO;

public class FileFormatException(string message) : FormatException(message);
