/*
 * Converts an image to text art with a fixed number of columns, one character per cell and CRLF
 * after each row. Characters validates the settings and returns the glyph set. Generate resizes
 * the image to the cell grid, using two by two samples per cell in high detail, and turns the
 * samples into luma. It then maps each cell through a lookup table built from glyph brightness
 * measurements. Measure gets those measurements either from a hash-checked helper process over a
 * binary pipe or by drawing each glyph with Magick. Helper results are cached in a small shared
 * dictionary guarded by a lock.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using ImageMagick;
using ImageMagick.Drawing;
using PixBatch.Contracts;

namespace PixBatch.Worker;

internal static class CompatibilityAscii
{
    /// <summary>
    /// Upper bound on the number of output characters, checked in Generate before any resizing.
    /// </summary>
    internal const long MaxCells = 4_000_000;
    internal const string ExpectedHelperSha256 =
        "ac61f956ffc8d3216c5702b0702a421228710de170b239dd6e8b6de650754212";
    private static readonly object CacheLock = new();
    /// <summary>
    /// Keyed by font, character set and mode; cleared outright once it holds 16 entries.
    /// </summary>
    private static readonly Dictionary<string, (int[] Weights, int[][] Quadrants)> Cache = [];

    internal static string Characters(EncodeSettings settings)
    {
        if (!Enum.IsDefined(settings.AsciiCharacterSet) || !Enum.IsDefined(settings.AsciiDetail)) throw new ArgumentException("Unknown ASCII character set or detail.");
        if (settings.AsciiWidth is < 20 or > 250) throw new ArgumentException("ASCII width must be between 20 and 250.");
        if (settings.AsciiFontFamily is not("Courier New" or "Lucida Console" or "Consolas")) throw new ArgumentException("Select Courier New, Lucida Console or Consolas for ASCII output.");
        string? characters = settings.AsciiCharacterSet switch
        {
            AsciiCharacterSet.AllPrintable => string.Concat(Enumerable.Range(32, 95).Select(i => (char)i)),
            AsciiCharacterSet.Simplified => " .,:;ox%#@",
            _ => settings.AsciiCharacters
        };
        // Custom sets must hold 5 to 256 distinct characters. Distinctness matters because the
        // lookup tables map each brightness to one index.
        if (characters is null || characters.Length is < 5 or > 256 || characters.Distinct().Count() != characters.Length ||
            characters.Any(c => char.IsControl(c) || char.IsSurrogate(c)))
            throw new ArgumentException("ASCII custom set requires 5 to 256 unique characters without control characters or surrogates.");
        return characters;
    }

    internal static string Generate(IMagickImage<byte> source, EncodeSettings settings, bool drawnGlyphs = false)
    {
        string characters = Characters(settings);
        int width = settings.AsciiWidth;
        // Dividing by 1.8 times the source width makes rows fewer than columns, since a character
        // cell is taller than wide. Example: a 1000x500 source at width 100 gives 100*500/1800 =
        // 27 rows.
        int pixelAspect = (int)(source.Width * 1.8);
        int height = checked((int)(width * (long)source.Height / pixelAspect));
        bool quadrant = settings.AsciiDetail == AsciiDetail.High;
        int scale = quadrant ? 2 : 1;
        int sampleWidth = width * scale;
        // Zero rows, too many cells, or a sample height above 65535 are refused.
        if (height < 1 || (long)width * height > MaxCells || height * scale > ushort.MaxValue)
            throw new ArgumentException("ASCII output exceeds the supported grid budget or has no rows.");
        using var resampled = source.Clone();
        // The native resampler is tried first. Otherwise Magick resizes with a point filter to the
        // exact grid, ignoring aspect, in sRGB at 8 bits.
        if (!CompatibilityResampler32.TryResizeNative(resampled, sampleWidth, height * scale, 0))
        {
            resampled.ColorSpace = ColorSpace.sRGB;
            resampled.FilterType = FilterType.Point;
            resampled.Resize(new MagickGeometry((uint)sampleWidth, (uint)(height * scale)) { IgnoreAspectRatio = true });
            resampled.Depth = 8;
        }
        byte[] pixels;
        using (var collection = resampled.GetPixels())
            pixels = collection.ToByteArray(PixelMapping.RGBA) ?? throw new IOException("Unable to export ASCII source pixels.");
        var luma = new double[checked(sampleWidth * height * scale)];
        double low = 255, high = 0;
        for (int i = 0; i < luma.Length; i++)
        {
            int p = i * 4;
            // Fully transparent samples count as white (255). Others use weights of about 21% red,
            // 72% green and 7% blue.
            double value = pixels[p + 3] == 0 ? 255 : pixels[p] * 0.2126 + pixels[p + 2] * 0.0722 + pixels[p + 1] * 0.7152;
            // In high detail the luma is truncated to a whole number before binning.
            if (quadrant) value = (int)value;
            luma[i] = value;
            low = Math.Min(low, value);
            high = Math.Max(high, value);
        }
        // A flat image would make the range zero and the factor infinite, so the full 0 to 255
        // range is used instead.
        if (low == high) { low = 0; high = 255; }
        // Swapping the bounds makes the factor negative, so bright samples bin toward 0 and pick
        // dark glyphs.
        if (settings.AsciiInvert) (low, high) = (high, low);
        var (densityWeights, quadrants) = Measure(settings.AsciiFontFamily, characters, drawnGlyphs);
        char[] cells = quadrant ? BuildQuadrants(quadrants, characters) : BuildDensity(densityWeights, characters);
        // Normal mode spreads luma over 511 bins (0 to 510) to match the density weights. High
        // detail uses 8 bins per quadrant. Example: low 10, high 200, value 105 gives 95*510/190 =
        // 255.
        double factor = (quadrant ? 7 : 510) / (high - low);
        int Bin(double value, int max) => Math.Clamp((int)((value - low) * factor), 0, max);
        var result = new StringBuilder(checked((width + 2) * height));
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int index;
                if (!quadrant) index = Bin(luma[y * width + x], 510);
                else
                {
                    int first = (y * 2 * sampleWidth) + x * 2;
                    // Four 3-bit bins are packed base 8 in the order top-left, top-right,
                    // bottom-left, bottom-right. This is the order BuildQuadrants decodes.
                    // Example: bins 7,0,0,7 give 3591.
                    index = ((((Bin(luma[first], 7) * 8 + Bin(luma[first + 1], 7)) * 8 +
                             Bin(luma[first + sampleWidth], 7)) * 8) +
                             Bin(luma[first + sampleWidth + 1], 7));
                }
                result.Append(cells[index]);
            }
            result.Append("\r\n");
        }
        return result.ToString();
    }

    /// <summary>
    /// Precomputes, for every weight 0 to 510, the character whose normalized weight is closest. On
    /// a tie the earlier character in the set wins.
    /// </summary>
    private static char[] BuildDensity(int[] weights, string chars)
    {
        var cells = new char[511];
        for (int value = 0; value < cells.Length; value++)
        {
            int bestError = int.MaxValue, bestIndex = 0;
            for (int i = 0; i < chars.Length; i++)
            {
                int error = Math.Abs(weights[i] - value);
                if (error < bestError) { bestError = error; bestIndex = i; }
            }
            cells[value] = chars[bestIndex];
        }
        return cells;
    }

    /// <summary>
    /// Precomputes all 4096 packed quadrant codes. Each code gets the character with the smallest
    /// summed absolute difference over its four quadrant levels, and ties go to the earlier
    /// character.
    /// </summary>
    private static char[] BuildQuadrants(int[][] weights, string chars)
    {
        var cells = new char[4096];
        for (int code = 0; code < cells.Length; code++)
        {
            // Unpacks the code in the order Generate packed it. Example: 3591 gives 7, 0, 0, 7.
            int[] a = [code / 512, (code / 64) % 8, (code / 8) % 8, code % 8];
            int bestError = int.MaxValue, bestIndex = 0;
            for (int i = 0; i < chars.Length; i++)
            {
                int[] candidate = weights[i];
                int error = Math.Abs(candidate[0] - a[0]) + Math.Abs(candidate[1] - a[1]) +
                            Math.Abs(candidate[2] - a[2]) + Math.Abs(candidate[3] - a[3]);
                if (error < bestError) { bestError = error; bestIndex = i; }
            }
            cells[code] = chars[bestIndex];
        }
        return cells;
    }

    /// <summary>Without the font helper: the white left in each quadrant of a cell where Magick draws the glyph in the font, scaled as the helper's sums are.</summary>
    private static (int[] Weights, int[][] Quadrants) Drawn(string font, string chars)
    {
        // Each glyph is drawn black on a white 27x49 cell. Summing the red channel measures how
        // much white remains, so higher sums mean lighter glyphs.
        string file = FontResolver.Resolve(font, false).FilePath;
        const int Width = 27, Height = 49;
        var sums = chars.Select(c =>
        {
            using var cell = new MagickImage(MagickColors.White, Width, Height);
            new Drawables().Font(file).FontPointSize(45).FillColor(MagickColors.Black).Text(0, 37, c.ToString()).Draw(cell);
            using var pixels = cell.GetPixels();
            var red = pixels.ToByteArray("R")!;
            var quadrant = new int[4];
            // The row index times 2, divided by the height, picks the top or bottom half. The
            // column times 2, divided by the width, picks left or right. This gives quadrants 0 to
            // 3. Example: column 13 is left and column 14 is right.
            for (int i = 0; i < red.Length; i++) quadrant[i / Width * 2 / Height * 2 + i % Width * 2 / Width] += red[i];
            return quadrant;
        }).ToArray();
        int[] weights = [.. sums.Select(q => q.Sum())];
        int minimum = weights.Min(), maximum = weights.Max(), quadrantMinimum = sums.Min(q => q.Min()), quadrantMaximum = sums.Max(q => q.Max());
        if (minimum == maximum || quadrantMinimum == quadrantMaximum) throw new ArgumentException("Selected characters have no measurable contrast.");
        // Totals are scaled to 0 to 510 and quadrant sums to 0 to 7. The quadrant scaling uses the
        // smallest and largest quadrant across all glyphs.
        return ([.. weights.Select(w => (int)((w - minimum) * 510d / (maximum - minimum)))],
            [.. sums.Select(q => q.Select(v => (int)((v - quadrantMinimum) * 7d / (quadrantMaximum - quadrantMinimum))).ToArray())]);
    }

    private static (int[] Weights, int[][] Quadrants) Measure(string font, string chars, bool drawnGlyphs)
    {
        string key = font + "\0" + chars + "\0" + drawnGlyphs;
        // Only helper measurements are stored. Drawn results are rebuilt on each call.
        lock (CacheLock) if (Cache.TryGetValue(key, out var cached)) return cached;
        string helper = Path.Combine(Path.GetDirectoryName(typeof(CompatibilityAscii).Assembly.Location)!,
            "codecs", "PixBatch.AsciiGlyph32.exe");
        // The helper runs only when drawn glyphs are not requested and the executable sits in the
        // codecs folder beside this assembly.
        if (drawnGlyphs || !File.Exists(helper)) return Drawn(font, chars);
        using var stream = new FileStream(helper, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The helper's SHA-256 must match the recorded hex digest before it is started.
        if (!string.Equals(Convert.ToHexStringLower(SHA256.HashData(stream)), ExpectedHelperSha256, StringComparison.Ordinal))
            throw new IOException("ASCII font helper identity differs from its build record.");
        var startInfo = new ProcessStartInfo(helper)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        using var process = Process.Start(startInfo) ?? throw new IOException("ASCII font helper could not start.");
        var write = Task.Run(async () =>
        {
            byte[] request = new byte[24];
            // The request is a 24-byte header of six little-endian 32-bit fields, followed by the
            // font name and then the characters in UTF-16. The two lengths in the header let the
            // helper split them.
            int[] fields = [0x31414250, 1, font.Length, chars.Length, 53, 0];
            for (int i = 0; i < fields.Length; i++) BinaryPrimitives.WriteInt32LittleEndian(request.AsSpan(i * 4), fields[i]);
            await process.StandardInput.BaseStream.WriteAsync(request);
            await process.StandardInput.BaseStream.WriteAsync(Encoding.Unicode.GetBytes(font + chars));
            process.StandardInput.Close();
        });
        var read = Task.Run(async () =>
        {
            // The expected reply is a 12-byte header plus four 32-bit quadrant sums per character.
            // Reading stops at that size or at end of stream. A short reply is caught by the
            // length check later.
            int expected = 12 + chars.Length * 16;
            byte[] data = new byte[expected];
            var output = process.StandardOutput.BaseStream;
            int used = 0;
            while (used < expected)
            {
                int bytesRead = await output.ReadAsync(data.AsMemory(used));
                if (bytesRead == 0) break;
                used += bytesRead;
            }
            // One extra read must hit end of stream. Any further bytes fail the call.
            if (await output.ReadAsync(new byte[1]) != 0)
                throw new IOException("ASCII font helper emitted trailing data.");
            return data[..used];
        });
        // Stdin, stdout, stderr and the exit are all awaited together. This keeps one full pipe
        // from blocking the others.
        var error = process.StandardError.ReadToEndAsync();
        Task done = Task.WhenAll(write, read, error, process.WaitForExitAsync());
        try
        {
            // After 20 seconds the whole process tree is killed and the call fails.
            if (Task.WhenAny(done, Task.Delay(20000)).GetAwaiter().GetResult() != done)
            {
                process.Kill(true); process.WaitForExit();
                throw new IOException("ASCII font helper exceeded its deadline.");
            }
            // Exit code 4 becomes an out-of-memory error, checked before the task results are
            // examined.
            if (process.ExitCode == 4) throw new OutOfMemoryException("ASCII font helper allocation failed.");
            // Rethrows any failure from the writer, the reader or stderr.
            done.GetAwaiter().GetResult();
            byte[] data = read.Result;
            // Checks the exit code, the exact length, the header marker, a version field of 1 and
            // the character count.
            if (process.ExitCode != 0 || data.Length != 12 + chars.Length * 16 ||
                BinaryPrimitives.ReadInt32LittleEndian(data) != 0x4F414250 ||
                BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(4)) != 1 ||
                BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(8)) != chars.Length)
                throw new IOException("Invalid ASCII font measurement response.");
            var weights = new int[chars.Length];
            var quadrants = new int[chars.Length][];
            for (int c = 0; c < chars.Length; c++)
            {
                quadrants[c] = new int[4];
                for (int i = 0; i < 4; i++)
                {
                    int value = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(12 + (c * 4 + i) * 4));
                    // Each quadrant sum must stay within 0 to 73695. The four sums also add up to
                    // the glyph's total weight.
                    if (value is < 0 or > 73695) throw new IOException("Invalid ASCII glyph sum.");
                    weights[c] += value;
                    quadrants[c][i] = value;
                }
            }
            int minimum = weights.Min(), maximum = weights.Max();
            int quadrantMinimum = quadrants.SelectMany(q => q).Min(), quadrantMaximum = quadrants.SelectMany(q => q).Max();
            if (minimum == maximum || quadrantMinimum == quadrantMaximum) throw new ArgumentException("Selected characters have no measurable contrast.");
            // Normalizes in the same way as Drawn: totals to 0 to 510 and quadrants to 0 to 7.
            double density = 510d / (maximum - minimum), quadrant = 7d / (quadrantMaximum - quadrantMinimum);
            for (int c = 0; c < chars.Length; c++)
            {
                weights[c] = (int)((weights[c] - minimum) * density);
                for (int i = 0; i < 4; i++) quadrants[c][i] = (int)((quadrants[c][i] - quadrantMinimum) * quadrant);
            }
            var measured = (weights, quadrants);
            lock (CacheLock) { if (Cache.Count >= 16) Cache.Clear(); Cache[key] = measured; }
            return measured;
        }
        finally { if (!process.HasExited) { process.Kill(true); process.WaitForExit(); } }
    }
}
