/*
 * Adapts the shared provider base to the Anthropic Messages API. It sends the key and version
 * headers, turns the models list into AiModel entries and builds one streaming POST per request.
 * It then reads each streamed event into an AnswerBuilder: text deltas add to the answer, the stop
 * reason marks truncation or refusal, usage from the start and delta events reports tokens, and
 * message_stop finishes the answer.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using TorleVan.Core.Models;

namespace TorleVan.Infrastructure.Ai;

/// <summary>
/// Anthropic Messages API: SSE, with the instructions as the request-level
/// system prompt and the conversation as the message turns. Streams incomplete
/// responses anyway and bills them, so reaching max_tokens is flagged rather
/// than shown as a finished answer.
/// </summary>
public sealed class ClaudeProvider(HttpClient http) : AiProviderBase(http)
{
    /// <summary>
    /// AddKey sends this as the anthropic-version header next to the key on every request.
    /// </summary>
    internal const string ApiVersion = "2026-10-21";

    public override AiProviderKind Kind => AiProviderKind.Claude;
    public override string Name => "Claude";
    public override string DefaultModel => "claude-haiku-5-5";
    protected override Uri ModelsUri { get; } = new("https://api.anthropic.com/v1/models?limit=1000");
    protected override string Host => "api.anthropic.com";

    private static readonly Uri Messages = new("https://api.anthropic.com/v1/messages");

    protected override void AddKey(HttpRequestHeaders headers, string key)
    {
        headers.TryAddWithoutValidation("x-api-key", key);
        headers.TryAddWithoutValidation("anthropic-version", ApiVersion);
    }

    /// <summary>
    /// Reads the data array of the models response. A missing id becomes an empty string and a
    /// missing display_name leaves the name null, but a missing data property throws.
    /// </summary>
    protected override IReadOnlyList<AiModel> ParseModels(JsonElement root) => root
        .GetProperty("data")
        .EnumerateArray()
        .Select(m => new AiModel(
            m.GetProperty("id").GetString() ?? "",
            m.TryGetProperty("display_name", out var name) ? name.GetString() : null))
        .ToList();

    /// <summary>
    /// The instructions go in the top-level system field, not as a turn. Every role other than user
    /// is sent as assistant, so only two roles reach the API.
    /// </summary>
    protected override HttpRequestMessage BuildAsk(AiRequest request, string model) => new(HttpMethod.Post, Messages)
    {
        Content = Json(new Dictionary<string, object?>
        {
            ["model"] = model,
            ["max_tokens"] = request.MaxOutputTokens,
            ["system"] = request.Instructions,
            ["messages"] = request.Messages
                .Select(m => new Dictionary<string, string>
                {
                    ["role"] = m.Role == AiRole.User ? "user" : "assistant",
                    ["content"] = m.Text,
                })
                .ToList(),
            ["stream"] = true,
        }),
    };

    protected override void ReadEvent(string? eventType, JsonElement data, AnswerBuilder answer)
    {
        // A type inside the JSON wins over the SSE event name, which is used only when the data
        // has no type field.
        var type = data.TryGetProperty("type", out var t) ? t.GetString() : eventType;
        switch (type)
        {
            case "message_start":
                if (data.TryGetProperty("message", out var message) &&
                    message.TryGetProperty("usage", out var usage))
                    ReadUsage(usage, answer);
                break;

            // Only text_delta blocks add to the answer; other delta kinds are ignored.
            case "content_block_delta":
                if (data.TryGetProperty("delta", out var delta) &&
                    delta.TryGetProperty("type", out var deltaType) &&
                    deltaType.GetString() == "text_delta")
                    answer.Text(delta.GetProperty("text").GetString());
                break;

            // A max_tokens stop marks the answer truncated and a refusal stop marks it refused.
            // Any other stop reason changes nothing here.
            case "message_delta":
                if (data.TryGetProperty("delta", out var stop) &&
                    stop.TryGetProperty("stop_reason", out var reason))
                    switch (reason.GetString())
                    {
                        case "max_tokens": answer.Truncated(); break;
                        case "refusal": answer.Refused(); break;
                    }
                // message_delta carries usage again, so tokens are read here as well as from
                // message_start.
                if (data.TryGetProperty("usage", out var final)) ReadUsage(final, answer);
                break;

            case "message_stop":
                answer.Finish();
                break;

            case "error":
                answer.Fail(data);
                break;
        }
    }

    /// <summary>
    /// Input is the sum of plain, cache-write and cache-read input tokens, so 100 + 2000 + 300
    /// reports 2400. Values that are not numbers are skipped, and a total of zero is never
    /// reported. Output is reported whenever it is a number.
    /// </summary>
    private static void ReadUsage(JsonElement usage, AnswerBuilder answer)
    {
        long input = 0;
        foreach (var key in new[] { "input_tokens", "cache_creation_input_tokens", "cache_read_input_tokens" })
            if (usage.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number) input += v.GetInt64();
        if (input > 0) answer.InputTokens(input);
        if (usage.TryGetProperty("output_tokens", out var output) && output.ValueKind == JsonValueKind.Number)
            answer.OutputTokens(output.GetInt64());
    }
}
