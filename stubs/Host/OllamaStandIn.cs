// Stand-in for the Ollama server (not available here): answers POST /api/chat on loopback port
// 11434 in Ollama's reply shape, with a text computed from the request it got.
using System.Net;
using System.Text;
using System.Text.Json;

namespace HostStandIn;

public sealed class OllamaStandIn : IDisposable
{
    private readonly HttpListener listener = new();

    public OllamaStandIn(string prefix = "http://localhost:11434/")
    {
        listener.Prefixes.Add(prefix);
        listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) { return; }
            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            var (status, body) = Answer(context.Request.HttpMethod, context.Request.Url?.AbsolutePath, await reader.ReadToEndAsync());
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    /// <summary>The reply quotes the last user message and reports the system prompt and num_predict it received.</summary>
    public static (int Status, string Body) Answer(string method, string? path, string request)
    {
        if (method != "POST" || path != "/api/chat") return (404, "{\"error\":\"not found\"}");
        try
        {
            using var json = JsonDocument.Parse(request);
            var root = json.RootElement;
            var model = root.GetProperty("model").GetString();
            var messages = root.GetProperty("messages").EnumerateArray().ToArray();
            var system = messages.LastOrDefault(m => m.GetProperty("role").GetString() == "system");
            var prompt = messages.Last(m => m.GetProperty("role").GetString() == "user").GetProperty("content").GetString();
            var numPredict = root.TryGetProperty("options", out var options) && options.TryGetProperty("num_predict", out var value)
                ? value.GetInt32().ToString()
                : "unset";
            var systemLength = system.ValueKind == JsonValueKind.Undefined ? 0 : system.GetProperty("content").GetString()?.Length ?? 0;
            // Any model name is accepted and the reply text comes from the request; real Ollama
            // answers 404 for a model it does not have.
            var content = $"You asked: \"{prompt}\". System prompt: {systemLength} characters. num_predict: {numPredict}.";
            // The stream field is ignored and one object with done true is sent; real Ollama
            // streams its reply unless stream is false.
            return (200, JsonSerializer.Serialize(new
            {
                model,
                created_at = DateTimeOffset.UtcNow.ToString("O"),
                message = new { role = "assistant", content },
                done = true,
            }));
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return (400, JsonSerializer.Serialize(new { error = "malformed request: " + exception.Message }));
        }
    }

    public void Dispose() => listener.Close();
}
