namespace PixBatch.Core;
/// <summary>A fresh staging folder under the cache, deleted with its contents on dispose.</summary>
public sealed class StageScope : IDisposable
{
    public StageScope(string cacheDirectory)
    {
        // The GUID name keeps concurrent scopes in one cache apart.
        DirectoryPath = Path.Combine(Path.GetFullPath(cacheDirectory), ".stage-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(DirectoryPath);
    }
    public string DirectoryPath { get; }
    public void Dispose()
    {
        // Dispose never throws, so a locked folder may remain.
        try { Directory.Delete(DirectoryPath, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
