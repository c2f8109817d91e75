/*
 * Positional records report engine output: probe metadata for one image, batch progress counts,
 * and staged artifacts with their dimensions.
 */
namespace PixBatch.Contracts;

public sealed record ImageProbe(string Path, string Format, int Width, int Height, int Frames,
    int BitDepth, long Bytes, double DpiX, double DpiY, bool HasAlpha);

public sealed record BatchResult(int Done, int Total);

public sealed record StagedArtifact(string Path, string Suffix, string Extension,
    int Width, int Height, int Frames = 1, bool IsDirectory = false);
