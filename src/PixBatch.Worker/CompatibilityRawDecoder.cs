using System.ComponentModel;
using System.Diagnostics;
using ImageMagick;

namespace PixBatch.Worker;

/// <summary>
/// Decodes camera RAW as the legacy renderer does, through dcraw 9.28 (the dcraw package): 8-bit sRGB, camera white
/// balance, non-square pixels stretched and the frame turned upright. Answers false when dcraw is absent or fails.
/// </summary>
internal static class CompatibilityRawDecoder
{
    internal static bool TryRead(string path, out MagickImage image)
    {
        image = null;
        // -c writes the image to standard output and -w applies the camera white balance; the
        // output is a binary PPM.
        var ppm = Dcraw("-c", "-w", path);
        // When dcraw is absent, fails, or writes nothing, this returns false and image stays null.
        if (ppm is not { Length: > 0 }) return false;
        image = new MagickImage(ppm, MagickFormat.Ppm);
        return true;
    }

    /// <summary>The raster format a file with a RAW extension really holds (a renamed camera JPEG, say); null for RAW data.</summary>
    internal static MagickFormat? RasterSignature(string path)
    {
        var header = new byte[8];
        // A file shorter than eight bytes reads without error, and the unread header bytes stay
        // zero.
        using (var file = File.OpenRead(path)) file.ReadAtLeast(header, header.Length, false);
        return header switch
        {
            [0xFF, 0xD8, 0xFF, ..] => MagickFormat.Jpeg,
            [0x89, (byte)'P', (byte)'N', (byte)'G', ..] => MagickFormat.Png,
            [(byte)'G', (byte)'I', (byte)'F', (byte)'8', ..] => MagickFormat.Gif,
            [(byte)'B', (byte)'M', ..] => MagickFormat.Bmp,
            _ => null
        };
    }

    /// <summary>dcraw's standard output, or null when dcraw is not installed or fails.</summary>
    internal static byte[] Dcraw(params string[] arguments)
    {
        var start = new ProcessStartInfo("dcraw") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        Process process;
        // A Win32Exception here means dcraw could not be started, usually because it is not
        // installed.
        try { process = Process.Start(start); }
        catch (Win32Exception) { return null; }
        using (process)
        {
            // Standard error drains concurrently, because reading the two pipes one after the
            // other can stall dcraw once the unread pipe fills.
            var error = process.StandardError.ReadToEndAsync();
            using var output = new MemoryStream();
            // The base stream is copied directly rather than through a text reader, because the
            // PPM output is binary.
            process.StandardOutput.BaseStream.CopyTo(output);
            process.WaitForExit();
            // A nonzero exit discards any partial output.
            return process.ExitCode == 0 ? output.ToArray() : null;
        }
    }
}
