/*
 * Maps a source file to its output folder and a target name that avoids collisions, following the
 * output settings. Folder picks the source's own folder, the output folder, or with mirroring the
 * output folder plus the source folder's path relative to the mirror root (the drive root when
 * none is set). Target then applies the overwrite mode: Replace reuses the path, Skip returns
 * null, and any other mode searches for a numbered name.
 */
using PixBatch.Contracts;

namespace PixBatch.Core;
/// <summary>Where a staged artifact goes: output folder, the source's folder or a mirrored folder, named by the output settings.</summary>
public static class FilePlanner
{
    private static readonly StringComparison Paths = OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
    public static bool IsWithin(string path, string directory)
    {
        string root = Path.GetFullPath(directory);
        // The root gets a trailing separator so that C:\Photos2 is not counted as inside
        // C:\Photos.
        return Path.GetFullPath(path).StartsWith(Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar, Paths);
    }
    public static string Folder(string source, OutputSettings output)
    {
        string directory = Path.GetDirectoryName(Path.GetFullPath(source))!;
        if (output.SameFolder) return directory;
        string root = output.MirrorRoot.Length > 0 ? Path.GetFullPath(output.MirrorRoot) : Path.GetPathRoot(directory)!;
        return output.MirrorFolders && IsWithin(source, root) ? Path.Combine(output.Folder, Path.GetRelativePath(root, directory)) : output.Folder;
    }
    /// <summary>The target path, or null when the target exists and the mode is Skip.</summary>
    public static string Target(string source, OutputSettings output, string suffix, string extension)
    {
        string folder = Folder(source, output), name = (output.FileName.Length > 0 ? output.FileName : Path.GetFileNameWithoutExtension(source)) + suffix;
        string path = Path.Combine(folder, name + "." + extension);
        if (!Exists(path) || output.Overwrite == OverwriteMode.Replace) return path;
        if (output.Overwrite == OverwriteMode.Skip) return null;
        // Example: the template "%filename%" becomes "%filename%-%number%", so if photo.jpg
        // exists, photo-1.jpg, photo-2.jpg and so on are tried.
        string template = output.NumberTemplate.Contains("%number%") ? output.NumberTemplate : output.NumberTemplate + "-%number%";
        for (int number = 1; ; number++)
        {
            path = Path.Combine(folder, template.Replace("%filename%", name).Replace("%number%", number.ToString(System.Globalization.CultureInfo.InvariantCulture)) + "." + extension);
            if (!Exists(path)) return path;
        }
    }
    static bool Exists(string path) => File.Exists(path) || Directory.Exists(path);
}
