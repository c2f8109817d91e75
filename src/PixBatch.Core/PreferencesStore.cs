/*
 * Loads and saves application preferences as JSON in a per-user file, reading a legacy file when
 * the current one is missing. Load repairs missing or out-of-range values, and Save writes through
 * a temporary file.
 */
using PixBatch.Contracts;
using System.Text.Json;

namespace PixBatch.Core;
public sealed class PreferencesStore
{
    /// <summary>
    /// The legacy path applies only with the default path, so a custom path given without
    /// legacyPath has no fallback.
    /// </summary>
    public PreferencesStore(string? path = null, string? legacyPath = null) { PathName = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PixBatch", "settings-v2.json"); LegacyPath = legacyPath ?? (path is null ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PixBatch", "settings.json") : null); }
    public string PathName { get; } public string? LegacyPath { get; }
    /// <summary>
    /// Load repairs values: an unknown format becomes png, quality 0 becomes 1, bit depth 12
    /// becomes 8, and PdfDpi 5000 becomes 2400. Only IO, JSON and access errors are swallowed, and
    /// they return defaults.
    /// </summary>
    public AppPreferences Load()
    { try { string? path = File.Exists(PathName) ? PathName : LegacyPath; AppPreferences prefs = path is not null && File.Exists(path) ? SettingsMigration.Read(File.ReadAllText(path)) : new(); EncodeSettings encoding = prefs.Encoding ?? new(); OutputSettings output = prefs.Output ?? new(); encoding = encoding with { Png = encoding.Png ?? new(), Bmp = encoding.Bmp ?? new(), Tiff = encoding.Tiff ?? new(), IconEntries = encoding.IconEntries ?? [], IconSizes = encoding.IconSizes ?? [16,24,32,48] }; return prefs with { Encoding = encoding with { Format = FormatCatalog.IsKnown(encoding.Format ?? "") ? FormatCatalog.Normalize(encoding.Format ?? "png") : "png", Quality = Math.Clamp(encoding.Quality, 1, 100), BitDepth = encoding.BitDepth == 16 ? 16 : 8, PdfDpi = Math.Clamp(encoding.PdfDpi, 36, 2400) }, Output = output with { Folder = string.IsNullOrWhiteSpace(output.Folder) ? new OutputSettings().Folder : output.Folder, NumberTemplate = string.IsNullOrWhiteSpace(output.NumberTemplate) ? "%filename%-%number%" : output.NumberTemplate } }; } catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return new(); } }
    public void Save(AppPreferences preferences)
    {
        if (preferences.SchemaVersion != SettingsSchema.Version) throw new NotSupportedException("Cannot write an unsupported settings schema.");
        if (File.Exists(PathName))
        {
            // A current file that fails to parse is copied to a uniquely named .bak file before it
            // is replaced, so it can still be recovered.
            try { _ = SettingsMigration.Read(File.ReadAllText(PathName)); } catch (JsonException) { File.Copy(PathName, PathName + ".invalid-" + Guid.NewGuid().ToString("N") + ".bak"); }
        }
        string folder = Path.GetDirectoryName(Path.GetFullPath(PathName))!;
        Directory.CreateDirectory(folder);
        // The temporary file sits in the target folder, so File.Move stays within one volume, and
        // the finally block removes it if the write or the move failed.
        string tmp = Path.Combine(folder, ".settings-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            File.WriteAllText(tmp, JsonSerializer.Serialize(preferences, new JsonSerializerOptions(Protocol.Json) { WriteIndented = true }));
            File.Move(tmp, PathName, true);
        }
        finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }
}
