/*
 * Holds a worker's reply: id, success flag, error text, probe data, preview path, artifacts,
 * capabilities and engine version.
 */
using System.Text.Json.Serialization;

namespace PixBatch.Contracts;

public sealed record WorkerResponse
{
    public string Id { get; init; } = "";
    public bool Success { get; init; }
    public string Error { get; init; } = "";
    /// <summary>
    /// Probe is the only nullable member; strings and lists start empty.
    /// </summary>
    public ImageProbe? Probe { get; init; }
    public string PreviewPath { get; init; } = "";
    public List<StagedArtifact> Artifacts { get; init; } = [];
    public List<FormatCapability> Capabilities { get; init; } = [];
    public string EngineVersion { get; init; } = "";
}
