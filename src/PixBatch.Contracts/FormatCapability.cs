/*
 * Describes one format key's read and write support, with an optional note.
 */
namespace PixBatch.Contracts;

public sealed record FormatCapability(string Key, bool CanRead, bool CanWrite, string Note = "");
