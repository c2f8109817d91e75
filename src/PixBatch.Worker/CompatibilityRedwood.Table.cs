using System.IO.Compression;

namespace PixBatch.Worker;

// The measured Redwood table, embedded as a Brotli resource and verified by its SHA-256; null (unavailable) when it is absent.
internal static partial class CompatibilityRedwood
{
    /// <summary>
    /// A missing resource yields null. A digest mismatch or unknown size throws, and Lazy caches
    /// that exception for every later access.
    /// </summary>
    private static Table Load()
    {
        using Stream resource = typeof(CompatibilityRedwood).Assembly.GetManifestResourceStream(TableResourceName);
        if (resource is null)
        {
            return null;
        }

        using var table = new MemoryStream();
        using (var brotli = new BrotliStream(resource, CompressionMode.Decompress))
        {
            brotli.CopyTo(table);
        }

        byte[] bytes = table.ToArray();
        VerifyDigest(bytes, ReferenceSha256);
        // 16,777,216 × 3 bytes is the full cube (layout 1); 2,829,056 × 3 is the per-channel
        // factored form (layout 0).
        return bytes.Length == DomainSize * 3 ? new Table(1, bytes)
            : bytes.Length == FactorEntries * 3 ? new Table(0, bytes)
            : throw new InvalidDataException("The measured Redwood table has an unknown layout.");
    }
}
