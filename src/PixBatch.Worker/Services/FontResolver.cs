/*
 * Maps a requested font family and bold/italic flags to a concrete font file for text rendering.
 * Installed faces are gathered once, lazily, from WPF's system typefaces, the per-user fonts
 * folder and the per-user font registry key, then deduplicated; collection files are also parsed
 * by hand to recover their first face. Resolve filters those faces by family, then tries fixed
 * fallback names, then the alphabetically first family, and Select ranks whatever survives by
 * style, weight, width and path. Apart from an existing file path passed straight through, only
 * faces at collection index 0 are returned, and fonts that fail with the listed file or format
 * errors are skipped.
 */
using System.Buffers.Binary;
using System.IO;
using System.Security;
using System.Text;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;

namespace PixBatch.Worker;

internal static class FontResolver
{
    /// <summary>
    /// Built on first access to Value, so the font scan runs once and every later Resolve call
    /// shares the same array.
    /// </summary>
    private static readonly Lazy<Face[]> InstalledFaces = new(ReadInstalledFaces);

    public static Selection Resolve(string family, bool bold, bool italic = false)
    {
        // A family that names an existing file is returned as-is and flagged explicit, with no
        // face index, family, weight or style, and never triggers the scan.
        if (File.Exists(family))
            return new Selection(family, null, null, null, null, false, true);
        ArgumentException.ThrowIfNullOrWhiteSpace(family);
        string requested = family.Trim();

        Face[] faces = InstalledFaces.Value;
        Face[] requestedFaces = [.. faces.Where(face => Matches(face, requested))];
        if (requestedFaces.Length > 0)
        {
            // WPF entries from collection files carry a null index, and only parsed face zero or
            // standalone files carry 0, so a family found only in later collection faces is
            // rejected here rather than silently substituted.
            Face[] zeroRequestedFaces = [.. requestedFaces.Where(face =>
                face.FaceIndex is 0)];
            if (zeroRequestedFaces.Length == 0)
                throw new NotSupportedException(
                    $"Font family '{requested}' has no verified collection face at index 0. This text renderer cannot reliably select a nonzero collection face; use a standalone TTF/OTF containing the requested face.");
            return Select(zeroRequestedFaces, requested, bold, italic, false);
        }
        // Fallbacks are tried in order and also limited to index 0; on Windows the third entry is
        // null and matches no stored family name, since blank names are filtered out when faces
        // are read.
        foreach (string fallback in new[] { "Arial", "Segoe UI", FontconfigSubstitute("Arial") })
        {
            Face[] fallbackFaces = [.. faces.Where(face =>
                face.FaceIndex is 0 && Matches(face, fallback))];
            if (fallbackFaces.Length > 0)
                return Select(fallbackFaces, fallback, bold, italic, true);
        }

        // Last resort: order by primary family case-insensitively, with the ordinal pass breaking
        // ties so the pick is stable; e.g. "segoe", "arial" and "Arial" sort so that "Arial" comes
        // first.
        Face[] any = [.. faces
            .Where(face => face.FaceIndex is 0)
            .OrderBy(face => face.Families[0], StringComparer.OrdinalIgnoreCase)
            .ThenBy(face => face.Families[0], StringComparer.Ordinal)];
        if (any.Length == 0)
            throw new IOException("No supported installed font face is available.");
        string firstFamily = any[0].Families[0];
        // Only index-0 faces sharing that family reach Select, and the result is marked as a
        // fallback.
        return Select(any.Where(face => Matches(face, firstFamily)), firstFamily, bold, italic, true);
    }

    // Off Windows the fallback names may exist only as fontconfig aliases: the family fontconfig substitutes for them.
    private static string FontconfigSubstitute(string family)
    {
        if (OperatingSystem.IsWindows()) return null;
        // Returns fc-match's raw standard output, which the format string limits to the first
        // family name it substitutes.
        using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("fc-match", ["--format=%{family[0]}", family]) { RedirectStandardOutput = true })!;
        return process.StandardOutput.ReadToEnd();
    }

    private static bool Matches(Face face, string family)
        => face.Families.Contains(family, StringComparer.OrdinalIgnoreCase);

    private static Selection Select(IEnumerable<Face> faces, string family, bool bold, bool italic, bool fallback)
    {
        // Bold maps to OpenType weight 700, otherwise 400.
        int weight = bold ? 700 : 400;
        FontStyle style = italic ? FontStyles.Italic : FontStyles.Normal;
        Face chosen = faces.OrderBy(candidate => candidate.Style == style ? 0 :
            italic && candidate.Style == FontStyles.Oblique ? 1 : 2)
        .ThenBy(candidate => Math.Abs(candidate.Weight - weight))
        .ThenBy(candidate => Math.Abs(candidate.Stretch - 5))
        .ThenBy(candidate => candidate.FilePath, StringComparer.OrdinalIgnoreCase)
        .ThenBy(candidate => candidate.FilePath, StringComparer.Ordinal)
        .First();
        // IsFallback is also set whenever the chosen face differs in style, weight or width, e.g.
        // a bold request answered by a 600-weight face.
        return new Selection(chosen.FilePath, chosen.FaceIndex, family, chosen.Weight, chosen.Style.ToString(),
            fallback || chosen.Style != style || chosen.Weight != weight || chosen.Stretch != 5, false);
    }

    // WPF exposes installed GlyphTypefaces. Only unsimulated filesystem faces with
    // readable family names can become selections. Collection fonts retain faces[0].
    private static Face[] ReadInstalledFaces()
    {
        var faces = new List<Face>();
        // Collection paths already parsed, so face zero is added once even when WPF lists several
        // typefaces from the same file.
        var examined = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Each typeface is tried separately so one unreadable font does not abort the whole scan.
        foreach (Typeface typeface in Fonts.SystemTypefaces)
        {
            try
            {
                if (typeface.TryGetGlyphTypeface(out GlyphTypeface glyph))
                    AddGlyphTypeface(glyph, ref faces, ref examined);
            }
            catch (Exception error) when (UnreadableFont(error))
            {
            }
        }

        // Files are enumerated in ordinal order so insertion order, and therefore which duplicate
        // DistinctBy keeps, is stable.
        string userFonts = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Fonts");
        try
        {
            if (Directory.Exists(userFonts))
                foreach (string path in Directory.EnumerateFiles(userFonts)
                    .OrderBy(path => path, StringComparer.Ordinal))
                    if (IsFontExtension(path)) AddGlyphFace(path, ref faces, ref examined);
        }
        catch (Exception error) when (UnreadableFont(error))
        {
        }

        // Per-user font registrations; values may contain environment variables and may be
        // relative to the user fonts folder.
        try
        {
            using RegistryKey? key = OperatingSystem.IsWindows() ? Registry.CurrentUser.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts") : null;
            if (key is not null)
                foreach (string valueName in key.GetValueNames())
                    if (key.GetValue(valueName) is string value)
                    {
                        string expanded = Environment.ExpandEnvironmentVariables(value);
                        AddGlyphFace(Path.IsPathRooted(expanded) ? expanded : Path.Combine(userFonts, expanded),
                            ref faces, ref examined);
                    }
        }
        catch (Exception error) when (UnreadableFont(error))
        {
        }
        // Duplicates are keyed on the upper-cased path plus every face attribute; the first
        // occurrence wins, so earlier sources take precedence.
        return [.. faces.DistinctBy(face => (face.FilePath.ToUpperInvariant(),
            string.Join("\0", face.Families), face.Weight, face.Style, face.Stretch, face.FaceIndex))];
    }

    private static void AddGlyphFace(string path, ref List<Face> faces, ref HashSet<string> examined)
    {
        try
        {
            // Missing files are skipped quietly; the path is made absolute before the file URI is
            // built.
            if (File.Exists(path)) AddGlyphTypeface(new GlyphTypeface(new Uri(Path.GetFullPath(path))), ref faces, ref examined);
        }
        catch (Exception error) when (UnreadableFont(error))
        {
        }
    }

    private static void AddGlyphTypeface(GlyphTypeface glyph, ref List<Face> faces, ref HashSet<string> examined)
    {
        // Simulated bold or italic and non-file sources are dropped, since a selection must point
        // at a real file holding that exact face.
        if (glyph.StyleSimulations != StyleSimulations.None || !glyph.FontUri.IsFile) return;
        string path = Path.GetFullPath(glyph.FontUri.LocalPath);
        if (!File.Exists(path)) return;
        // Win32 family names are preferred over typographic ones, and ordinal sorting makes
        // Families[0] deterministic.
        string[] families = [.. (glyph.Win32FamilyNames.Count > 0 ? glyph.Win32FamilyNames : glyph.FamilyNames)
            .Values.Where(name => !string.IsNullOrWhiteSpace(name)).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.Ordinal)];
        if (families.Length is 0) return;
        using FileStream file = File.OpenRead(path);
        Span<byte> magic = stackalloc byte[4];
        file.ReadExactly(magic);
        // A file counts as a collection if its first four bytes match the collection tag, its
        // extension is .ttc or .otc, or the WPF URI carries a fragment.
        bool collection = magic.SequenceEqual("ttcf"u8) || Path.GetExtension(path).Equals(".ttc",
            StringComparison.OrdinalIgnoreCase) || Path.GetExtension(path).Equals(".otc",
            StringComparison.OrdinalIgnoreCase) || glyph.FontUri.Fragment.Length > 0;
        // examined.Add returns false for a path already parsed, so face zero is appended at most
        // once per file.
        if (collection && examined.Add(path))
        {
            Face? zero = ReadCollectionFaceZero(file, path);
            if (zero is not null) faces.Add(zero);
        }
        // The WPF face is still added, with a null index for collections so Resolve can never pick
        // it.
        faces.Add(new Face(path, families, glyph.Style, glyph.Weight.ToOpenTypeWeight(),
            glyph.Stretch.ToOpenTypeStretch(), collection ? null : 0));
    }

    /// <summary>
    /// Reads the collection header and the first font's table directory directly; any failed
    /// structural check returns null instead of a face.
    /// </summary>
    private static Face? ReadCollectionFaceZero(Stream stream, string path)
    {
        byte[] header = ReadAt(stream, 0, 16);
        // Requires the collection tag, a listed header version and a font count of 1 to 4096;
        // bytes 12–15 hold the first font's offset.
        if (!header[..4].SequenceEqual("ttcf"u8) || U32(header, 4) is not (0x00010000 or 0x00020000)
            || U32(header, 8) is 0 or > 4096) return null;
        uint firstOffset = U32(header, 12);
        byte[] directory = ReadAt(stream, firstOffset, 12);
        uint version = U32(directory, 0);
        if (version is not (0x00010000 or 0x4F54544F or 0x74727565)) return null;
        ushort tables = U16(directory, 4);
        if (tables is 0 or > 1024) return null;
        // Each directory entry is 16 bytes: tag, checksum, offset, length.
        byte[] entries = ReadAt(stream, firstOffset + 12L, tables * 16);
        byte[]? name = null, os2 = null;
        for (int index = 0; index < tables; index++)
        {
            int entry = index * 16;
            uint tag = U32(entries, entry), offset = U32(entries, entry + 8), length = U32(entries, entry + 12);
            // The name table is capped at 1 MiB; only the first 64 bytes of the OS/2 table are
            // read, which covers the selection flags at byte 62.
            if (tag == 0x6E616D65 && length is >= 6 and <= 1048576) name = ReadAt(stream, offset, (int)length);
            if (tag == 0x4F532F32 && length >= 64) os2 = ReadAt(stream, offset, 64);
        }
        // Only name table formats 0 and 1 are accepted.
        if (name is null || os2 is null || U16(name, 0) > 1) return null;
        ushort records = U16(name, 2), storage = U16(name, 4);
        // The 12-byte records must fit inside the table and before string storage; e.g. 3 records
        // need 42 bytes, so storage must start at 42 or later.
        if (6 + records * 12 > name.Length || storage < 6 + records * 12) return null;
        var families = new List<string>();
        for (int index = 0; index < records; index++)
        {
            int record = 6 + index * 12;
            ushort platform = U16(name, record), encoding = U16(name, record + 2);
            // Name ID 1 is the family name, taken from the Unicode platform or from Windows
            // encodings 0, 1 or 10.
            bool familyRecord = U16(name, record + 6) is 1 && (platform is 0 ||
                platform is 3 && encoding is <= 1 or 10);
            if (!familyRecord) continue;
            ushort length = U16(name, record + 8); int offset = storage + U16(name, record + 10);
            // UTF-16 strings must have even length, and one out-of-range record rejects the whole
            // face.
            if (length % 2 != 0 || offset + length > name.Length) return null;
            string value = Encoding.BigEndianUnicode.GetString(name, offset, length).TrimEnd('\0');
            if (!string.IsNullOrWhiteSpace(value)) families.Add(value);
        }
        // OS/2 weight and width classes must fall within the OpenType ranges 1–1000 and 1–9.
        int weight = U16(os2, 4), stretch = U16(os2, 6);
        if (families.Count == 0 || weight is < 1 or > 1000 || stretch is < 1 or > 9) return null;
        ushort selection = U16(os2, 62);
        // Bit 0 (italic) takes precedence over bit 9 (oblique).
        FontStyle style = (selection & 1) != 0 ? FontStyles.Italic : (selection & 0x200) != 0
            ? FontStyles.Oblique : FontStyles.Normal;
        return new Face(path, [.. families.Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.Ordinal)], style, weight, stretch, 0);
    }

    private static byte[] ReadAt(Stream stream, long offset, int count)
    {
        // Written as offset > Length - count so the sum cannot overflow; e.g. length 100, offset
        // 90, count 16 gives 90 > 84 and throws FileFormatException, which UnreadableFont lets
        // callers skip.
        if (offset < 0 || count < 0 || offset > stream.Length - count)
            throw new FileFormatException("Truncated font collection metadata.");
        stream.Position = offset;
        byte[] bytes = new byte[count];
        stream.ReadExactly(bytes);
        return bytes;
    }

    private static ushort U16(byte[] bytes, int offset)
        => BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(offset, 2));

    private static uint U32(byte[] bytes, int offset)
        => BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(offset, 4));

    private static bool IsFontExtension(string path)
        => Path.GetExtension(path).ToLowerInvariant() is ".ttf" or ".otf" or ".ttc" or ".otc";

    /// <summary>
    /// Used as catch filters, so only these file and format errors skip a font and any other
    /// exception still propagates.
    /// </summary>
    private static bool UnreadableFont(Exception error)
        => error is IOException or FileFormatException or ArgumentException or NotSupportedException
            or UnauthorizedAccessException or SecurityException or System.Runtime.InteropServices.COMException;

    /// <summary>
    /// For explicit file paths FaceIndex, FamilyName, Weight and Style stay null.
    /// </summary>
    internal sealed record Selection(string FilePath, int? FaceIndex, string? FamilyName,
        int? Weight, string? Style, bool IsFallback, bool IsExplicit);
    /// <summary>
    /// A null FaceIndex marks a WPF entry from a collection file; 0 marks a face Resolve may
    /// return.
    /// </summary>
    private sealed record Face(string FilePath, string[] Families, FontStyle Style,
        int Weight, int Stretch, int? FaceIndex);
}
