// STAND-IN: a plain replacement for the local language model server (llama-server and its model
// file), which can't be had here. It takes the arguments LocalSummaryModel passes, listens on the
// host and port it is given, checks the API key, and answers GET /health and
// POST /v1/chat/completions. Each answer is built from the request: plain answers repeat the timed
// lines of the prompt, and a json_schema answer is an object of that schema filled from them.
// `--list-devices` lists no GPU. It is not a language model.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

if (args.Contains("--list-devices"))
{
    Console.WriteLine("Available devices:");
    return 0;
}
string Option(string name) => args.SkipWhile(arg => arg != name).Skip(1).FirstOrDefault() ?? "";
var key = Option("--api-key");
using var listener = new HttpListener();
listener.Prefixes.Add($"http://{Option("--host")}:{Option("--port")}/");
listener.Start();
while (true)
{
    var context = await listener.GetContextAsync();
    var (status, reply) = Answer(context.Request);
    var bytes = Encoding.UTF8.GetBytes(reply.ToJsonString());
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json";
    await context.Response.OutputStream.WriteAsync(bytes);
    context.Response.Close();
}

(int, JsonNode) Answer(HttpListenerRequest request)
{
    if (request.Url?.AbsolutePath == "/health") return (200, new JsonObject { ["status"] = "ok" });
    if (request.Headers["Authorization"] != "Bearer " + key) return (401, new JsonObject { ["error"] = "invalid api key" });
    if (request.HttpMethod != "POST" || request.Url?.AbsolutePath != "/v1/chat/completions")
        return (404, new JsonObject { ["error"] = "not found" });
    using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
    var body = JsonNode.Parse(reader.ReadToEnd())!;
    var prompt = body["messages"]!.AsArray().LastOrDefault(message => (string?)message?["role"] == "user")?["content"]?.GetValue<string>() ?? "";
    var lines = TimedLines(prompt);
    var schema = body["response_format"]?["json_schema"]?["schema"];
    var content = schema is null
        ? string.Join("\n", lines.Select(line => $"- [{line.Time}] {line.Text}").DefaultIfEmpty(prompt.Trim()))
        : Fill(schema, lines, "").ToJsonString();
    return (200, new JsonObject
    {
        ["choices"] = new JsonArray(new JsonObject
        {
            ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = content },
            ["finish_reason"] = "stop"
        }),
        ["timings"] = new JsonObject { ["prompt_per_second"] = prompt.Length + 1.0, ["predicted_per_second"] = content.Length + 1.0 }
    });
}

// The lines of the prompt that open with a time, as "[m:ss] Speaker: words".
static List<(string Time, string Speaker, string Text)> TimedLines(string prompt) =>
    Regex.Matches(prompt, @"^\*{0,2}\[(\d+:\d{2}(?::\d{2})?)\]\s*(?:([^:\n*]+):)?\*{0,2}\s*(.+)$", RegexOptions.Multiline)
        .Select(match => (match.Groups[1].Value, match.Groups[2].Value.Trim(), match.Groups[3].Value.Trim())).ToList();

// A value of the schema: strings from the timed lines (times for "time", speakers for "owner"
// and "name", words for the rest), one array item per line, the first allowed value of an enum.
static JsonNode? Fill(JsonNode schema, List<(string Time, string Speaker, string Text)> lines, string name, int index = 0)
{
    var line = lines.Count == 0 ? (Time: "0:00", Speaker: "", Text: "") : lines[Math.Min(index, lines.Count - 1)];
    if (schema["enum"] is JsonArray allowed) return allowed[0]?.DeepClone();
    switch ((string?)schema["type"])
    {
        case "object":
            var filled = new JsonObject();
            foreach (var (property, inner) in schema["properties"]?.AsObject() ?? [])
                filled[property] = Fill(inner!, lines, property, index);
            return filled;
        case "array":
            var items = new JsonArray();
            for (var item = 0; item < Math.Min(lines.Count, 3); item++) items.Add(Fill(schema["items"]!, lines, name, index + item));
            return items;
        case "integer" or "number":
            return index + 1;
        case "boolean":
            return true;
        default:
            return name switch
            {
                "time" => line.Time,
                "owner" or "name" => line.Speaker,
                _ => line.Text
            };
    }
}
