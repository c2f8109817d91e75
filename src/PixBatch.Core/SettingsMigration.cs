using System.Text.Json;
using PixBatch.Contracts;

namespace PixBatch.Core;
/// <summary>Reads settings-v2.json or the legacy settings.json into the current schema; unknown keys stay in AdditionalSettings.</summary>
public static class SettingsMigration
{
    /// <summary>
    /// A JSON null counts as malformed. Older schema versions are only relabelled, and newer ones
    /// pass through unchanged.
    /// </summary>
    public static AppPreferences Read(string json)
    {
        var preferences = JsonSerializer.Deserialize<AppPreferences>(json, Protocol.Json) ?? throw new JsonException("Empty settings file.");
        return preferences.SchemaVersion < SettingsSchema.Version ? preferences with { SchemaVersion = SettingsSchema.Version } : preferences;
    }
}
