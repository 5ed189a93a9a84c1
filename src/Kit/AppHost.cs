using System.Text.Json;
using Bridge.Kit.Ipc;
using Bridge.Kit.Storage;

namespace Bridge.Kit;

/// <summary>
/// Runs a back end against its window, which speaks JSON-RPC 2.0 over standard input and output,
/// one message a line.
/// </summary>
public static class AppHost
{
    public static int Run(string[] args, Func<IBackEnd> create)
    {
        var output = Console.Out;
        // The timer, the server's threads and the replies all write here, so one line never runs
        // into another.
        var gate = new object();
        void Write(object message)
        {
            var line = JsonSerializer.Serialize(message, Rpc.Json);
            lock (gate) { output.WriteLine(line); output.Flush(); }
        }

        using var backEnd = create();
        backEnd.Notify += (method, param) => Write(new { jsonrpc = "2.0", method, @params = param });

        while (Console.In.ReadLine() is { } line)
        {
            JsonElement? id = null;
            string method;
            JsonElement? param;
            try
            {
                using var doc = JsonDocument.Parse(line);
                var root = doc.RootElement;
                // A line that isn't an object with a string method is skipped.
                if (root.ValueKind != JsonValueKind.Object
                    || !root.TryGetProperty("method", out var m) || m.ValueKind != JsonValueKind.String)
                    continue;
                method = m.GetString()!;
                if (root.TryGetProperty("id", out var i) && i.ValueKind is JsonValueKind.String or JsonValueKind.Number)
                    id = i.Clone();
                param = root.TryGetProperty("params", out var p) ? p.Clone() : null;
            }
            catch (JsonException) { continue; }

            object reply;
            try
            {
                var result = backEnd.Call(method, param).GetAwaiter().GetResult();
                reply = new { jsonrpc = "2.0", id, result };
            }
            catch (Exception e)
            {
                if (e is not Plain) Log.Warn($"{method}: {e.GetType().Name}: {e.Message}");
                reply = new
                {
                    jsonrpc = "2.0", id,
                    error = new { code = -32000, message = e is Plain ? e.Message : "That didn't work. Try again." },
                };
            }
            // A message with no id is a notice: it runs, and nothing answers it.
            if (id is not null) Write(reply);
        }
        return 0;
    }
}
