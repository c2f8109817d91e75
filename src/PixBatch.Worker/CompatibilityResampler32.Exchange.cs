/*
 * Resizes an image through an external helper process and recognises ICC profiles that count as
 * native sRGB. Before touching any pixels, TryResize checks the target size, the source profile,
 * that the helper exists and the helper's digest. Only after all of these pass does it export BGRA
 * bytes, block on the exchange and import the result. Every false return leaves the image
 * unchanged, so the caller can fall back to its own resize.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using ImageMagick;

namespace PixBatch.Worker;

// The pinned x86 GDI+ helper: found beside the worker, verified by its SHA-256, then exchanged with; false when it is absent.
internal static partial class CompatibilityResampler32
{
    internal static bool TryResize(IMagickImage<byte> image, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(image);
        if(Outside(image, width, height)) return false;
        var sourceProfile = image.GetColorProfile();
        if(sourceProfile is not null && !IsNativeSrgbProfile(sourceProfile.ToByteArray())) return false;
        string helper = HelperPath;
        if(!File.Exists(helper)) return false;
        using(var file = File.OpenRead(helper))
            if(Convert.ToHexStringLower(SHA256.HashData(file)) != ExpectedHelperSha256) return false;
        byte[] input;
        using(var pixels = image.GetPixels())
            input = pixels.ToByteArray(PixelMapping.BGRA) ?? throw new IOException("Unable to export resampler BGRA pixels.");
        // This blocks on the asynchronous exchange, and a null result is treated as a decline, not
        // an error.
        var output = ExchangeAsync(helper, input, (int)image.Width, (int)image.Height, width, height).GetAwaiter().GetResult();
        if(output is null) return false;
        Import(image, output, width, height); return true;
    }

    // The legacy profile itself, or any ICC profile whose colour tags hash to the native sRGB signature.
    internal static bool IsNativeSrgbProfile(byte[] profile)
    {
        if(Convert.ToHexStringLower(SHA256.HashData(profile)) == LegacySrgbProfileSha256) return true;
        if(profile.Length < 132) return false;
        // In the ICC tag table, the tag count follows the 128-byte header and is followed by
        // 12-byte entries of signature, offset and size. The count must be at most 1024 and the
        // whole table must fit inside the profile.
        uint count = BinaryPrimitives.ReadUInt32BigEndian(profile.AsSpan(128));
        if(count > 1024 || 132 + count * 12 > profile.Length) return false;
        using var signature = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach(var name in NativeColorTags)
            for(int entry = 132; entry < 132 + count * 12; entry += 12)
            {
                if(System.Text.Encoding.ASCII.GetString(profile, entry, 4) != name) continue;
                uint offset = BinaryPrimitives.ReadUInt32BigEndian(profile.AsSpan(entry + 4)), size = BinaryPrimitives.ReadUInt32BigEndian(profile.AsSpan(entry + 8));
                if((long)offset + size > profile.Length) return false;
                // The digest takes each matching tag's four-byte signature and then its data, in
                // NativeColorTags order, so profiles that store those tags in a different order
                // still hash alike.
                signature.AppendData(profile, entry, 4); signature.AppendData(profile, (int)offset, (int)size);
            }
        return Convert.ToHexStringLower(signature.GetHashAndReset()) == NativeSrgbColorSignature;
    }
}
