using System.Buffers.Binary;
using System.Buffers;
using ImageMagick;

namespace PixBatch.Worker;

internal static class IffCodec
{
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
        U32(file, (uint)(40 + body.Length));
        file.Write("ILBM"u8);
        Chunk(file, "BMHD"u8, bmhd);
        Chunk(file, "BODY"u8, body.GetBuffer().AsSpan(0, (int)body.Length));
    }

    private static void U32(Stream s, uint n) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteUInt32BigEndian(b, n); s.Write(b); }
    private static void Chunk(Stream s, ReadOnlySpan<byte> name, ReadOnlySpan<byte> data)
    {
        s.Write(name); U32(s, (uint)data.Length); s.Write(data);
        if ((data.Length & 1) != 0) { s.WriteByte(0); }
    }
}
