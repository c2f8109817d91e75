using System.Text.Json;
using System.Text.Json.Serialization;

namespace PixBatch.Contracts;

public sealed record AppPreferences
{
    /// <summary>
    /// A newly created preferences object is stamped with the current schema version.
    /// </summary>
    public int SchemaVersion { get; init; } = SettingsSchema.Version;
    public EffectSettings Effects { get; init; } = new();
    // Retain unknown keys from a newer schema unchanged rather than discarding them.
    // Unknown properties and extension values are retained verbatim on rewrites.
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalSettings { get; init; }
    public EncodeSettings Encoding { get; init; } = new();
    public OutputSettings Output { get; init; } = new();
    /// <summary>
    /// This is evaluated for each new instance, so it captures the Pictures folder when the record
    /// is created.
    /// </summary>
    public string LastInputFolder { get; init; } = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
    public string UiLanguage { get; init; } = "en";
    public string UiTheme { get; init; } = "darkroom";
}
