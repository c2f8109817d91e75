/*
 * Reads a JSON job request from the file after "--request" or else from standard input, runs it
 * synchronously through ImageEngine after initializing it with the request's stage directory, and
 * prints the JSON response. It exits with 0 only on success; any exception writes its trace to
 * standard error and a failure response to standard output.
 */
using System.Text;
using System.Text.Json;
using PixBatch.Contracts;

namespace PixBatch.Worker;

static class Program
{
    static int Main(string[] args)
    {
        // A UTF-8 encoder without a byte-order mark keeps the first output byte part of the JSON.
        Console.InputEncoding = Encoding.UTF8; Console.OutputEncoding = new UTF8Encoding(false);
        WorkerRequest? request = null;
        try
        {
            var json = args.Length == 2 && args[0] == "--request" ? File.ReadAllText(args[1]) : Console.In.ReadToEnd();
            if (json.Length > 8 * 1024 * 1024) throw new IOException("请求过大。");
            request = JsonSerializer.Deserialize<WorkerRequest>(json, Protocol.Json) ?? throw new ArgumentException("无效任务请求。");
            ImageEngine.Initialize(request.StageDirectory);
            var response = new ImageEngine().Run(request).GetAwaiter().GetResult();
            Console.WriteLine(JsonSerializer.Serialize(response, Protocol.Json));
            return response.Success ? 0 : 1;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.ToString());
            // The id is empty when the failure happened before the request was parsed.
            Console.WriteLine(JsonSerializer.Serialize(new WorkerResponse { Id = request?.Id ?? "", Success = false, Error = ex.Message }, Protocol.Json));
            return 1;
        }
    }
}
