/*
 * Checks finished PNG and TIFF files for structural soundness, converts images to and from an
 * uncompressed, tiled Maya IFF container, and picks the source DPI used for CLI resize geometry.
 * ImageValidation throws IOException on the first structural problem. It walks PNG chunks and
 * recomputes their CRC-32, and it follows the TIFF page-directory chain. MayaIff.Write flips rows
 * and writes 64×64 tiles into a FOR4/CIMG/TBMP nesting, while Read reverses that layout and
 * requires full tile coverage with no overlap. NativeCliResizeSource asks PdfSourceDensity for a
 * density only when the effects carry the resize marker.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using ImageMagick;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PixBatch.Contracts;

namespace PixBatch.Worker;

/// <summary>
/// Each validator returns normally on success and throws IOException on a structural failure;
/// truncated reads surface as EndOfStreamException from ReadExactly.
/// </summary>
internal static class ImageValidation
{
    /// <summary>
    /// The eight-byte PNG signature that must open every PNG file.
    /// </summary>
    public static readonly byte[] PngSignature = [137, 80, 78, 71, 13, 10, 26, 10];
    /// <summary>
    /// Lookup table for the reflected CRC-32 polynomial 0xedb88320, which PNG uses for chunks;
    /// entry n is n shifted right eight times, XOR-ing the polynomial whenever the low bit was set.
    /// </summary>
    private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
    {
        var value = (uint)n;
        for (var bit = 0; bit < 8; bit++) value = (value & 1) != 0 ? 0xedb88320U ^ (value >> 1) : value >> 1;
        return value;
    }).ToArray();

    /// <summary>
    /// Computes CRC-32 over first followed by second, the way PNG covers a chunk's type then its
    /// data: start from all ones, fold in each byte through the table, invert at the end.
    /// </summary>
    public static uint Crc(ReadOnlySpan<byte> first, ReadOnlySpan<byte> second)
    {
        var value = uint.MaxValue;
        foreach (var b in first) value = CrcTable[(value ^ b) & 0xff] ^ (value >> 8);
        foreach (var b in second) value = CrcTable[(value ^ b) & 0xff] ^ (value >> 8);
        return value ^ uint.MaxValue;
    }

    /// <summary>
    /// Checks the signature, then reads each chunk as length+type (8 bytes), data, and CRC. It
    /// stops at IEND and requires that IHDR and IDAT appeared and that IEND ends the file.
    /// </summary>
    public static void ValidatePng(string path)
    {
        using var file = File.OpenRead(path);
        // After the signature, this buffer is reused for each chunk's big-endian length and
        // four-byte type.
        Span<byte> header = stackalloc byte[8];
        file.ReadExactly(header);
        if (!header.SequenceEqual(PngSignature)) throw new IOException("PNG 文件签名错误。");
        var seenIhdr = false;
        var seenIdat = false;
        var seenIend = false;
        Span<byte> crcBytes = stackalloc byte[4];
        while (file.Position < file.Length)
        {
            file.ReadExactly(header);
            var length = BinaryPrimitives.ReadUInt32BigEndian(header);
            var kind = header[4..].ToArray();
            // The extra 4 reserves room for the trailing CRC, so a bad length fails before any
            // data is read; e.g. with 46 bytes left, a length of 43 passes and 47 throws.
            if (length > file.Length - file.Position - 4) throw new IOException("PNG 块长度超出文件。");
            var crc = uint.MaxValue;
            // The CRC covers the type bytes and the data, never the length field.
            foreach (var b in kind) crc = CrcTable[(crc ^ b) & 0xff] ^ (crc >> 8);
            // Data is streamed in 64 KiB pieces, so a large IDAT never needs one big buffer.
            var buffer = new byte[65_536];
            for (long remaining = length; remaining > 0; )
            {
                var read = (int)Math.Min(buffer.Length, remaining);
                file.ReadExactly(buffer.AsSpan(0, read));
                foreach (var b in buffer.AsSpan(0, read)) crc = CrcTable[(crc ^ b) & 0xff] ^ (crc >> 8);
                remaining -= read;
            }
            file.ReadExactly(crcBytes);
            if ((crc ^ uint.MaxValue) != BinaryPrimitives.ReadUInt32BigEndian(crcBytes))
                throw new IOException("PNG 块校验失败，未提交输出。");
            var name = Encoding.ASCII.GetString(kind);
            seenIhdr |= name == "IHDR";
            seenIdat |= name == "IDAT";
            // Breaking at IEND leaves any trailing bytes unread, which the position check below
            // then rejects.
            if (name == "IEND") { seenIend = true; break; }
        }
        if (!seenIhdr || !seenIdat || !seenIend || file.Position != file.Length) throw new IOException("PNG 文件不完整。");
    }

    /// <summary>
    /// Reads the byte-order mark and magic 42, then follows the directory chain from the header
    /// offset. It requires tags 256 (ImageWidth) and 257 (ImageLength) in every directory and
    /// compares the page count with expectedFrames.
    /// </summary>
    public static void ValidateTiff(string path, int expectedFrames)
    {
        using var file = File.OpenRead(path);
        using var reader = new BinaryReader(file);
        var header = reader.ReadBytes(8);
        if (header.Length != 8) throw new IOException("TIFF 文件不完整。");
        bool little;
        if (header[0] == 0x49 && header[1] == 0x49) little = true;
        else if (header[0] == 0x4d && header[1] == 0x4d) little = false;
        else throw new IOException("TIFF 字节序无效。");
        // Both helpers capture the detected byte order, so every later field is read consistently.
        ushort U16(ReadOnlySpan<byte> b) => little ? BinaryPrimitives.ReadUInt16LittleEndian(b) : BinaryPrimitives.ReadUInt16BigEndian(b);
        uint U32(ReadOnlySpan<byte> b) => little ? BinaryPrimitives.ReadUInt32LittleEndian(b) : BinaryPrimitives.ReadUInt32BigEndian(b);
        if (U16(header.AsSpan(2)) != 42) throw new IOException("当前校验器只接受标准 TIFF。");
        var next = U32(header.AsSpan(4));
        var seen = new HashSet<uint>();
        var count = 0;
        while (next != 0)
        {
            // The seen set rejects a chain that revisits an offset; the offset must also leave
            // room for the two-byte entry count.
            if (!seen.Add(next) || next + 2U > file.Length) throw new IOException("TIFF 页目录越界或形成循环。");
            file.Position = next;
            var entries = U16(reader.ReadBytes(2));
            // Computed in ulong: 2 count bytes, 12 bytes per entry, 4 bytes of next offset; a
            // directory at offset 8 with 10 entries needs 134 bytes.
            if (next + 2UL + 12UL * entries + 4UL > (ulong)file.Length)
                throw new IOException("TIFF 页目录不完整。");
            var hasWidth = false; var hasLength = false;
            for (var i = 0; i < entries; i++)
            {
                // Reads the whole 12-byte entry so the reader moves to the next one, but only its
                // leading tag is inspected.
                var tag = U16(reader.ReadBytes(12));
                hasWidth |= tag == 256;
                hasLength |= tag == 257;
            }
            if (!hasWidth || !hasLength) throw new IOException("TIFF 页缺少尺寸。");
            // A next offset of zero ends the chain.
            next = U32(reader.ReadBytes(4));
            if (++count > 10000) throw new IOException("TIFF 页数超出限制。");
        }
        if (count != expectedFrames) throw new IOException($"TIFF 页数不匹配：预期 {expectedFrames}，实际 {count}。");
    }
}

internal static class MayaIff
{
    private static ushort U16(ReadOnlySpan<byte> b) => BinaryPrimitives.ReadUInt16BigEndian(b);
    private static uint U32(ReadOnlySpan<byte> b) => BinaryPrimitives.ReadUInt32BigEndian(b);
    private static void Put16(Span<byte> b, int n) => BinaryPrimitives.WriteUInt16BigEndian(b, (ushort)n);
    private static void Put32(Span<byte> b, uint n) => BinaryPrimitives.WriteUInt32BigEndian(b, n);

    /// <summary>
    /// Writes a four-byte type, big-endian length and data, then zero-pads to a four-byte boundary;
    /// the padding is not counted in the length. For example, 10 data bytes get 2 pad bytes.
    /// </summary>
    private static void Chunk(Stream file, ReadOnlySpan<byte> kind, ReadOnlySpan<byte> data)
    {
        file.Write(kind);
        Span<byte> length = stackalloc byte[4];
        Put32(length, (uint)data.Length);
        file.Write(length);
        file.Write(data);
        for (var pad = (4 - data.Length % 4) % 4; pad > 0; pad--) file.WriteByte(0);
    }

    /// <summary>
    /// Checks the limits that Read also enforces, splits the image into 64-pixel tiles, and buffers
    /// everything in memory. The file is created only after both nested forms are built.
    /// </summary>
    public static void Write(string path, IMagickImage<byte> image)
    {
        var width = (int)image.Width;
        var height = (int)image.Height;
        // Tile count is ceil(width/64)·ceil(height/64); 130×64 gives 3·1 = 3. It must fit the
        // 16-bit field at header offset 18.
        var tiles = ((long)((width + 63) / 64)) * ((long)((height + 63) / 64));
        if (width > 65535 || height > 65535 || (long)width * height > 64_000_000L || tiles > 65_535)
            throw new IOException("Maya IFF dimensions or tile count exceed limits.");
        using var pixels = image.GetPixels();
        // Always four bytes per pixel; channels only decides how many of them each tile stores.
        var source = pixels.ToByteArray(PixelMapping.RGBA);
        var channels = image.HasAlpha ? 4 : 3;
        using var tbmp = new MemoryStream();
        tbmp.Write("TBMP"u8);
        for (var y = 0; y < height; y += 64)
        {
            for (var x = 0; x < width; x += 64)
            {
                var w = Math.Min(64, width - x); var h = Math.Min(64, height - y);
                // An 8-byte header holds the inclusive x, y, right, bottom as 16-bit values,
                // followed by raw pixels with no RLE.
                var tile = new byte[8 + w * h * channels];
                Put16(tile, x); Put16(tile.AsSpan(2), y);
                Put16(tile.AsSpan(4), x + w - 1); Put16(tile.AsSpan(6), y + h - 1);
                var target = 8;
                for (var row = y; row < y + h; row++)
                    for (var column = x; column < x + w; column++)
                        for (var c = channels - 1; c >= 0; c--)
                            // PixBatch working TIFFs are top-down; Maya tiles are bottom-up.
                            tile[target++] = source[((height - 1 - row) * width + column) * 4 + c];
                Chunk(tbmp, "RGBA"u8, tile);
            }
        }
        // Offset 16 stays zero and offset 20 stays zero, as Read requires. Flag 3 sets bit 1,
        // which Read demands, and bit 2, which marks alpha.
        var imageHeader = new byte[32];
        Put32(imageHeader, (uint)width); Put32(imageHeader.AsSpan(4), (uint)height);
        Put16(imageHeader.AsSpan(8), 1); Put16(imageHeader.AsSpan(10), 1);
        Put32(imageHeader.AsSpan(12), channels == 4 ? 3U : 1U); // kRGBA or kRGB
        Put16(imageHeader.AsSpan(18), (int)tiles);
        using var container = new MemoryStream();
        container.Write("CIMG"u8);
        Chunk(container, "TBHD"u8, imageHeader);
        // GetBuffer can be longer than the data written, so it is sliced to Length.
        Chunk(container, "FOR4"u8, tbmp.GetBuffer().AsSpan(0, (int)tbmp.Length));
        using var file = File.Create(path);
        // The outer length counts the CIMG form type plus its chunks.
        Chunk(file, "FOR4"u8, container.GetBuffer().AsSpan(0, (int)container.Length));
    }

    /// <summary>
    /// Loads the whole file up to 512 MiB and collects the last TBHD plus every RGBA tile inside
    /// TBMP forms. It then decodes each tile into a top-down RGBA buffer and returns a one-image
    /// collection.
    /// </summary>
    public static MagickImageCollection Read(string path)
    {
        if (new FileInfo(path).Length > 512L * 1024L * 1024L)
            throw new IOException("Maya IFF exceeds the 512 MiB limit.");
        var data = File.ReadAllBytes(path);
        if (data.Length < 12 || !data.AsSpan(0, 4).SequenceEqual("FOR4"u8) || !data.AsSpan(8, 4).SequenceEqual("CIMG"u8))
            throw new IOException("Invalid Maya IFF container.");
        byte[]? header = null;
        var tiles = new List<byte[]>();
        // Skips unknown chunks and honours padding; the top level is depth 0, so forms can nest
        // two levels deeper.
        void ReadChunks(int start, int end, int depth)
        {
            if (depth > 2) throw new IOException("Maya IFF nesting exceeds limit.");
            while (start + 8 <= end)
            {
                // The checked cast throws OverflowException for lengths above int.MaxValue.
                var length = checked((int)U32(data.AsSpan(start + 4)));
                if (length > end - start - 8) throw new IOException("Maya IFF chunk outside container.");
                var kind = data.AsSpan(start, 4);
                if (kind.SequenceEqual("TBHD"u8)) header = data.AsSpan(start + 8, length).ToArray();
                else if (kind.SequenceEqual("FOR4"u8) && length >= 4 && data.AsSpan(start + 8, 4).SequenceEqual("TBMP"u8))
                    ReadChunks(start + 12, start + 8 + length, depth + 1);
                else if (kind.SequenceEqual("RGBA"u8))
                {
                    if (tiles.Count >= 65535) throw new IOException("Too many Maya IFF tiles.");
                    tiles.Add(data.AsSpan(start + 8, length).ToArray());
                }
                start = checked(start + 8 + length + (4 - length % 4) % 4);
            }
        }
        // The end is the outer length plus its 8-byte head; bytes beyond it are ignored.
        var outer = checked((int)U32(data.AsSpan(4)) + 8);
        if (outer > data.Length) throw new IOException("Truncated Maya IFF container.");
        ReadChunks(12, outer, 0);
        if (header is null || header.Length < 24) throw new IOException("Maya IFF image header is missing.");
        var width = checked((int)U32(header));
        var height = checked((int)U32(header.AsSpan(4)));
        var flags = U32(header.AsSpan(12));
        // Bit 2 marks alpha; bit 1 must be set by the check below.
        var channels = (flags & 2) != 0 ? 4 : 3;
        var declaredTiles = U16(header.AsSpan(18));
        if (width <= 0 || height <= 0 || width > 65535 || height > 65535 ||
            (long)width * height > 64_000_000L || U16(header.AsSpan(16)) != 0 || (flags & 1) == 0 ||
            U32(header.AsSpan(20)) > 1 || tiles.Count != declaredTiles)
            throw new IOException("Unsupported Maya IFF dimensions, bit depth, compression or tiles.");
        var pixels = new byte[checked(width * height * 4)];
        var covered = new bool[width * height];
        foreach (var tile in tiles)
        {
            if (tile.Length < 8) throw new IOException("Truncated Maya IFF tile.");
            var left = U16(tile); var top = U16(tile.AsSpan(2)); var right = U16(tile.AsSpan(4)); var bottom = U16(tile.AsSpan(6));
            if (right < left || bottom < top || right >= width || bottom >= height)
                throw new IOException("Invalid Maya IFF tile bounds.");
            var w = right - left + 1; var h = bottom - top + 1;
            var dimensions = checked(w * h);
            var rle = new byte[dimensions * channels];
            var input = 8;
            // A payload of at least w·h·channels bytes is taken as raw, so a 64×64 RGBA tile needs
            // 16384. Anything shorter is decoded as RLE, one channel plane at a time.
            if (tile.Length - 8 >= rle.Length)
                tile.AsSpan(8, rle.Length).CopyTo(rle);
            else
            for (var c = channels - 1; c >= 0; c--)
            {
                for (var decoded = 0; decoded < dimensions; )
                {
                    if (input >= tile.Length) throw new IOException("Truncated Maya IFF RLE.");
                    var control = tile[input++];
                    // The low seven bits plus one give the run length. With the high bit set, one
                    // byte repeats (0x83 0x10 gives four 0x10), otherwise that many literal bytes
                    // follow.
                    var count = (control & 0x7f) + 1;
                    if (count > dimensions - decoded) throw new IOException("Maya IFF RLE exceeds channel.");
                    if ((control & 0x80) != 0)
                    {
                        if (input >= tile.Length) throw new IOException("Truncated Maya IFF repeat.");
                        var value = tile[input++];
                        for (var i = 0; i < count; i++) rle[decoded++ * channels + channels - 1 - c] = value;
                    }
                    else
                    {
                        if (count > tile.Length - input) throw new IOException("Truncated Maya IFF literal.");
                        for (var i = 0; i < count; i++) rle[decoded++ * channels + channels - 1 - c] = tile[input++];
                    }
                }
            }
            for (var row = 0; row < h; row++)
                for (var column = 0; column < w; column++)
                {
                    // Tiles are bottom-up, so with height 100 the tile row at top 0, row 0 lands
                    // on image row 99.
                    var target = (height - 1 - top - row) * width + left + column;
                    if (covered[target]) throw new IOException("Overlapping Maya IFF tiles.");
                    covered[target] = true;
                    var source = (row * w + column) * channels;
                    for (var c = 0; c < channels; c++) pixels[target * 4 + c] = rle[source + channels - 1 - c];
                    // Three-channel tiles get opaque alpha.
                    if (channels == 3) pixels[target * 4 + 3] = 255;
                }
        }
        // Every pixel must belong to exactly one tile; overlaps were rejected above.
        if (covered.Any(p => !p)) throw new IOException("Incomplete Maya IFF tile coverage.");
        var first = new MagickImage(MagickColors.Transparent, (uint)width, (uint)height);
        first.ImportPixels(pixels, new PixelImportSettings((uint)width, (uint)height, StorageType.Char, PixelMapping.RGBA));
        first.Depth = 8;
        return [first];
    }
}

/// <summary>Binds the source DPI used by native CLI resize geometry.</summary>
/// <remarks>PDF pages use the 72 DPI point basis; other images use their
/// embedded density. Effects without the CLI resize marker are returned unchanged.</remarks>
internal static class NativeCliResizeSource
{
    /// <summary>
    /// Returns effects untouched without the marker. PDF input uses 72 DPI; other input uses
    /// Capture, and only the horizontal value is passed on.
    /// </summary>
    public static EffectSettings Bind(EffectSettings effects, IMagickImage<byte> image)
    {
        if (!PixillionCliResizeGeometry.HasMarker(effects))
            return effects;

        var renderedSource = image.Format == MagickFormat.Pdf
            ? new PdfSourceDensity(72, 72)
            : PdfSourceDensity.Capture(image);

        return PixillionCliResizeGeometry.WithSourceDpi(effects, renderedSource.X);
    }
}

/// <summary>Source density used by native CLI resizing.</summary>
internal readonly record struct PdfSourceDensity(double X, double Y)
{
    /// <summary>
    /// PDF gives 300; undefined units give 96; per-centimetre values are multiplied by 2.54, so
    /// 118.11 px/cm becomes about 300 DPI. A non-finite or non-positive axis falls back to 96.
    /// </summary>
    public static PdfSourceDensity Capture(IMagickImage<byte> image)
    {
        var metadata = image.Density;
        if (image.Format == MagickFormat.Pdf) return new PdfSourceDensity(300, 300);
        if (metadata.Units == DensityUnit.Undefined) return new PdfSourceDensity(96, 96);
        var units = metadata.Units == DensityUnit.PixelsPerCentimeter ? 2.54 : 1.0;
        var xDensity = metadata.X * units;
        var yDensity = metadata.Y * units;
        return new PdfSourceDensity(
            double.IsFinite(xDensity) && xDensity > 0 ? xDensity : 96,
            double.IsFinite(yDensity) && yDensity > 0 ? yDensity : 96);
    }
}
