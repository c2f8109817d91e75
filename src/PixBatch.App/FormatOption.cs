using PixBatch.Contracts;

namespace PixBatch.App;

/// <summary>One output format in the format lists; the worker's capabilities set Available and Note.</summary>
public sealed class FormatOption(OutputFormat format)
{
    public string Key => format.Key;
    public bool Popular => format.Popular;
    public bool Available { get; set; }
    public string Note { get; set; } = "";
    /// <summary>
    /// This text is what the format combo shows. The localized description is used when present,
    /// else the catalog description.
    /// </summary>
    public override string ToString() => $"{UiText.FormatDescription(Key, format.Description)} ({format.Label})";
}
