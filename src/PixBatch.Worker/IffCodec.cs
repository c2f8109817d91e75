/*
 * Decodes IFF images into a one-image Magick collection and encodes ILBM. Read passes FOR4 files
 * to MayaIff. For ILBM it walks the FORM chunks, decompresses BODY into interleaved bitplanes and
 * converts each pixel to RGBA. WriteIlbm goes the other way, always writing uncompressed 24-plane
 * data plus an optional mask plane, framed by U32 and Chunk.
 */
using System.Buffers.Binary;
using System.Buffers;
using ImageMagick;

namespace PixBatch.Worker;

internal static class IffCodec
{
    /// <summary>Maya IFF (FOR4) through MayaIff; ILBM (FORM): 1-8 planes with CMAP or 24 planes, optional mask plane, uncompressed or ByteRun1.</summary>
    public static MagickImageCollection Read(string path)
    {
        var data = File.ReadAllBytes(path);
        if (data.AsSpan().StartsWith("FOR4"u8))
        {
            return MayaIff.Read(path);
        }
        if (data.Length < 12 || !data.AsSpan().StartsWith("FORM"u8) || !data.AsSpan(8, 4).SequenceEqual("ILBM"u8))
        {
            throw new IOException("Invalid IFF container.");
        }
        byte[] header = null, palette = [], body = null;
        // Each chunk holds a 4-byte ID, a big-endian length and data padded to an even size.
        // Unknown chunks are skipped, a repeated chunk replaces the earlier one, and a length
        // above int.MaxValue throws at the checked cast.
        for (var p = 12; p + 8 <= data.Length;)
        {
            var length = checked((int)BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(p + 4)));
            if (length > data.Length - p - 8) throw new IOException("IFF chunk outside container.");
            var chunk = data.AsSpan(p + 8, length).ToArray();
            if (data.AsSpan(p, 4).SequenceEqual("BMHD"u8)) header = chunk;
            else if (data.AsSpan(p, 4).SequenceEqual("CMAP"u8)) palette = chunk;
            else if (data.AsSpan(p, 4).SequenceEqual("BODY"u8)) body = chunk;
            p += 8 + length + (length & 1);
        }
        if (header is null || header.Length < 20 || body is null) throw new IOException("ILBM header or body is missing.");
        // BMHD keeps width and height at bytes 0 and 2, plane count at 8, masking at 9 and
        // compression at 10. Only masking value 1 adds a plane.
        int width = BinaryPrimitives.ReadUInt16BigEndian(header), height = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)), planes = header[8];
        var mask = header[9] == 1;
        if (width == 0 || height == 0 || planes is not (>= 1 and <= 8 or 24) || header[10] > 1) throw new IOException("Unsupported ILBM size, depth or compression.");
        // Plane rows pad to 16 bits, so a 20-pixel row takes (20 + 15) / 16 * 2 = 4 bytes. Each
        // scanline holds every plane row in turn, followed by the mask row.
        var row = (width + 15) / 16 * 2;
        var stride = row * (planes + (mask ? 1 : 0));
        var raw = new byte[checked(stride * height)];
        var used = header[10] == 0 ? Math.Min(raw.Length, body.Length) : 0;
        body.AsSpan(0, used).CopyTo(raw);
        // In ByteRun1, a control byte n from 0 to 127 copies the next n + 1 bytes, and n from -1
        // to -127 repeats the next byte 1 - n times (n = -3 gives 4 copies). A value of -128 is
        // skipped, and runs that would pass the end of the image or the body throw.
        for (var i = 0; header[10] == 1 && used < raw.Length && i < body.Length;)
        {
            int n = (sbyte)body[i++], count = n >= 0 ? n + 1 : 1 - n;
            if (n == -128) continue;
            if (count > raw.Length - used || (n >= 0 ? count : 1) > body.Length - i) throw new IOException("ILBM ByteRun1 data exceeds the image.");
            if (n >= 0) { body.AsSpan(i, count).CopyTo(raw.AsSpan(used)); i += count; }
            else raw.AsSpan(used, count).Fill(body[i++]);
            used += count;
        }
        if (used < raw.Length) throw new IOException("Truncated ILBM body.");
        var pixels = new byte[checked(width * height * 4)];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                bool Bit(int plane) => (raw[y * stride + plane * row + x / 8] & (0x80 >> x % 8)) != 0;
                var value = 0;
                for (var plane = 0; plane < planes; plane++) value |= Bit(plane) ? 1 << plane : 0;
                var target = (y * width + x) * 4;
                // Plane 0 is the lowest bit of the value. With 24 planes, planes 0–7, 8–15 and
                // 16–23 give red, green and blue. Otherwise the value indexes CMAP triples, and an
                // index past the palette falls back to grey: 4 planes and value 5 give 5 * 255 /
                // 15 = 85.
                for (var c = 0; c < 3; c++) pixels[target + c] = planes == 24 ? (byte)(value >> c * 8) : value * 3 + c < palette.Length ? palette[value * 3 + c] : (byte)(value * 255 / ((1 << planes) - 1));
                // A clear mask bit makes the pixel transparent. Without a mask, alpha is switched
                // off after import.
                pixels[target + 3] = mask && !Bit(planes) ? (byte)0 : (byte)255;
            }
        }
        var image = new MagickImage(MagickColors.Transparent, (uint)width, (uint)height);
        image.ImportPixels(pixels, new PixelImportSettings((uint)width, (uint)height, StorageType.Char, PixelMapping.RGBA));
        if (!mask) image.Alpha(AlphaOption.Off);
        return [image];
    }

    public static void WriteIlbm(string path, IMagickImage<byte> image)
    {
        var width = checked((int)image.Width);
        var height = checked((int)image.Height);
        if (width > ushort.MaxValue / 2 || height > ushort.MaxValue / 2)
        {
            throw new IOException("IFF dimensions must not exceed 32767 pixels.");
        }
        using var pixels = image.GetPixels();
        var bytes = pixels.ToByteArray(PixelMapping.RGBA);
        var alpha = image.HasAlpha;
        var row = (width + 15) / 16 * 2;
        // The size is estimated as row bytes times height times planes. Width 1000 with alpha
        // gives 126 * height * 25 bytes.
        if ((long)row * height * (alpha ? 25L : 24L) > 512L * 1024L * 1024L)
        {
            throw new IOException("IFF output exceeds the 512 MiB limit.");
        }
        using var body = new MemoryStream();
        var line = new byte[row];
        for (var y = 0; y < height; y++)
        {
            for (var plane = 0; plane < (alpha ? 25 : 24); plane++)
            {
                Array.Clear(line);
                for (var x = 0; x < width; x++)
                {
                    // Plane p takes bit p % 8 of RGBA channel p / 8, the layout Read expects.
                    // Plane 24 is the mask, set where alpha is at least 128.
                    var set = plane == 24 ? bytes[(y * width + x) * 4 + 3] >= 128 : ((bytes[(y * width + x) * 4 + plane / 8] >> plane % 8) & 1) != 0;
                    if (set)
                    {
                        line[x / 8] |= (byte)(0x80 >> x % 8);
                    }
                }
                body.Write(line);
            }
        }
        var bmhd = new byte[20];
        BinaryPrimitives.WriteUInt16BigEndian(bmhd, (ushort)width);
        BinaryPrimitives.WriteUInt16BigEndian(bmhd.AsSpan(2), (ushort)height);
        bmhd[8] = 24;
        bmhd[9] = (byte)(alpha ? 1 : 0);
        bmhd[14] = bmhd[15] = 1;
        BinaryPrimitives.WriteUInt16BigEndian(bmhd.AsSpan(16), (ushort)width);
        BinaryPrimitives.WriteUInt16BigEndian(bmhd.AsSpan(18), (ushort)height);
        using var file = File.Create(path);
        file.Write("FORM"u8);
        // The FORM size counts the ILBM tag (4), the BMHD chunk (8 + 20) and the BODY header (8)
        // plus the body. Because row is always even, the body needs no pad byte.
        U32(file, (uint)(40 + body.Length));
        file.Write("ILBM"u8);
        Chunk(file, "BMHD"u8, bmhd);
        Chunk(file, "BODY"u8, body.GetBuffer().AsSpan(0, (int)body.Length));
    }

    private static void U32(Stream s, uint n) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteUInt32BigEndian(b, n); s.Write(b); }
    /// <summary>
    /// The stored length leaves out the zero pad byte that follows odd-sized data.
    /// </summary>
    private static void Chunk(Stream s, ReadOnlySpan<byte> name, ReadOnlySpan<byte> data)
    {
        s.Write(name); U32(s, (uint)data.Length); s.Write(data);
        if ((data.Length & 1) != 0) { s.WriteByte(0); }
    }
}
