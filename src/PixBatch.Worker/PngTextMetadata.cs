using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using ImageMagick;

namespace PixBatch.Worker;

/// <summary>
/// Carries a PNG's text chunks (tEXt, zTXt, iTXt) across a conversion byte for byte. The decoder turns them into
/// lossy attributes (iTXt loses its UTF-8 text and language), so they ride on the image as a profile instead:
/// Strip drops them with the rest of the metadata, PNG and APNG outputs get the chunks back as they were, and GIF
/// keeps their text as a comment extension.
/// </summary>
internal static class PngTextMetadata
{
    internal const string Profile = "pixbatch-png-text";
    const string Artifact = "pixbatch:png-text";

    public static bool IsPng(string path)
    {
        var header = new byte[8];
        using var file = File.OpenRead(path);
        return file.ReadAtLeast(header, 8, false) == 8 && header.AsSpan().SequenceEqual(ImageValidation.PngSignature);
    }

    public static void ReadPng(string path, MagickImageCollection set)
    {
        set.Read(path);
        // Only the first frame carries the text chunks.
        if (set.Count > 0) Attach(set[0], File.ReadAllBytes(path));
    }

    /// <summary>Keeps the text chunks of a PNG file on the image decoded from it.</summary>
    internal static void Attach(IMagickImage<byte> image, byte[] png)
    {
        using var chunks = new MemoryStream();
        foreach (var (type, data) in Chunks(png))
        {
            if (type is not ("tEXt" or "zTXt" or "iTXt")) continue;
            int zero = Array.IndexOf(data, (byte)0);
            // Skips chunks with no separator or with an empty keyword.
            if (zero < 1) continue;
            var keyword = Encoding.Latin1.GetString(data, 0, zero);
            // Embedded EXIF, XMP and ICC text stays with the decoder's own profiles, file dates with its own dates.
            if (keyword.StartsWith("Raw profile type", StringComparison.Ordinal) || keyword.StartsWith("date:", StringComparison.Ordinal) || keyword == "XML:com.adobe.xmp") continue;
            // The decoder's own attribute for this keyword is removed so the text is not written
            // twice.
            image.RemoveAttribute(keyword);
            // Chunks are kept without CRCs, which are recomputed when the chunks are written back.
            WriteChunk(chunks, type, data, false);
        }
        if (chunks.Length > 0) image.SetProfile(new ImageProfile(Profile, chunks.ToArray()));
    }

    /// <summary>The kept text chunks as complete PNG chunks (with CRC), empty when there are none.</summary>
    internal static byte[] TextChunks(IMagickImage<byte> image)
    {
        var profile = image.GetProfile(Profile)?.ToByteArray();
        if (profile is null) return [];
        using var chunks = new MemoryStream();
        foreach (var (type, data) in Chunks(profile, true)) WriteChunk(chunks, type, data, true);
        return chunks.ToArray();
    }

    public static void Write(string path, IMagickImage<byte> image)
    {
        var text = TextChunks(image);
        if (text.Length == 0) { image.Write(path, MagickFormat.Png); return; }
        using var clone = image.Clone();
        // The profile is removed only from the clone, so the encoder does not embed it and the
        // caller's image keeps it.
        clone.RemoveProfile(Profile);
        var png = clone.ToByteArray(MagickFormat.Png);
        // Text chunks go before the first IDAT. After the 8-byte signature, each chunk takes its
        // data plus 12 bytes, so a 13-byte IHDR puts IDAT at 33.
        int idat = 8;
        foreach (var (type, data) in Chunks(png)) { if (type == "IDAT") break; idat += data.Length + 12; }
        using var file = File.Create(path);
        file.Write(png, 0, idat); file.Write(text); file.Write(png, idat, png.Length - idat);
    }

    /// <summary>Other encoders would embed the profile as raw data: keep the chunks aside for FinishGif instead.</summary>
    public static void PrepareOtherFormat(IMagickImage<byte> image)
    {
        var profile = image.GetProfile(Profile)?.ToByteArray();
        if (profile is null) return;
        image.RemoveProfile(Profile);
        // Artifacts hold strings, so the chunk list is carried as Base64.
        image.SetArtifact(Artifact, Convert.ToBase64String(profile));
    }

    /// <summary>Adds the kept text as one GIF comment extension ("keyword: text" lines) after the global colour table.</summary>
    public static void FinishGif(string path, IMagickImage<byte> image)
    {
        var kept = image.GetArtifact(Artifact);
        if (string.IsNullOrEmpty(kept)) return;
        var lines = Chunks(Convert.FromBase64String(kept), true).Select(chunk => Text(chunk.Type, chunk.Data));
        var comment = Encoding.UTF8.GetBytes(string.Join("\n", lines));
        var gif = File.ReadAllBytes(path);
        // The header is 6 bytes plus a 7-byte screen descriptor. If bit 0x80 of byte 10 is set, a
        // global colour table of 3 << (n+1) bytes follows, which is 768 bytes for n=7.
        int start = 13 + ((gif[10] & 0x80) != 0 ? 3 << ((gif[10] & 7) + 1) : 0);
        using var file = File.Create(path);
        file.Write(gif, 0, start);
        file.Write([0x21, 0xFE]);
        // Comment data goes in sub-blocks of at most 255 bytes, each with a length byte, so 600
        // bytes become 255, 255 and 90 followed by a zero terminator.
        for (int i = 0; i < comment.Length; i += 255)
        {
            int length = Math.Min(255, comment.Length - i);
            file.WriteByte((byte)length); file.Write(comment, i, length);
        }
        file.WriteByte(0);
        file.Write(gif, start, gif.Length - start);
    }

    static string Text(string type, byte[] data)
    {
        int zero = Array.IndexOf(data, (byte)0);
        string keyword = Encoding.Latin1.GetString(data, 0, zero);
        if (type == "tEXt") return keyword + ": " + Encoding.Latin1.GetString(data, zero + 1, data.Length - zero - 1);
        // zTXt has a compression method byte after the keyword's NUL, so the compressed data
        // starts two bytes later.
        if (type == "zTXt") return keyword + ": " + Encoding.Latin1.GetString(Inflate(data.AsSpan(zero + 2)));
        // iTXt: keyword, compression flag and method, language tag, translated keyword, UTF-8 text.
        bool compressed = data[zero + 1] != 0;
        // The language tag starts after the flag and method bytes, and both it and the translated
        // keyword end with NUL.
        int language = Array.IndexOf(data, (byte)0, zero + 3), translated = Array.IndexOf(data, (byte)0, language + 1);
        var body = data.AsSpan(translated + 1);
        return keyword + ": " + Encoding.UTF8.GetString(compressed ? Inflate(body) : body.ToArray());
    }

    static byte[] Inflate(ReadOnlySpan<byte> data)
    {
        using var output = new MemoryStream();
        using (var zlib = new ZLibStream(new MemoryStream(data.ToArray()), CompressionMode.Decompress)) zlib.CopyTo(output);
        return output.ToArray();
    }

    /// <summary>The chunks of a PNG file, or of a kept list (no signature, no CRCs).</summary>
    internal static IEnumerable<(string Type, byte[] Data)> Chunks(byte[] png, bool kept = false)
    {
        // Kept lists carry no signature and no CRCs.
        int crc = kept ? 0 : 4;
        for (int position = kept ? 0 : 8; position + 8 <= png.Length;)
        {
            // A length of 2^31 or more throws rather than going negative.
            int length = checked((int)BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(position)));
            // The chunk data and its CRC must fit in the bytes left.
            if (length > png.Length - position - 8 - crc) throw new IOException("PNG 块长度超出文件。");
            var type = Encoding.ASCII.GetString(png, position + 4, 4);
            yield return (type, png.AsSpan(position + 8, length).ToArray());
            // Anything after IEND is ignored.
            if (type == "IEND") yield break;
            position += 8 + length + crc;
        }
    }

    internal static void WriteChunk(Stream output, string type, ReadOnlySpan<byte> data, bool crc = true)
    {
        Span<byte> number = stackalloc byte[4];
        var kind = Encoding.ASCII.GetBytes(type);
        BinaryPrimitives.WriteUInt32BigEndian(number, (uint)data.Length);
        output.Write(number); output.Write(kind); output.Write(data);
        if (!crc) return;
        // The CRC covers the type and data, not the length.
        BinaryPrimitives.WriteUInt32BigEndian(number, ImageValidation.Crc(kind, data));
        output.Write(number);
    }
}
