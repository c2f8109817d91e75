/*
 * Carries command lines from a CLI process to a running GUI process over a per-user named pipe,
 * and applies them there one at a time. SendAsync writes a JSON request framed by a 4-byte
 * little-endian length. The ServeAsync loop accepts one connection at a time, checks the protocol
 * and target name, and passes the arguments to a processing delegate. It then writes back a framed
 * reply with the plan, the outcomes, its process id and the session. PixillionCommandSession
 * serializes parsing and execution and keeps the state left by the last successful real run. Both
 * sides must derive the same pipe name from user identity, install directory and session.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using PixBatch.Contracts;

namespace PixBatch.Core;

/// <summary>
/// Signals that no server accepted the connection in time, so callers can tell a missing GUI apart
/// from their own cancellation.
/// </summary>
public sealed class PixillionCliUnavailableException(string message, Exception inner) : IOException(message, inner);

/// <summary>
/// Wire form of a reply; the plan travels as a raw JsonElement rather than a typed plan.
/// </summary>
public sealed record PixillionPipeReply(
    int ExitCode,
    JsonElement? Plan,
    IReadOnlyList<ConversionOutcome> Outcomes,
    string Error = "",
    int OwnerProcessId = 0,
    string Session = "");

public sealed record PixillionSessionReply(
    int ExitCode,
    PixillionCommandPlan? Plan,
    IReadOnlyList<ConversionOutcome> Outcomes,
    string Error = "");

/// <summary>Serialized CLI command state; execution remains delegated to BatchRunner.</summary>
public sealed class PixillionCommandSession(BatchRunner runner)
{
    /// <summary>
    /// Allows one ProcessAsync at a time, so the read of state during parsing and its later update
    /// cannot interleave with another call.
    /// </summary>
    SemaphoreSlim gate = new(1, 1);
    private PixillionCommandState state;
    public async Task<PixillionSessionReply> ProcessAsync(IReadOnlyList<string> arguments, string workingDirectory, CancellationToken token = default)
    {
        await this.gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            PixillionCommandPlan plan = PixillionCommandLine.Parse(arguments, workingDirectory, this.state);
            PixillionCommandExecution exec = await PixillionCommandLine.ExecuteAsync(plan, runner, token).ConfigureAwait(false);
            // State advances only after a real run that exits 0, so a failed or dry run leaves the
            // next parse seeing the previous state.
            if (!plan.DryRun && exec.ExitCode == 0) this.state = plan.ResultState;
            return new PixillionSessionReply(exec.ExitCode, plan, exec.Outcomes);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            // Parse or I/O failures become exit code 2 with no plan; other exception types
            // propagate to the caller.
            return new PixillionSessionReply(2, null, [], ex.Message);
        }
        finally { this.gate.Release(); }
    }
}

/// <summary>Exact-one CLI session protocol. It cannot start, wake, or restore PixBatch.</summary>
public static class PixillionCommandPipe
{
    public const string ProtocolName = "pixbatch-cli-session-v1";
    /// <summary>
    /// Frame limits in bytes: 512 KiB for a request and 32 MiB for a reply.
    /// </summary>
    public const int RequestBytes = 512 * 1024, ResponseBytes = 32 * 1024 * 1024;
    private sealed record Request(string Protocol, string Target, string WorkingDirectory, string[] Arguments);

    /// <summary>Same stable settings identity shared with the one-owner GUI.</summary>
    public static string GuiSession(string? settingsPath = null)
    {
        // Uppercasing makes paths that differ only by case hash the same; the 24 hex characters
        // are the first 12 bytes of the SHA-256.
        string fullPath = Path.GetFullPath(settingsPath ?? new PreferencesStore().PathName).ToUpperInvariant();
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fullPath)))[..24];
        return $"gui-{hash}";
    }

    public static string PipeName(string session)
    {
        int length=session.Length;
        // For example, "gui-1A2B" passes, while an empty name, a 65-character name or "a b"
        // throws.
        if (length<1 || length>64 || session.Any(c=>!char.IsAsciiLetterOrDigit(c) && c!='-' && c!='_'))
            throw new ArgumentException("CLI session name must contain 1 to 64 ASCII letters, digits, '-' or '_'.");
        string user = Environment.UserName;
        // On Windows the account SID replaces the user name when it is available, so renaming the
        // account does not change the pipe name.
        if (OperatingSystem.IsWindows()) { using var identity = WindowsIdentity.GetCurrent(); user = identity.User?.Value ?? user; }
        // Trimming the trailing separator makes the install path hash the same with or without a
        // final slash.
        string install = Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant();
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(user + "\n" + install)))[..24];
        return $"PixBatch-CLI-{hash}-{session}";
    }

    public static async Task<PixillionPipeReply> SendAsync(string session, IReadOnlyList<string> arguments, string workingDirectory, CancellationToken token = default, int connectTimeoutMs = 5000)
    {
        // Materializes the arguments once, then estimates size as each argument's length plus one,
        // in characters. For example, three 10-character arguments count 33 against 512 KiB minus
        // the working directory length.
        if ((arguments=arguments as string[] ?? [.. arguments]).Count>PixillionCommandLine.MaxArguments || workingDirectory.Length>32767 || arguments.Sum(a=>a.Length+1L)>RequestBytes-workingDirectory.Length)
            throw new ArgumentException("CLI session request exceeds its byte budget.");
        using NamedPipeClientStream pipe=new(".", PipeName(session), PipeDirection.InOut, PipeOptions.CurrentUserOnly|PipeOptions.Asynchronous);
        using CancellationTokenSource connecting=CancellationTokenSource.CreateLinkedTokenSource(token);
        // The timeout covers only the connection; the later write and read use the caller's token
        // alone.
        connecting.CancelAfter(connectTimeoutMs);
        try { await pipe.ConnectAsync(connecting.Token).ConfigureAwait(false); }
        catch (Exception ex) when (ex is TimeoutException or IOException or OperationCanceledException)
        {
            // Caller cancellation is rethrown unchanged; a timeout or pipe error means no matching
            // GUI is listening.
            if (token.IsCancellationRequested) throw;
            throw new PixillionCliUnavailableException("No running same-session PixBatch GUI accepted the request.", ex);
        }
        // Target repeats the pipe name so the server can reject a request built for a different
        // name.
        await WriteAsync(pipe, new Request(ProtocolName, PipeName(session), workingDirectory, [.. arguments]), RequestBytes, token).ConfigureAwait(false);
        return await ReadAsync<PixillionPipeReply>(pipe, ResponseBytes, token).ConfigureAwait(false);
    }

    /// <summary>Compatibility one-shot owner shared with a GUI-managed command session.</summary>
    public static Task ServeAsync(string session, PixillionCommandSession owner, CancellationToken token = default, Action? ready = null)
        => ServeAsync(session, owner.ProcessAsync, token, ready);

    /// <summary>Serves exactly one sequential connection per iteration for one GUI window.</summary>
    public static async Task ServeAsync(string session, Func<IReadOnlyList<string>, string, CancellationToken, Task<PixillionSessionReply>> process, CancellationToken token = default, Action? ready = null)
    {
        string name=PipeName(session);
        using Semaphore ownership=OperatingSystem.IsWindows()?new(1,1,$"{name}-owner"):new(1,1);
        if (!ownership.WaitOne(0)) throw new IOException("A PixBatch CLI session with this name is already running.");
        bool announced=false;
        try
        {
            while (!token.IsCancellationRequested)
            {
                using NamedPipeServerStream pipe=new(name,PipeDirection.InOut,1,PipeTransmissionMode.Byte,PipeOptions.CurrentUserOnly|PipeOptions.Asynchronous,4096,4096);
                // The ready callback runs once, after the first server pipe exists, so a caller
                // learns when clients can connect.
                if (!announced) { ready?.Invoke(); announced=true; }
                PixillionSessionReply reply;
                // Cancellation while waiting propagates out of the loop, and the finally block
                // releases ownership.
                await pipe.WaitForConnectionAsync(token).ConfigureAwait(false);
                try
                {
                    using CancellationTokenSource reading = CancellationTokenSource.CreateLinkedTokenSource(token);
                    // Bounds the request read to 10 seconds so a silent client cannot block the
                    // loop; processing itself uses only the outer token.
                    reading.CancelAfter(TimeSpan.FromSeconds(10));
                    Request request = await ReadAsync<Request>(pipe, RequestBytes, reading.Token).ConfigureAwait(false);
                    if (request.Protocol!=ProtocolName || request.Target!=name || request.Arguments==null || request.WorkingDirectory==null)
                        throw new ArgumentException("Unsupported or malformed CLI session protocol.");
                    reply = await process(request.Arguments, request.WorkingDirectory, token).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is JsonException or IOException or ArgumentException or OperationCanceledException)
                {
                    // Outer cancellation ends serving; any other bad request is answered with exit
                    // code 2 instead of stopping the loop.
                    if (token.IsCancellationRequested) throw;
                    reply=new PixillionSessionReply(2,null,[],"Invalid CLI session request: "+ex.Message);
                }
                // Serving stops only when the command succeeded, asked to exit, and was not a dry
                // run.
                bool exit=reply.ExitCode==0 && reply.Plan is { ExitRequested:true,DryRun:false };
                try
                {
                    using CancellationTokenSource replying = CancellationTokenSource.CreateLinkedTokenSource(token);
                    replying.CancelAfter(TimeSpan.FromSeconds(10));
                    // The reply includes this process id and the session name, so the client can
                    // see which GUI answered.
                    await WriteAsync(pipe, new PixillionPipeReply(reply.ExitCode,reply.Plan!=null?JsonSerializer.SerializeToElement(reply.Plan,Protocol.Json):null,reply.Outcomes,reply.Error,Environment.ProcessId,session), ResponseBytes, replying.Token).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is IOException or OperationCanceledException)
                {
                    // A client that has gone away or stalls past 10 seconds does not stop the
                    // server; the loop moves on to the next connection.
                    if (token.IsCancellationRequested) throw;
                }
                // Returns only after the reply has been attempted, so the exiting command still
                // gets its answer.
                if (exit) return;
            }
        }
        finally { ownership.Release(); }
    }

    static async Task<T> ReadAsync<T>(Stream stream, int limit, CancellationToken token)
    {
        byte[] header=new byte[4]; await stream.ReadExactlyAsync(header,token).ConfigureAwait(false);
        // Rejects zero, negative or oversized lengths before allocating the body buffer.
        int n=BinaryPrimitives.ReadInt32LittleEndian(header); if(n<1||n>limit) throw new IOException("CLI session frame exceeds the bounded byte budget.");
        byte[] bytes=new byte[n]; await stream.ReadExactlyAsync(bytes,token).ConfigureAwait(false);
        // A payload of JSON null deserializes to null and is reported as an empty payload.
        return JsonSerializer.Deserialize<T>(bytes,Protocol.Json)??throw new JsonException("Empty CLI session payload.");
    }
    static async Task WriteAsync<T>(Stream stream,T value,int limit,CancellationToken token)
    {
        // The writer checks the same limit the reader enforces, so an oversized reply fails here
        // instead of at the other end.
        byte[] bytes=JsonSerializer.SerializeToUtf8Bytes(value,Protocol.Json); if(bytes.Length>limit) throw new IOException("CLI session reply exceeds the bounded byte budget.");
        byte[] header=new byte[4]; BinaryPrimitives.WriteInt32LittleEndian(header,bytes.Length);
        // Header, then body, then flush, so the peer's exact-length reads see a complete frame.
        await stream.WriteAsync(header,token).ConfigureAwait(false); await stream.WriteAsync(bytes,token).ConfigureAwait(false); await stream.FlushAsync(token).ConfigureAwait(false);
    }
}
