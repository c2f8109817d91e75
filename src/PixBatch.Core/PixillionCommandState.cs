/*
 * Holds a snapshot of a GUI file list with per-item effects, encoding and output settings, built
 * by Capture. Settings pass through a JSON round trip with Protocol.Json when stored and again on
 * each read. Neither the caller's objects nor the returned ones can change the stored state.
 */
using System.Text.Json;
using PixBatch.Contracts;
namespace PixBatch.Core;
internal sealed record PixillionCommandItem(string Source, bool Selected, EffectSettings Effects);
public sealed class PixillionCommandState
{
    /// <summary>
    /// Output settings are kept as JSON text so that each read of Output yields a new object.
    /// </summary>
    private readonly string outputJson;
    internal EffectSettings NewItemEffects { get; private set; } = PixillionCliProperties.DefaultEffects;
    public EncodeSettings Encoding => JsonSerializer.Deserialize<EncodeSettings>(JsonSerializer.Serialize(Properties.Encoding(Format), Protocol.Json), Protocol.Json)!;
    /// <summary>
    /// Folder, SameFolder and Overwrite come from the separate properties rather than the stored
    /// JSON, and DeleteOriginal is forced off on every read.
    /// </summary>
    public OutputSettings Output => JsonSerializer.Deserialize<OutputSettings>(outputJson, Protocol.Json)! with { Folder = OutputFolder, SameFolder = SameFolder, Overwrite = Overwrite, DeleteOriginal = false };
    /// <summary>
    /// Takes the first item whose stored full path matches case-insensitively. A source that is not
    /// in the list makes First throw.
    /// </summary>
    public EffectSettings EffectsFor(string source) => JsonSerializer.Deserialize<EffectSettings>(JsonSerializer.Serialize(Items.First(x => StringComparer.OrdinalIgnoreCase.Equals(x.Source, source)).Effects, Protocol.Json), Protocol.Json)!;
    public static PixillionCommandState Capture(IEnumerable<(string Source, bool Selected, EffectSettings Effects)> items, EncodeSettings encoding, OutputSettings output, EffectSettings newItemEffects, IEnumerable<string>? protectedSources = null)
    {
        // Sources are made absolute before the count check, and a list longer than MaxInputs is
        // rejected with ArgumentException.
        var bounded = items.Select(x => new PixillionCommandItem(Path.GetFullPath(x.Source), x.Selected, x.Effects)).ToArray(); if (bounded.Length > PixillionCommandLine.MaxInputs) throw new ArgumentException("The GUI list exceeds the bounded CLI input budget.");
        // Protected sources join item paths, non-blank watermark images and any extra paths,
        // dropping case-insensitive duplicates. For example, C:\a.png and c:\A.PNG keep only the
        // first.
        return new(bounded, bounded.Select(x => x.Source).Concat(bounded.Select(x => x.Effects.WatermarkImage).Where(x => !string.IsNullOrWhiteSpace(x))).Concat(protectedSources ?? []).Distinct(StringComparer.OrdinalIgnoreCase), new(encoding), encoding.Format, Path.GetFullPath(output.Folder), output.SameFolder, output.Overwrite, output, newItemEffects);
    }
    internal IReadOnlyList<PixillionCommandItem> Items { get; }
    internal IReadOnlyList<string> ProtectedSources { get; }
    internal PixillionCliProperties Properties { get; }
    internal string Format { get; }
    internal string OutputFolder { get; }
    internal bool SameFolder { get; }
    internal OverwriteMode Overwrite { get; }
    public IReadOnlyList<string> Files => Array.AsReadOnly(Items.Select(x => x.Source).ToArray());
    public IReadOnlyList<string> Selected => Array.AsReadOnly(Items.Where(x => x.Selected).Select(x => x.Source).ToArray());
    /// <summary>
    /// Each input is copied, so later changes by the caller do not reach this state. Without
    /// output, the stored settings hold only the folder.
    /// </summary>
    internal PixillionCommandState(IEnumerable<PixillionCommandItem> items, IEnumerable<string> protectedSources, PixillionCliProperties properties, string format, string outputFolder, bool sameFolder, OverwriteMode overwrite, OutputSettings? output = null, EffectSettings? newItemEffects = null) { Items = Array.AsReadOnly(items.Select(x => x with { Effects = JsonSerializer.Deserialize<EffectSettings>(JsonSerializer.Serialize(x.Effects, Protocol.Json), Protocol.Json)! }).ToArray()); ProtectedSources = Array.AsReadOnly(protectedSources.ToArray()); outputJson = JsonSerializer.Serialize(output ?? new OutputSettings { Folder = outputFolder }, Protocol.Json); NewItemEffects = JsonSerializer.Deserialize<EffectSettings>(JsonSerializer.Serialize(newItemEffects ?? PixillionCliProperties.DefaultEffects, Protocol.Json), Protocol.Json)!; Properties = properties.Copy(); Format = format; OutputFolder = outputFolder; SameFolder = sameFolder; Overwrite = overwrite; }
}
