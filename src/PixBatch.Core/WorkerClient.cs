/*
 * Runs the worker as a child process for each request, launching it directly or through dotnet for
 * a .dll path. It sends the JSON request on standard input and parses one JSON response from
 * standard output. Empty output raises IOException with the exit code and stderr, and cancellation
 * kills the process tree and surfaces as OperationCanceledException.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using PixBatch.Contracts;

namespace PixBatch.Core;
/// <summary>Runs one worker process per request: JSON request on stdin, JSON response on stdout.</summary>
public sealed class WorkerClient(string workerPath)
{
    public async Task<WorkerResponse> RunAsync(WorkerRequest request, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        bool dll = workerPath.EndsWith(".dll", StringComparison.OrdinalIgnoreCase);
        // UTF8Encoding(false) writes no byte order mark ahead of the JSON.
        var start = new ProcessStartInfo(dll ? "dotnet" : workerPath) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false, CreateNoWindow = true, StandardInputEncoding = new UTF8Encoding(false), StandardOutputEncoding = Encoding.UTF8 };
        if (dll) start.ArgumentList.Add(workerPath);
        using var process = Process.Start(start) ?? throw new IOException("The worker did not start: " + workerPath);
        try
        {
            // Both output streams are read before the request is written, so a full pipe buffer
            // can't stall the child while the parent waits.
            var output = process.StandardOutput.ReadToEndAsync(token);
            var error = process.StandardError.ReadToEndAsync(token);
            await process.StandardInput.WriteAsync(JsonSerializer.Serialize(request, Protocol.Json).AsMemory(), token).ConfigureAwait(false);
            // Closing stdin tells the worker the request is complete.
            process.StandardInput.Close();
            await process.WaitForExitAsync(token).ConfigureAwait(false);
            string json = (await output.ConfigureAwait(false)).Trim();
            if (json.Length == 0) throw new IOException($"The worker exited with code {process.ExitCode}: {await error.ConfigureAwait(false)}");
            return JsonSerializer.Deserialize<WorkerResponse>(json, Protocol.Json) ?? throw new IOException("The worker gave an empty response.");
        }
        catch (Exception) when (token.IsCancellationRequested)
        {
            try { process.Kill(true); } catch (InvalidOperationException) { }
            throw new OperationCanceledException(token);
        }
    }
}
