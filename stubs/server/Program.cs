// Stand-in for the AI service and the update server, for this machine, where fileapp.example,
// api.anthropic.com, api.openai.com and generativelanguage.googleapis.com can't be reached.
// stubs/start.sh maps those four names to 127.0.0.1, makes the certificate for them (signed by a
// local CA) and runs this on 127.0.0.1:443. It serves stubs/version.json as the update server's
// version file, and for Claude, OpenAI and Gemini their models list and a streamed answer in each
// API's own shapes, after checking the key against TORLEVAN_STANDIN_AI_KEY. The answer is not a
// model's: it is made from the request, the question and the folder's [fN] items, with citations.
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

// Reads the certificate folder and the key from the environment, then listens on loopback port 443
// and routes each request by its Host header, which keeps the two identical /v1/models paths
// apart. Each AI route checks the key and the model name, then turns that provider's message shape
// into role and text pairs. Answer.To builds the reply from those pairs and cuts it to the token
// limit, and Sse streams the pieces; Sse.Start runs before any Send.
var certs = Environment.GetEnvironmentVariable("TORLEVAN_STANDIN_CERTS")
    ?? throw new InvalidOperationException("TORLEVAN_STANDIN_CERTS names the folder of server.crt and server.key.");
var aiKey = Environment.GetEnvironmentVariable("TORLEVAN_STANDIN_AI_KEY") ?? "stand-in-key";

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var versionFile = Path.GetFullPath(Path.Combine(builder.Environment.ContentRootPath, "..", "version.json"));
var certificate = X509Certificate2.CreateFromPemFile(Path.Combine(certs, "server.crt"), Path.Combine(certs, "server.key"));
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 443, listen => listen.UseHttps(certificate)));
var app = builder.Build();

// The update server: the file as it is on disk now, so an edit shows at the next check.
app.MapGet("/version.json", () => File.Exists(versionFile) ? Results.File(versionFile, "application/json") : Results.NotFound())
    .RequireHost("fileapp.example");

// Claude (Anthropic Messages API).
string[][] claudeModels = [["claude-haiku-5-5", "Claude Haiku 5.5"], ["claude-sonnet-5-5", "Claude Sonnet 5.5"]];
IResult? ClaudeRefuses(HttpRequest request) => request.Headers["x-api-key"] == aiKey ? null
    : Results.Json(new { type = "error", error = new { type = "authentication_error", message = "invalid x-api-key" } }, statusCode: 401);
app.MapGet("/v1/models", (HttpRequest request) => ClaudeRefuses(request) ?? Results.Json(new
{
    data = claudeModels.Select(m => new { type = "model", id = m[0], display_name = m[1], created_at = "2026-01-01T00:00:00Z" }),
    has_more = false,
    first_id = claudeModels[0][0],
    last_id = claudeModels[^1][0],
})).RequireHost("api.anthropic.com");
app.MapPost("/v1/messages", async (HttpContext context, JsonObject body) =>
{
    if (ClaudeRefuses(context.Request) is { } refused) return refused;
    var model = (string?)body["model"];
    if (!claudeModels.Any(m => m[0] == model))
        return Results.Json(new { type = "error", error = new { type = "not_found_error", message = $"model: {model}" } }, statusCode: 404);
    // This route only reads message content that is a plain string, unlike the Anthropic Messages
    // API, which also accepts an array of content blocks.
    var messages = body["messages"]!.AsArray().Select(m => ((string)m!["role"]!, (string)m["content"]!)).ToList();
    var answer = Answer.To("Claude", messages, (int?)body["max_tokens"] ?? 4096);
    await Sse.Start(context);
    await Sse.Send(context, "message_start", new { type = "message_start", message = new { id = "msg_standin", type = "message", role = "assistant", model, content = Array.Empty<object>(), usage = new { input_tokens = Answer.Tokens(body), output_tokens = 1 } } });
    await Sse.Send(context, "content_block_start", new { type = "content_block_start", index = 0, content_block = new { type = "text", text = "" } });
    foreach (var piece in answer.Pieces)
        await Sse.Send(context, "content_block_delta", new { type = "content_block_delta", index = 0, delta = new { type = "text_delta", text = piece } });
    await Sse.Send(context, "content_block_stop", new { type = "content_block_stop", index = 0 });
    await Sse.Send(context, "message_delta", new { type = "message_delta", delta = new { stop_reason = answer.Truncated ? "max_tokens" : "end_turn" }, usage = new { output_tokens = answer.Words } });
    await Sse.Send(context, "message_stop", new { type = "message_stop" });
    return Results.Empty;
}).RequireHost("api.anthropic.com");

// OpenAI (Responses API); the embedding model is one the app filters out of the list.
string[] openAiModels = ["gpt-5-mini", "gpt-5", "text-embedding-3-small"];
IResult? OpenAiRefuses(HttpRequest request)
{
    var sent = request.Headers.Authorization.ToString().Replace("Bearer ", "");
    return sent == aiKey ? null : Results.Json(new { error = new
    {
        message = $"Incorrect API key provided: {(sent.Length > 8 ? sent[..3] + "***" + sent[^4..] : sent)}. You can find your API key at https://platform.openai.com/account/api-keys.",
        type = "invalid_request_error", param = (string?)null, code = "invalid_api_key",
    } }, statusCode: 401);
}
app.MapGet("/v1/models", (HttpRequest request) => OpenAiRefuses(request) ?? Results.Json(new
{
    @object = "list",
    data = openAiModels.Select(id => new { id, @object = "model", created = 1767225600, owned_by = "openai" }),
})).RequireHost("api.openai.com");
app.MapPost("/v1/responses", async (HttpContext context, JsonObject body) =>
{
    if (OpenAiRefuses(context.Request) is { } refused) return refused;
    var model = (string?)body["model"];
    if (!openAiModels.Contains(model))
        return Results.Json(new { error = new { message = $"The requested model '{model}' does not exist.", type = "invalid_request_error", param = "model", code = "model_not_found" } }, statusCode: 400);
    // This route needs input to be an array of messages with string content, unlike the OpenAI
    // Responses API, which also accepts a single string or content parts.
    var messages = body["input"]!.AsArray().Select(m => ((string)m!["role"]!, (string)m["content"]!)).ToList();
    var answer = Answer.To("OpenAI", messages, (int?)body["max_output_tokens"] ?? 4096);
    var number = 0;
    await Sse.Start(context);
    await Sse.Send(context, "response.created", new { type = "response.created", sequence_number = number++, response = new { id = "resp_standin", @object = "response", status = "in_progress", model } });
    foreach (var piece in answer.Pieces)
        await Sse.Send(context, "response.output_text.delta", new { type = "response.output_text.delta", sequence_number = number++, item_id = "msg_standin", output_index = 0, content_index = 0, delta = piece });
    var input = Answer.Tokens(body);
    var end = answer.Truncated ? "response.incomplete" : "response.completed";
    await Sse.Send(context, end, new { type = end, sequence_number = number, response = new
    {
        id = "resp_standin", @object = "response", status = answer.Truncated ? "incomplete" : "completed", model,
        incomplete_details = answer.Truncated ? new { reason = "max_output_tokens" } : null,
        usage = new { input_tokens = input, output_tokens = answer.Words, total_tokens = input + answer.Words },
    } });
    return Results.Empty;
}).RequireHost("api.openai.com");

// Gemini (generativelanguage v1beta); the embedding model does not offer generateContent.
string[][] geminiModels = [["gemini-2.5-flash", "Gemini 2.5 Flash"], ["gemini-2.5-pro", "Gemini 2.5 Pro"], ["text-embedding-004", "Text Embedding 004"]];
IResult? GeminiRefuses(HttpRequest request) => request.Headers["x-goog-api-key"] == aiKey ? null
    : Results.Json(new { error = new JsonObject
    {
        ["code"] = 400, ["message"] = "API key not valid. Please pass a valid API key.", ["status"] = "INVALID_ARGUMENT",
        ["details"] = new JsonArray(new JsonObject { ["@type"] = "type.googleapis.com/google.rpc.ErrorInfo", ["reason"] = "API_KEY_INVALID", ["domain"] = "googleapis.com" }),
    } }, statusCode: 400);
app.MapGet("/v1beta/models", (HttpRequest request) => GeminiRefuses(request) ?? Results.Json(new
{
    models = geminiModels.Select(m => new
    {
        name = "models/" + m[0], displayName = m[1],
        supportedGenerationMethods = m[0].StartsWith("gemini") ? new[] { "generateContent", "countTokens" } : ["embedContent"],
    }),
})).RequireHost("generativelanguage.googleapis.com");
app.MapPost("/v1beta/models/{model}:streamGenerateContent", async (HttpContext context, string model, JsonObject body) =>
{
    if (GeminiRefuses(context.Request) is { } refused) return refused;
    if (!geminiModels.Any(m => m[0] == model && m[0].StartsWith("gemini")))
        return Results.Json(new { error = new { code = 404, message = $"models/{model} is not found for API version v1beta, or is not supported for generateContent.", status = "NOT_FOUND" } }, statusCode: 404);
    var messages = body["contents"]!.AsArray()
        .Select(m => ((string)m!["role"]!, string.Concat(m["parts"]!.AsArray().Select(p => (string?)p!["text"])))).ToList();
    var answer = Answer.To("Gemini", messages, (int?)body["generationConfig"]?["maxOutputTokens"] ?? 4096);
    var input = Answer.Tokens(body);
    await Sse.Start(context);
    for (var i = 0; i < answer.Pieces.Count; i++)
    {
        var last = i == answer.Pieces.Count - 1;
        await Sse.Send(context, null, new
        {
            candidates = new[] { new { content = new { parts = new[] { new { text = answer.Pieces[i] } }, role = "model" }, index = 0, finishReason = last ? answer.Truncated ? "MAX_TOKENS" : "STOP" : null } },
            usageMetadata = new { promptTokenCount = input, candidatesTokenCount = last ? answer.Words : 0, totalTokenCount = input + (last ? answer.Words : 0) },
            modelVersion = model,
        });
    }
    return Results.Empty;
}).RequireHost("generativelanguage.googleapis.com");

app.Run();

// The answer, made from the request: the question (the last user turn, after the folder text in the
// first one) and the folder's items, cited by their numbers; a word stands for a token.
sealed record Answer(IReadOnlyList<string> Pieces, int Words, bool Truncated)
{
    private const string QuestionMark = "\n\nThe user's question: ";

    public static Answer To(string provider, List<(string Role, string Text)> messages, int maxTokens)
    {
        var first = messages.First(m => m.Role == "user").Text;
        var last = messages.Last(m => m.Role == "user").Text;
        var question = last.Contains(QuestionMark) ? last[(last.LastIndexOf(QuestionMark) + QuestionMark.Length)..] : last;
        var folder = first.Contains(QuestionMark) ? first[..first.LastIndexOf(QuestionMark)] : "";
        var items = Regex.Matches(folder, @"^\[f\d+\] .+$", RegexOptions.Multiline).Select(m => m.Value).ToList();
        var read = Regex.Matches(folder, @"^<<<(f\d+) ", RegexOptions.Multiline).Select(m => m.Groups[1].Value).ToList();
        var words = Regex.Matches(question, @"\w{3,}").Select(m => m.Value).ToList();
        var matching = items.Where(item => words.Any(w => item.Contains(w, StringComparison.OrdinalIgnoreCase))).ToList();

        var text = new StringBuilder($"You asked: “{question.Trim()}”\n\n");
        if (items.Count == 0)
            text.Append("The folder text lists no items, so there is nothing to cite.\n");
        else if (matching.Count > 0)
            text.Append($"**{matching.Count}** of the {items.Count} items listed match words of your question:\n")
                .AppendJoin("", matching.Take(20).Select(item => $"- {item}\n"));
        else
            text.Append($"No item's name matches a word of your question. The folder lists {items.Count} items, among them:\n")
                .AppendJoin("", items.Take(5).Select(item => $"- {item}\n"));
        if (read.Count > 0)
            text.Append($"\nThe text of [{string.Join(", ", read)}] was sent too.\n");
        text.Append($"\n(This is the {provider} stand-in of stubs/server, not a model.)");

        // Each token here is a run of text ending in whitespace, so the counts differ from a real
        // tokenizer's. For example, with maxTokens 6 and 10 words, 6 are kept, sent as chunks of 4
        // and 2 words, and Truncated is true.
        var all = Regex.Split(text.ToString(), @"(?<=\s)").Where(w => w.Length > 0).ToList();
        var kept = all.Take(maxTokens).ToList();
        var pieces = kept.Chunk(4).Select(chunk => string.Concat(chunk)).ToList();
        return new Answer(pieces, kept.Count, kept.Count < all.Count);
    }

    // About four characters a token, over the whole request.
    public static int Tokens(JsonObject body) => body.ToJsonString().Length / 4;
}

// Server-sent events, flushed one by one so the answer arrives in pieces.
static class Sse
{
    private static readonly JsonSerializerOptions Options = new() { DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };

    public static Task Start(HttpContext context)
    {
        context.Response.ContentType = "text/event-stream";
        context.Response.Headers.CacheControl = "no-cache";
        return context.Response.Body.FlushAsync();
    }

    public static async Task Send(HttpContext context, string? name, object data)
    {
        var json = JsonSerializer.Serialize(data, Options);
        await context.Response.WriteAsync((name is null ? "" : $"event: {name}\n") + $"data: {json}\n\n");
        await context.Response.Body.FlushAsync();
        await Task.Delay(20);
    }
}
