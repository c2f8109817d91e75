/*
 * Copies a bounded subset of TIFF-style metadata out of a RAW file and attaches it to an already
 * decoded image as an EXIF profile. Apply calls Read, which checks the byte-order mark and magic
 * number. Read then walks the first directory, and the Exif and GPS directories it points to,
 * through the local ParseDirectory. It keeps only listed tags whose value bytes together fit a
 * 60,000-byte budget. Read rebuilds a compact TIFF block in the source byte order, with the
 * directories packed after the header and out-of-line values after them, and wraps it in an
 * ExifProfile behind an "Exif" header. Apply marks orientation as top-left in that profile and on
 * the image, even when reading fails or finds nothing.
 */
#nullable enable
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using ImageMagick;

namespace PixBatch.Worker;

/// <summary>
/// Adds conventional EXIF for the already-displayed legacy RAW bitmap.
/// </summary>
internal static class CompatibilityRawMetadata
{
    /// <summary>
    /// Tags copied from the first directory; any other tag there is dropped, apart from the Exif
    /// and GPS pointers handled in ParseDirectory.
    /// </summary>
    private static readonly HashSet<ushort> MainTags =
    [
        0x010E, 0x010F, 0x0110, 0x011A, 0x011B, 0x0128, 0x0131, 0x0132,
        0x013B, 0x8298
    ];

    /// <summary>
    /// Tags copied from the Exif directory; the GPS directory uses no list and keeps tags up to
    /// 0x1F instead.
    /// </summary>
    private static readonly HashSet<ushort> ExifTags =
    [
        0x829A, 0x829D, 0x8822, 0x8827, 0x8830, 0x8831, 0x8832, 0x8833,
        0x9000, 0x9003, 0x9004, 0x9010, 0x9011, 0x9012, 0x9101, 0x9102,
        0x9201, 0x9202, 0x9203, 0x9204, 0x9205, 0x9206, 0x9207, 0x9208,
        0x9209, 0x920A, 0x9286, 0x9290, 0x9291, 0x9292, 0xA000, 0xA001,
        0xA20B, 0xA20E, 0xA20F, 0xA210, 0xA214, 0xA215, 0xA217, 0xA300,
        0xA301, 0xA302, 0xA401, 0xA402, 0xA403, 0xA404, 0xA405, 0xA406,
        0xA407, 0xA408, 0xA409, 0xA40A, 0xA40B, 0xA40C, 0xA420, 0xA430,
        0xA431, 0xA432, 0xA433, 0xA434, 0xA435
    ];

    internal static void Apply(string? path, MagickImage image)
    {
        try
        {
            // A null path skips reading, but the orientation reset after the try block still runs.
            ExifProfile? profile = path is null ? null : Read(path);
            if (profile is not null)
            {
                // Set to top-left so the stored tag agrees with the orientation given to the image
                // below.
                profile.SetValue(ExifTag.Orientation, (ushort)OrientationType.TopLeft);
                image.SetProfile(profile);
            }
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or MagickException or OverflowException)
        {
            // A malformed optional metadata block must not discard pixels that
            // were already decoded successfully.
        }

        // Runs after a caught exception as well, so the image is always marked top-left.
        image.Orientation = OrientationType.TopLeft;
    }

    private static ExifProfile? Read(string? path)
    {
        using var input = File.OpenRead(path!);
        byte[] tiff = ReadAt(input, 0, 8);
        // TIFF byte order: "II" is little-endian and "MM" big-endian; anything else yields no
        // profile.
        bool little = tiff[0] == 0x49 && tiff[1] == 0x49;
        if (!little && (tiff[0] != 0x4D || tiff[1] != 0x4D))
        {
            return null;
        }

        ushort U16(ReadOnlySpan<byte> value) =>
            little ? BinaryPrimitives.ReadUInt16LittleEndian(value) : BinaryPrimitives.ReadUInt16BigEndian(value);
        uint U32(ReadOnlySpan<byte> value) =>
            little ? BinaryPrimitives.ReadUInt32LittleEndian(value) : BinaryPrimitives.ReadUInt32BigEndian(value);
        void WriteU16(Span<byte> destination, ushort value)
        {
            if (little)
            {
                BinaryPrimitives.WriteUInt16LittleEndian(destination, value);
            }
            else
            {
                BinaryPrimitives.WriteUInt16BigEndian(destination, value);
            }
        }
        void WriteU32(Span<byte> destination, uint value)
        {
            if (little)
            {
                BinaryPrimitives.WriteUInt32LittleEndian(destination, value);
            }
            else
            {
                BinaryPrimitives.WriteUInt32BigEndian(destination, value);
            }
        }
        // The TIFF magic number 42 follows the byte-order mark, read in that byte order.
        if (U16(tiff.AsSpan(2)) != 42)
        {
            return null;
        }

        // Caps the total bytes of all kept values, inline ones included; an entry that would
        // exceed what is left is skipped, not fatal, so later smaller entries can still fit.
        const int MetadataLimit = 60_000;
        int remaining = MetadataLimit;
        // Shared across the three ParseDirectory calls, so a pointer back to an already parsed
        // directory yields an empty list instead of looping or duplicating entries.
        var seen = new HashSet<uint>();
        uint exifOffset = 0;
        uint gpsOffset = 0;
        // Returns copies of one directory's kept entries in file order, using offsets from the
        // file start. With root set it also records the Exif and GPS pointers into exifOffset and
        // gpsOffset, so the first directory must be parsed before the other two.
        List<Entry> ParseDirectory(uint offset, HashSet<ushort>? tags, bool root = false)
        {
            var found = new List<Entry>();
            if (offset == 0 || !seen.Add(offset))
            {
                return found;
            }

            ushort count = U16(ReadAt(input, offset, 2));
            // Bounds the record read to 4096 × 12 = 49,152 bytes.
            if (count > 4096)
            {
                throw new InvalidDataException("RAW metadata directory is too large.");
            }

            // The long cast keeps offset + 2 from wrapping in uint arithmetic.
            byte[] records = ReadAt(input, (long)offset + 2, checked(count * 12));
            // A repeated tag in one directory keeps only its first occurrence.
            var seenTags = new HashSet<ushort>();
            for (int i = 0; i < count; i++)
            {
                Span<byte> record = records.AsSpan(i * 12, 12);
                ushort tag = U16(record);
                ushort type = U16(record[2..]);
                uint entryCount = U32(record[4..]);
                // Pointers count only as a single 4-byte unsigned value. They are not kept as
                // entries and are re-added later only if their directory yields entries. Any other
                // form falls through to the tag filter, which drops it.
                if (root && type == 4 && entryCount == 1 && tag is 0x8769 or 0x8825)
                {
                    if (tag == 0x8769)
                    {
                        exifOffset = U32(record[8..]);
                    }
                    else
                    {
                        gpsOffset = U32(record[8..]);
                    }

                    continue;
                }

                if ((tags?.Contains(tag) ?? tag <= 0x1F) && seenTags.Add(tag))
                {
                    // Bytes per element for TIFF field types 1 to 12; unknown types map to 0 and
                    // are dropped.
                    int width = type switch
                    {
                        1 or 2 or 6 or 7 => 1,
                        3 or 8 => 2,
                        4 or 9 or 11 => 4,
                        5 or 10 or 12 => 8,
                        _ => 0
                    };
                    if (width == 0 || entryCount == 0)
                    {
                        continue;
                    }

                    // Example: type 5 with count 3 needs 3 × 8 = 24 bytes, read from the offset in
                    // the record's last four bytes; type 3 with count 2 needs 4 bytes and sits
                    // inline.
                    long size = checked((long)entryCount * width);
                    if (size > remaining)
                    {
                        continue;
                    }

                    // Raw bytes are copied without swapping, which holds because the rebuilt block
                    // reuses the source byte-order mark.
                    byte[] data = size <= 4
                        ? record.Slice(8, (int)size).ToArray()
                        : ReadAt(input, U32(record[8..]), (int)size);
                    remaining -= (int)size;
                    found.Add(new Entry(tag, type, entryCount, data));
                }
            }

            return found;
        }

        var main = ParseDirectory(U32(tiff.AsSpan(4)), MainTags, true);
        var exif = ParseDirectory(exifOffset, ExifTags);
        var gps = ParseDirectory(gpsOffset, null);
        // Nothing kept: null makes Apply leave the image's profiles alone.
        if (main.Count + exif.Count + gps.Count == 0)
        {
            return null;
        }
        // Placeholder pointer entries; their real offsets are written during layout below.
        if (exif.Count > 0)
        {
            main.Add(new Entry(0x8769, 4, 1, new byte[4]));
        }
        if (gps.Count > 0)
        {
            main.Add(new Entry(0x8825, 4, 1, new byte[4]));
        }

        // TIFF expects ascending tag order, and the appended pointers would otherwise sit last;
        // the Exif and GPS lists keep file order.
        main.Sort((a, b) => a.Tag.CompareTo(b.Tag));
        var directories = new[] { main, exif, gps };

        // Lays non-empty directories end to end from offset 8: 2 bytes of count, 12 per entry and
        // 4 for a next-directory offset left zero. Example: 3 main and 2 Exif entries give offsets
        // 8 and 50, with out-of-line data from 80.
        var offsets = new int[3];
        int dataOffset = 8;
        for (int i = 0; i < directories.Length; i++)
        {
            if (directories[i].Count > 0)
            {
                offsets[i] = dataOffset;
                dataOffset += 6 + directories[i].Count * 12;
            }
        }

        // Includes every byte charged to the budget, inline values too, so it can be larger than
        // needed; the final copy trims it to what was written.
        byte[] metadata = new byte[checked(dataOffset + 6 + MetadataLimit - remaining + 6)];
        metadata[0] = (byte)'E';
        metadata[1] = (byte)'x';
        metadata[2] = (byte)'i';
        metadata[3] = (byte)'f';
        // TIFF offsets written below are relative to this slice, not to the Exif header.
        Span<byte> tiffData = metadata.AsSpan(6);
        tiffData[0] = tiff[0];
        tiffData[1] = tiff[1];
        WriteU16(tiffData[2..], 42);
        WriteU32(tiffData[4..], 8);
        for (int directoryIndex = 0; directoryIndex < directories.Length; directoryIndex++)
        {
            var directory = directories[directoryIndex];
            if (directory.Count == 0)
            {
                continue;
            }

            WriteU16(tiffData[offsets[directoryIndex]..], (ushort)directory.Count);
            for (int entryIndex = 0; entryIndex < directory.Count; entryIndex++)
            {
                var entry = directory[entryIndex];
                Span<byte> record = tiffData.Slice(offsets[directoryIndex] + 2 + entryIndex * 12, 12);
                WriteU16(record, entry.Tag);
                WriteU16(record[2..], entry.Type);
                WriteU32(record[4..], entry.Count);
                if (directoryIndex == 0 && entry.Tag is 0x8769 or 0x8825)
                {
                    // Index 1 is the Exif directory and 2 the GPS directory, matching the
                    // directories array.
                    WriteU32(record[8..], (uint)offsets[entry.Tag == 0x8769 ? 1 : 2]);
                }
                else if (entry.Data.Length <= 4)
                {
                    entry.Data.CopyTo(record[8..]);
                }
                else
                {
                    // Out-of-line data is appended after all directories in entry order.
                    WriteU32(record[8..], (uint)dataOffset);
                    entry.Data.CopyTo(tiffData[dataOffset..]);
                    dataOffset += entry.Data.Length;
                }
            }
        }

        return new ExifProfile(metadata.AsSpan(0, dataOffset + 6).ToArray());
    }

    private static byte[] ReadAt(FileStream input, long offset, int count)
    {
        // Written as offset > Length - count so the check cannot overflow; the
        // InvalidDataException is swallowed by Apply.
        if (offset < 0 || count < 0 || offset > input.Length - count)
        {
            throw new InvalidDataException("RAW metadata lies outside its container.");
        }

        input.Position = offset;
        var value = new byte[count];
        // ReadExactly throws if the stream ends early rather than returning fewer bytes.
        input.ReadExactly(value);
        return value;
    }

    /// <summary>
    /// Count is the element count from the file; Data holds the raw value bytes in source byte
    /// order.
    /// </summary>
    private sealed record Entry(ushort Tag, ushort Type, uint Count, byte[] Data);
}
