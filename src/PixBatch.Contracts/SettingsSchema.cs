/*
 * Holds the settings schema version as a const, which referencing assemblies embed at compile
 * time.
 */
namespace PixBatch.Contracts;

public static class SettingsSchema
{
    public const int Version = 2;
}
