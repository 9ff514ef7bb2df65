/*
 * STAND-IN for the language model service, which cannot be reached here. It answers the
 * OpenAI-compatible chat-completions call on http://localhost:PORT/ (any path ending in
 * /chat/completions) so the example can run end to end. It writes no prose: it builds a JSON object
 * from the request's response_format schema, filling each required property with a value made from
 * the user prompt, and returns it with the model id, finish reason "stop" and token usage. A request
 * whose bearer key is not the configured one gets 401.
 * Usage: dotnet run --project stubs/ModelStandIn -- [port, default 5080] [key, default local-key]
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var port = args.Length > 0 ? args[0] : "5080";
var key = args.Length > 1 ? args[1] : "local-key";

using var listener = new HttpListener();
listener.Prefixes.Add($"http://localhost:{port}/");
listener.Start();
Console.WriteLine($"Model stand-in listening on http://localhost:{port}/v1 (key '{key}').");

while (true)
{
    var context = await listener.GetContextAsync();
    var (status, body) = Answer(context.Request, key);
    Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url?.AbsolutePath} -> {status}");
    var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json";
    await context.Response.OutputStream.WriteAsync(bytes);
    context.Response.Close();
}

static (int Status, JsonNode Body) Answer(HttpListenerRequest request, string key)
{
    if (request.HttpMethod != "POST" || request.Url?.AbsolutePath.EndsWith("/chat/completions") != true)
    {
        return (404, Error("Unknown path.", "not_found"));
    }
    if (request.Headers["Authorization"] != "Bearer " + key)
    {
        return (401, Error("Incorrect API key provided.", "invalid_api_key"));
    }

    using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
    var chat = JsonNode.Parse(reader.ReadToEnd())!;
    var messages = chat["messages"]!.AsArray();
    var prompt = messages.LastOrDefault(m => (string?)m!["role"] == "user")?["content"]?.ToString() ?? "";
    var schema = chat["response_format"]?["json_schema"]?["schema"];
    var content = (schema is null ? new JsonObject { ["text"] = Text("text", prompt) } : Fill(schema, "item", prompt)!)
        .ToJsonString();

    var input = messages.Sum(m => Words(m?["content"]?.ToString()));
    var output = Words(content);
    return (200, new JsonObject
    {
        ["id"] = "chatcmpl-" + Guid.NewGuid().ToString("N"),
        ["object"] = "chat.completion",
        ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        ["model"] = (string?)chat["model"] ?? "stand-in",
        ["choices"] = new JsonArray(new JsonObject
        {
            ["index"] = 0,
            ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = content },
            ["finish_reason"] = "stop",
        }),
        ["usage"] = new JsonObject
        {
            ["prompt_tokens"] = input,
            ["completion_tokens"] = output,
            ["total_tokens"] = input + output,
        },
    });
}

// A value of the schema's type; an object gets each required property (or, with no required
// list, each property), an array one item.
static JsonNode? Fill(JsonNode schema, string name, string prompt)
{
    var type = schema["type"] is JsonArray types ? (string?)types[0] : (string?)schema["type"];
    switch (type)
    {
        case "object":
            var result = new JsonObject();
            var properties = schema["properties"]?.AsObject();
            var names = schema["required"]?.AsArray().Select(n => (string)n!)
                ?? properties?.Select(p => p.Key) ?? [];
            foreach (var property in names)
            {
                result[property] = properties?[property] is { } sub ? Fill(sub, property, prompt) : Text(property, prompt);
            }
            return result;
        case "array":
            return new JsonArray(schema["items"] is { } items ? Fill(items, name, prompt) : Text(name, prompt));
        case "integer" or "number":
            return Words(prompt);
        case "boolean":
            return true;
        case "null":
            return null;
        default:
            return Text(name, prompt);
    }
}

// The property's name and the start of the user prompt's last line.
static JsonNode Text(string name, string prompt)
{
    var line = prompt.Trim().Split('\n')[^1].Trim();
    return $"{name}: {(line.Length > 80 ? line[..80] : line)}";
}

static int Words(string? text) => text?.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length ?? 0;

static JsonNode Error(string message, string code)
    => new JsonObject { ["error"] = new JsonObject { ["message"] = message, ["type"] = "invalid_request_error", ["code"] = code } };
