// Stand-in for the Ollama server, which cannot be had on these machines: it runs no model.
// GET / answers with a short text, GET /api/tags lists the model names given on the command line,
// and POST /api/chat replies with the request's last user message as the assistant's content.
// It listens on OLLAMA_HOST (host:port), 127.0.0.1:11434 when that is not set.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var host = Environment.GetEnvironmentVariable("OLLAMA_HOST");
if (string.IsNullOrWhiteSpace(host))
    host = "127.0.0.1:11434";

using var listener = new HttpListener();
listener.Prefixes.Add($"http://{host}/");
listener.Start();
Console.WriteLine($"Ollama stand-in on http://{host}, models: {string.Join(", ", args)}");

while (true)
{
    var context = await listener.GetContextAsync();
    var (status, type, body) = (context.Request.HttpMethod, context.Request.Url!.AbsolutePath) switch
    {
        ("GET", "/") => (200, "text/plain", "Ollama stand-in is running"),
        ("GET", "/api/tags") => (200, "application/json",
            JsonSerializer.Serialize(new { models = args.Select(name => new { name }) })),
        ("POST", "/api/chat") => Chat(context.Request),
        _ => (404, "text/plain", "404 page not found"),
    };
    var bytes = Encoding.UTF8.GetBytes(body);
    context.Response.StatusCode = status;
    context.Response.ContentType = type + "; charset=utf-8";
    context.Response.ContentLength64 = bytes.Length;
    await context.Response.OutputStream.WriteAsync(bytes);
    context.Response.Close();
}

static (int, string, string) Chat(HttpListenerRequest request)
{
    try
    {
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        var json = JsonNode.Parse(reader.ReadToEnd())!;
        var lastUser = json["messages"]!.AsArray()
            .LastOrDefault(m => (string?)m?["role"] == "user")?["content"]?.GetValue<string>() ?? "";
        return (200, "application/json", JsonSerializer.Serialize(new
        {
            model = (string?)json["model"],
            message = new { role = "assistant", content = lastUser },
            done = true,
        }));
    }
    catch (Exception ex) when (ex is JsonException or NullReferenceException or InvalidOperationException)
    {
        return (400, "application/json", JsonSerializer.Serialize(new { error = ex.Message }));
    }
}
