// STAND-IN for the AI services, which these machines can't reach. It answers on
// http://localhost:11434, the address of the "AI on this PC (Ollama)" provider, and speaks:
//   - the OpenAI-style API (GET /v1/models, POST /v1/chat/completions with tools), which OpenAI,
//     Grok, DeepSeek and the local AI share;
//   - Anthropic's Messages API (GET /v1/models, POST /v1/messages), reached by the Claude provider
//     through the Anthropic package when ANTHROPIC_BASE_URL points here.
// It runs no model. From the error report it is sent it reads "File: ..., line N", asks read_file
// for that line, then calls propose_fix with one edit that turns the line that came back into a
// comment; where the report names no file, it answers can_fix false with no edits.
// Usage: dotnet AiStandIn.dll [--minutes N] [--models a,b]. It stops after N minutes (default 60),
// or when it is killed.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

string Arg(string name, string fallback) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault() ?? fallback;
var minutes = double.Parse(Arg("--minutes", "60"), System.Globalization.CultureInfo.InvariantCulture);
var models = Arg("--models", "stand-in-coder").Split(',');

var listener = new HttpListener();
// Bound where this machine resolves localhost, which is where Mono's client resolves it too.
listener.Prefixes.Add("http://localhost:11434/");
listener.Start();
Console.WriteLine($"AI stand-in listening on http://localhost:11434 for {minutes} minutes");
_ = Task.Delay(TimeSpan.FromMinutes(minutes)).ContinueWith(_ => Environment.Exit(0));

while (true)
{
    var ctx = await listener.GetContextAsync();
    _ = Task.Run(() => Serve(ctx));
}

void Serve(HttpListenerContext ctx)
{
    int status = 200;
    JsonNode answer;
    try
    {
        var req = ctx.Request;
        bool anthropic = req.Headers["anthropic-version"] != null;
        var body = req.HasEntityBody ? JsonNode.Parse(new StreamReader(req.InputStream).ReadToEnd()) as JsonObject : null;
        Console.WriteLine($"{req.HttpMethod} {req.Url!.AbsolutePath} ({(anthropic ? "Anthropic" : "OpenAI-style")})");
        // Anthropic's package sends its key as a Bearer token; x-api-key is the API's other form.
        if (anthropic && string.IsNullOrEmpty(req.Headers["x-api-key"]) && !(req.Headers["Authorization"]?.StartsWith("Bearer ") ?? false))
            (status, answer) = (401, new JsonObject { ["type"] = "error", ["error"] = new JsonObject { ["type"] = "authentication_error", ["message"] = "no API key was sent" } });
        else if (req.HttpMethod == "GET" && req.Url.AbsolutePath == "/v1/models")
            answer = anthropic ? AnthropicModels() : OpenAiModels();
        else if (req.HttpMethod == "POST" && req.Url.AbsolutePath == "/v1/messages" && body != null)
            answer = Anthropic(body);
        else if (req.HttpMethod == "POST" && req.Url.AbsolutePath == "/v1/chat/completions" && body != null)
            answer = OpenAi(body);
        else
            (status, answer) = (404, new JsonObject { ["error"] = new JsonObject { ["message"] = "no such endpoint: " + req.Url.AbsolutePath } });
    }
    catch (Exception e)
    {
        (status, answer) = (400, new JsonObject { ["error"] = new JsonObject { ["message"] = e.Message } });
    }
    var bytes = Encoding.UTF8.GetBytes(answer.ToJsonString());
    ctx.Response.StatusCode = status;
    ctx.Response.ContentType = "application/json";
    ctx.Response.ContentLength64 = bytes.Length;
    ctx.Response.OutputStream.Write(bytes);
    ctx.Response.Close();
}

JsonObject OpenAiModels() =>
    new() { ["object"] = "list", ["data"] = new JsonArray(models.Select(m => (JsonNode)new JsonObject { ["id"] = m, ["object"] = "model", ["owned_by"] = "stand-in" }).ToArray()) };

JsonObject AnthropicModels()
{
    var ids = models.Select(m => m.StartsWith("claude-") ? m : "claude-" + m).ToArray();
    return new()
    {
        ["data"] = new JsonArray(ids.Select(m => (JsonNode)new JsonObject { ["type"] = "model", ["id"] = m, ["display_name"] = m, ["created_at"] = "2026-01-01T00:00:00Z" }).ToArray()),
        ["has_more"] = false, ["first_id"] = ids[0], ["last_id"] = ids[^1],
    };
}

// The next step, from the report (the first user text) and the answer to the last tool call.
(string Tool, JsonObject Input) Next(string report, string? lastToolResult)
{
    var at = Regex.Match(report, @"^File: (.+), line (\d+)\s*$", RegexOptions.Multiline);
    if (!at.Success)
        return ("propose_fix", Proposal("The report names no file, so there is nothing to change.", false, []));
    string file = at.Groups[1].Value, line = at.Groups[2].Value;
    if (lastToolResult == null)
        return ("read_file", new JsonObject { ["file"] = file, ["from_line"] = int.Parse(line), ["to_line"] = int.Parse(line) });
    var text = Regex.Match(lastToolResult, "^" + line + @": (.*?)\r?$", RegexOptions.Multiline);
    if (!text.Success || text.Groups[1].Value.Trim().Length == 0)
        return ("propose_fix", Proposal($"Line {line} of {file} could not be read: {lastToolResult}", false, []));
    var before = text.Groups[1].Value;
    var indent = before[..(before.Length - before.TrimStart().Length)];
    return ("propose_fix", Proposal($"Line {line} of {file} fails; this turns it into a comment.", true,
        [new JsonObject { ["file"] = file, ["before"] = before, ["after"] = indent + "-- " + before.TrimStart() }]));
}

JsonObject Proposal(string summary, bool canFix, JsonNode[] edits) => new()
{
    ["summary"] = summary,
    ["explanation"] = summary + " Type /reload in the game after applying.",
    ["culprit_addon"] = "",
    ["confidence"] = canFix ? "low" : "high",
    ["can_fix"] = canFix,
    ["edits"] = new JsonArray(edits),
    ["author_note"] = summary,
};

string Text(JsonNode? content) => content is JsonArray blocks
    ? string.Concat(blocks.Select(b => b?["text"]?.ToString() ?? (b?["content"] is { } c ? Text(c) : "")))
    : content?.ToString() ?? "";

JsonObject OpenAi(JsonObject body)
{
    var messages = body["messages"]!.AsArray();
    var report = Text(messages.First(m => m?["role"]?.ToString() == "user")!["content"]);
    var last = messages[^1]!;
    var (tool, input) = Next(report, last["role"]?.ToString() == "tool" ? Text(last["content"]) : null);
    return new()
    {
        ["id"] = "chatcmpl-" + messages.Count, ["object"] = "chat.completion", ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ["model"] = body["model"]?.ToString(),
        ["choices"] = new JsonArray(new JsonObject
        {
            ["index"] = 0, ["finish_reason"] = "tool_calls",
            ["message"] = new JsonObject
            {
                ["role"] = "assistant", ["content"] = null,
                ["tool_calls"] = new JsonArray(new JsonObject { ["id"] = "call_" + messages.Count, ["type"] = "function", ["function"] = new JsonObject { ["name"] = tool, ["arguments"] = input.ToJsonString() } }),
            },
        }),
    };
}

JsonObject Anthropic(JsonObject body)
{
    var messages = body["messages"]!.AsArray();
    var report = Text(messages[0]!["content"]);
    var results = (messages[^1]!["content"] as JsonArray)?.Where(b => b?["type"]?.ToString() == "tool_result").ToList();
    var (tool, input) = Next(report, results is { Count: > 0 } ? Text(results[^1]!["content"]) : null);
    return new()
    {
        ["id"] = "msg_standin_" + messages.Count, ["type"] = "message", ["role"] = "assistant", ["model"] = body["model"]?.ToString(),
        ["content"] = new JsonArray(new JsonObject { ["type"] = "tool_use", ["id"] = "toolu_" + messages.Count, ["name"] = tool, ["input"] = input }),
        ["stop_reason"] = "tool_use", ["stop_sequence"] = null, ["container"] = null, ["context_management"] = null,
        ["usage"] = new JsonObject { ["input_tokens"] = report.Length / 4, ["output_tokens"] = 40, ["cache_creation_input_tokens"] = 0, ["cache_read_input_tokens"] = 0 },
    };
}
