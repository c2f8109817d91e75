// Stand-in for WinRT's Windows.Storage.StorageFile on non-Windows hosts: a file named by its path.
namespace Windows.Storage;

public sealed class StorageFile
{
    private StorageFile(string path) => Path = path;

    public string Path { get; }

    public static Task<StorageFile> GetFileFromPathAsync(string path) =>
        Task.FromResult(File.Exists(path) ? new StorageFile(path) : throw new FileNotFoundException("File not found.", path));
}
