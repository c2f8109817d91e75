/*
 * Runs one conversion job. The worker writes its artifacts into a temporary stage folder inside
 * the destination folder, and each artifact is then moved to the target path that FilePlanner
 * picks. Failures come back as a ConversionOutcome rather than an exception: worker errors and
 * caught exceptions as Error, cancellation as Canceled, and size or existing-output skips as
 * Skipped with a Warning.
 */
using PixBatch.Contracts;

namespace PixBatch.Core;
public sealed record ConversionOutcome(bool Success, bool Skipped, bool Canceled, IReadOnlyList<string> Files, string Error, string Warning);

/// <summary>Stages one conversion through the worker beside its destination, then promotes each artifact by the output settings.</summary>
public sealed class BatchRunner(WorkerClient worker)
{
    public async Task<ConversionOutcome> ConvertAsync(string source, EncodeSettings encoding, EffectSettings effects, OutputSettings output, CancellationToken token,
        Operation operation = Operation.Convert, Func<long, long, Task<bool>> confirmLarger = null, string[] items = null, EffectSettings[] itemEffects = null)
    {
        bool strip = operation == Operation.MetadataStrip;
        // A metadata strip re-encodes to the source's own format with metadata off, and the target
        // later keeps the source extension.
        if (strip) encoding = encoding with { Format = FormatCatalog.Normalize(Path.GetExtension(source)), PreserveMetadata = false };
        string[] inputs = items is { Length: > 0 } ? items : [source];
        try
        {
            string folder = FilePlanner.Folder(source, output);
            Directory.CreateDirectory(folder);
            // Because the stage sits inside the destination folder, moves out of it stay on that
            // folder's volume. Disposing deletes the stage and anything left in it.
            using var stage = new StageScope(folder);
            // More than one input always runs as Combine; a strip is sent to the worker as
            // Convert.
            var response = await worker.RunAsync(new WorkerRequest
            {
                Operation = inputs.Length > 1 ? Operation.Combine : strip ? Operation.Convert : operation, Inputs = inputs,
                StageDirectory = stage.DirectoryPath, Encoding = encoding, Effects = effects, InputEffects = itemEffects,
            }, token).ConfigureAwait(false);
            if (!response.Success) return new(false, false, false, [], response.Error, "");
            // Every artifact path must resolve inside the stage before anything is moved.
            if (response.Artifacts.Any(a => !FilePlanner.IsWithin(a.Path, stage.DirectoryPath))) throw new IOException("Invalid worker response.");
            long sourceBytes = inputs.Sum(x => new FileInfo(x).Length), outputBytes = response.Artifacts.Sum(a => a.IsDirectory
                ? Directory.EnumerateFiles(a.Path, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length) : new FileInfo(a.Path).Length);
            // With PreventLarger, output that grows is skipped unless the callback returns true,
            // and it is skipped whenever there is no callback. Example: 2 MB in, 3 MB out, answer
            // No gives a successful skip.
            if (output.PreventLarger && outputBytes > sourceBytes && (confirmLarger is null || !await confirmLarger(sourceBytes, outputBytes).ConfigureAwait(false)))
                return new(true, true, false, [], "", "The output would be larger than the original; skipped.");
            var files = new List<string>();
            foreach (var artifact in response.Artifacts)
            {
                string target = FilePlanner.Target(source, output, artifact.Suffix, strip ? Path.GetExtension(source).TrimStart('.') : artifact.Extension);
                // Null means Skip mode found an existing target.
                if (target is null) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                if (!artifact.IsDirectory) File.Move(artifact.Path, target, true);
                else { if (Directory.Exists(target)) Directory.Delete(target, true); Directory.Move(artifact.Path, target); }
                files.Add(target);
            }
            if (files.Count == 0) return new(true, true, false, [], "", "The output already exists; skipped.");
            // The original is deleted only when no output took its path. For example, a
            // same-folder strip with Replace overwrites the source in place and keeps it.
            if (output.DeleteOriginal && !files.Contains(Path.GetFullPath(source), StringComparer.OrdinalIgnoreCase)) File.Delete(source);
            return new(true, false, false, files.AsReadOnly(), "", "");
        }
        catch (OperationCanceledException) { return new(false, false, true, [], "", ""); }
        catch (Exception ex) { return new(false, false, false, [], ex.Message, ""); }
    }
}
