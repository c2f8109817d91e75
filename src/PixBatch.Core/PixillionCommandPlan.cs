/*
 * Immutable result types for a parsed CLI command. A plan holds its conversion batches and the
 * file list, selection and protected sources it leaves behind. Each batch holds the per-input
 * snapshots for one -convert token, and the execution record pairs an exit code with the outcomes.
 * Constructors copy the given sequences into new lists, so later changes to the caller's
 * collections don't show.
 */
using PixBatch.Contracts;

namespace PixBatch.Core;
/// <summary>A parsed CLI command: its conversion batches and the list state it leaves.</summary>
public sealed class PixillionCommandPlan(string workingDirectory, bool dryRun, bool exitRequested, IEnumerable<PixillionConversionBatch> batches,
    IEnumerable<string> files, IEnumerable<string> selected, IEnumerable<string> protectedSources)
{
    public string WorkingDirectory { get; } = workingDirectory;
    public bool DryRun { get; } = dryRun;
    public bool ExitRequested { get; } = exitRequested;
    public IReadOnlyList<PixillionConversionBatch> Batches { get; } = [.. batches];
    public IReadOnlyList<string> Files { get; } = [.. files];
    public IReadOnlyList<string> Selected { get; } = [.. selected];
    public IReadOnlyList<string> ProtectedSources { get; } = [.. protectedSources];
    public PixillionCommandState ResultState { get; init; }
}

/// <summary>The conversions one -convert token asked for.</summary>
public sealed class PixillionConversionBatch(int tokenIndex, IEnumerable<PixillionConversionSnapshot> conversions)
{
    public int TokenIndex { get; } = tokenIndex;
    public IReadOnlyList<PixillionConversionSnapshot> Conversions { get; } = [.. conversions];
}

/// <summary>One input's settings as they stood at its -convert token.</summary>
public sealed class PixillionConversionSnapshot(string source, EncodeSettings encoding, EffectSettings effects, OutputSettings output)
{
    public string Source { get; } = source;
    public string FormatKey => encoding.Format;
    /// <summary>
    /// Computed on every read rather than stored, so a relative source resolves against the
    /// process's current directory at that moment.
    /// </summary>
    public string OutputFolder => FilePlanner.Folder(Source, output);
    public OverwriteMode Overwrite => output.Overwrite;
    public EncodeSettings ToEncoding() => encoding;
    public EffectSettings ToEffects() => effects;
    public OutputSettings ToOutput() => output;
}

public sealed record PixillionCommandExecution(int ExitCode, IReadOnlyList<ConversionOutcome> Outcomes);
