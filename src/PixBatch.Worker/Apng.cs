/*
 * Converts between animated PNG files and Magick.NET image collections. The reader splits the PNG
 * chunks into frames and rebuilds each frame as a standalone PNG from the file's header and colour
 * chunks. It composites each frame onto a full-size canvas by its offset and blend mode and keeps
 * a copy before applying the frame's dispose mode. The writer encodes each frame to PNG, keeps the
 * first frame's header chunks, adds acTL and one fcTL per frame, and writes later frames' data as
 * fdAT.
 */
using System.Buffers.Binary;
using System.Text;
using ImageMagick;

namespace PixBatch.Worker;

/// <summary>Reads animated PNG (acTL, fcTL, fdAT) into full-canvas frames, disposal and blending applied.</summary>
internal static class ApngReader
{
    /// <summary>
    /// Chunks found before the first IDAT are copied into every rebuilt frame, so palette,
    /// transparency and colour handling match the file.
    /// </summary>
    static readonly HashSet<string> Shared = ["PLTE", "tRNS", "gAMA", "cHRM", "sRGB", "iCCP", "sBIT", "pHYs"];

    public static bool IsAnimated(string path)
    {
        if (!PngTextMetadata.IsPng(path)) return false;
        using var file = File.OpenRead(path);
        // Skips the 8-byte signature. Each chunk starts with a 4-byte big-endian length and a
        // 4-byte type, and the jump below also skips the 4-byte CRC.
        file.Position = 8;
        var header = new byte[8];
        while (file.ReadAtLeast(header, 8, false) == 8)
        {
            var type = Encoding.ASCII.GetString(header, 4, 4);
            if (type == "acTL") return true;
            // acTL must come before the image data, so reaching IDAT first means the PNG is not
            // animated.
            if (type == "IDAT") return false;
            file.Position += BinaryPrimitives.ReadUInt32BigEndian(header) + 4L;
        }
        return false;
    }

    public static MagickImageCollection Read(string path, bool firstOnly)
    {
        var png = File.ReadAllBytes(path);
        var chunks = PngTextMetadata.Chunks(png).ToList();
        if (chunks.Count == 0 || chunks[0].Type != "IHDR") throw new IOException("APNG 缺少文件头。");
        var header = chunks[0].Data;
        // acTL holds the frame count and then the play count; the play count (0 for endless) is
        // set on every frame. First throws when the file has no acTL.
        uint plays = BinaryPrimitives.ReadUInt32BigEndian(chunks.First(c => c.Type == "acTL").Data.AsSpan(4));
        var shared = chunks.TakeWhile(c => c.Type != "IDAT").Where(c => Shared.Contains(c.Type)).ToList();
        // Each frame: its fcTL and its image data (IDAT for the default image, fdAT without sequence numbers).
        var frames = new List<(byte[] Control, MemoryStream Data)>();
        foreach (var (type, data) in chunks)
        {
            // An IDAT before any fcTL belongs to no frame and is dropped; fdAT data loses its
            // leading 4-byte sequence number.
            if (type == "fcTL") frames.Add((data, new MemoryStream()));
            else if (type == "IDAT" && frames.Count > 0) frames[^1].Data.Write(data);
            else if (type == "fdAT" && frames.Count > 0) frames[^1].Data.Write(data, 4, data.Length - 4);
        }
        if (frames.Count == 0) throw new IOException("APNG 没有动画帧。");
        var result = new MagickImageCollection();
        IMagickImage<byte> canvas = new MagickImage(MagickColors.Transparent, BinaryPrimitives.ReadUInt32BigEndian(header), BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(4)));
        // Outputs are clones, so the canvas is disposed either way, and on error the partly filled
        // collection is disposed too.
        try
        {
            for (int index = 0; index < frames.Count; index++)
            {
                var control = frames[index].Control.AsSpan();
                // After its sequence number, fcTL holds width, height, x and y offsets, delay
                // numerator and denominator, then the dispose and blend bytes.
                uint width = BinaryPrimitives.ReadUInt32BigEndian(control[4..]), height = BinaryPrimitives.ReadUInt32BigEndian(control[8..]);
                int x = (int)BinaryPrimitives.ReadUInt32BigEndian(control[12..]), y = (int)BinaryPrimitives.ReadUInt32BigEndian(control[16..]);
                ushort delay = BinaryPrimitives.ReadUInt16BigEndian(control[20..]), ticks = BinaryPrimitives.ReadUInt16BigEndian(control[22..]);
                byte dispose = control[24], blend = control[25];
                // The frame on its own: a PNG of the frame's size with the file's colour chunks.
                using var fragment = new MemoryStream();
                fragment.Write(ImageValidation.PngSignature);
                // Cloned so the frame's width and height can overwrite the first 8 bytes without
                // changing the file header.
                var frameHeader = (byte[])header.Clone();
                BinaryPrimitives.WriteUInt32BigEndian(frameHeader, width); BinaryPrimitives.WriteUInt32BigEndian(frameHeader.AsSpan(4), height);
                PngTextMetadata.WriteChunk(fragment, "IHDR", frameHeader);
                foreach (var (type, data) in shared) PngTextMetadata.WriteChunk(fragment, type, data);
                PngTextMetadata.WriteChunk(fragment, "IDAT", frames[index].Data.ToArray());
                PngTextMetadata.WriteChunk(fragment, "IEND", []);
                using var part = new MagickImage(fragment.ToArray(), MagickFormat.Png);
                // Dispose 2 restores the canvas to how it was before this frame. On the first
                // frame it clears the region instead, as the APNG rules require.
                var previous = dispose == 2 && index > 0 ? canvas.Clone() : null;
                // Blend 0 replaces the region's pixels including alpha; any other value draws the
                // frame over the canvas.
                canvas.Composite(part, x, y, blend == 0 ? CompositeOperator.Copy : CompositeOperator.Over);
                var output = canvas.Clone();
                output.Format = MagickFormat.APng;
                output.Density = part.Density;
                output.AnimationDelay = delay;
                // A zero denominator means hundredths of a second.
                output.AnimationTicksPerSecond = ticks == 0 ? 100 : ticks;
                output.AnimationIterations = plays;
                if (output.IsOpaque) output.Alpha(AlphaOption.Off);
                result.Add(output);
                if (firstOnly) break;
                // Dispose 1 clears the frame's region to transparent after the output was
                // captured; dispose 0 leaves the canvas as it is.
                if (previous is not null) { canvas.Dispose(); canvas = previous; }
                else if (dispose != 0)
                {
                    using var clear = new MagickImage(MagickColors.Transparent, width, height);
                    canvas.Composite(clear, x, y, CompositeOperator.Copy);
                }
            }
            PngTextMetadata.Attach(result[0], png);
            return result;
        }
        catch { result.Dispose(); throw; }
        finally { canvas.Dispose(); }
    }
}

/// <summary>Writes same-size frames as an animated PNG: the first frame is the default image.</summary>
internal static class ApngWriter
{
    public static void Write(string path, MagickImageCollection images)
    {
        // Every frame shares the first frame's IHDR, so if any frame has alpha then all frames are
        // encoded as 8-bit RGBA; otherwise all are 8-bit RGB.
        bool alpha = images.Any(image => image.HasAlpha);
        using var file = File.Create(path);
        file.Write(ImageValidation.PngSignature);
        uint sequence = 0;
        for (int index = 0; index < images.Count; index++)
        {
            using var frame = images[index].Clone();
            frame.RemoveProfile(PngTextMetadata.Profile);
            if (alpha) frame.Alpha(AlphaOption.Set);
            frame.ColorType = alpha ? ColorType.TrueColorAlpha : ColorType.TrueColor;
            frame.Settings.SetDefine(MagickFormat.Png, "color-type", alpha ? "6" : "2");
            frame.Settings.SetDefine(MagickFormat.Png, "bit-depth", "8");
            var chunks = PngTextMetadata.Chunks(frame.ToByteArray(MagickFormat.Png)).ToList();
            if (index == 0)
            {
                // Only the first frame contributes header and colour chunks, and acTL is inserted
                // right after IHDR, ahead of any image data.
                foreach (var (type, data) in chunks.TakeWhile(c => c.Type != "IDAT"))
                {
                    PngTextMetadata.WriteChunk(file, type, data);
                    if (type != "IHDR") continue;
                    var animation = new byte[8];
                    BinaryPrimitives.WriteUInt32BigEndian(animation, (uint)images.Count);
                    BinaryPrimitives.WriteUInt32BigEndian(animation.AsSpan(4), images[0].AnimationIterations);
                    PngTextMetadata.WriteChunk(file, "acTL", animation);
                }
                file.Write(PngTextMetadata.TextChunks(images[0]));
            }
            var control = new byte[26];
            // fcTL and fdAT share one rising sequence number. Offsets, dispose and blend stay 0.
            BinaryPrimitives.WriteUInt32BigEndian(control, sequence++);
            BinaryPrimitives.WriteUInt32BigEndian(control.AsSpan(4), frame.Width);
            BinaryPrimitives.WriteUInt32BigEndian(control.AsSpan(8), frame.Height);
            BinaryPrimitives.WriteUInt16BigEndian(control.AsSpan(20), (ushort)Math.Min(frame.AnimationDelay, ushort.MaxValue));
            // Clamped to at least 1 so the denominator is never 0, which readers treat as 100.
            BinaryPrimitives.WriteUInt16BigEndian(control.AsSpan(22), (ushort)Math.Clamp(frame.AnimationTicksPerSecond, 1, ushort.MaxValue));
            PngTextMetadata.WriteChunk(file, "fcTL", control);
            foreach (var (type, data) in chunks.Where(c => c.Type == "IDAT"))
            {
                // The first frame's fcTL comes before plain IDAT, which makes the default image
                // the first animation frame.
                if (index == 0) { PngTextMetadata.WriteChunk(file, "IDAT", data); continue; }
                var frameData = new byte[data.Length + 4];
                BinaryPrimitives.WriteUInt32BigEndian(frameData, sequence++);
                data.CopyTo(frameData, 4);
                PngTextMetadata.WriteChunk(file, "fdAT", frameData);
            }
        }
        PngTextMetadata.WriteChunk(file, "IEND", []);
    }
}
