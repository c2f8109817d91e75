// Stand-in for WinRT's Windows.Storage.Streams.InMemoryRandomAccessStream on non-Windows hosts: a MemoryStream.
namespace Windows.Storage.Streams;

public sealed class InMemoryRandomAccessStream : IDisposable
{
    internal MemoryStream Data { get; } = new();

    public void Dispose() => Data.Dispose();
}
