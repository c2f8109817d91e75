// Stand-in for System.IO.WindowsRuntimeStreamExtensions on non-Windows hosts: reads an in-memory WinRT stream.
using Windows.Storage.Streams;

namespace System.IO;

public static class WindowsRuntimeStreamExtensions
{
    public static Stream AsStreamForRead(this InMemoryRandomAccessStream windowsRuntimeStream) =>
        new MemoryStream(windowsRuntimeStream.Data.ToArray(), false);
}
