/*
 * Adapts the shared provider base to the OpenAI Responses API. A bearer token carries the key, the
 * models list is filtered by id to models for text, and each request streams with server-side
 * storage off. Events are read by type: text and refusal deltas add to the answer. The completed
 * or incomplete event reports usage, marks truncation or refusal and finishes the answer, and
 * failure or error events fail it.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using TorleVan.Core.Models;

namespace TorleVan.Infrastructure.Ai;

/// <summary>
/// Responses API with server-side state turned off (store: false), so the
/// question and its answers stay in the app rather than accumulating on
/// OpenAI's end, and a refusal arrives as its own event instead of as blocked
/// text that looks like an answer.
/// </summary>
public sealed class OpenAiProvider(HttpClient http) : AiProviderBase(http)
{
    public override AiProviderKind Kind => AiProviderKind.OpenAi;
    public override string Name => "OpenAI";
    public override string DefaultModel => "gpt-5-mini";
    protected override Uri ModelsUri { get; } = new("https://api.openai.com/v1/models");
    protected override string Host => "api.openai.com";

    private static readonly Uri Responses = new("https://api.openai.com/v1/responses");

    /// <summary>
    /// A model id is excluded if it contains any of these anywhere, matched case-sensitively. For
    /// example, any id containing image or search is dropped.
    /// </summary>
    private static readonly string[] NotForText =
    [
        "embedding", "tts", "whisper", "dall-e", "image", "audio",
        "realtime", "moderation", "transcribe", "search", "davinci", "babbage", "instruct",
    ];

    protected override void AddKey(HttpRequestHeaders headers, string key) =>
        headers.TryAddWithoutValidation("Authorization", "Bearer " + key);

    /// <summary>
    /// Only the id is kept, and each AiModel's name is left null. A missing data property throws.
    /// </summary>
    protected override IReadOnlyList<AiModel> ParseModels(JsonElement root) => root
        .GetProperty("data")
        .EnumerateArray()
        .Select(m => m.GetProperty("id").GetString() ?? "")
        .Where(id => !NotForText.Any(word => id.Contains(word, StringComparison.Ordinal)))
        .Select(id => new AiModel(id, null))
        .ToList();

    /// <summary>
    /// The instructions go in the top-level instructions field, and every role other than user is
    /// sent as assistant.
    /// </summary>
    protected override HttpRequestMessage BuildAsk(AiRequest request, string model) => new(HttpMethod.Post, Responses)
    {
        Content = Json(new Dictionary<string, object?>
        {
            ["model"] = model,
            ["instructions"] = request.Instructions,
            ["input"] = request.Messages
                .Select(m => new Dictionary<string, string>
                {
                    ["role"] = m.Role == AiRole.User ? "user" : "assistant",
                    ["content"] = m.Text,
                })
                .ToList(),
            ["max_output_tokens"] = request.MaxOutputTokens,
            ["stream"] = true,
            ["store"] = false,
        }),
    };

    protected override void ReadEvent(string? eventType, JsonElement data, AnswerBuilder answer)
    {
        // A type inside the JSON wins over the SSE event name, which is used only when the data
        // has none.
        var type = data.TryGetProperty("type", out var t) ? t.GetString() : eventType;
        switch (type)
        {
            case "response.output_text.delta":
                answer.Text(data.GetProperty("delta").GetString());
                break;

            case "response.refusal.delta":
                answer.Refused();                   // the refusal's text arrives as deltas
                answer.Text(data.GetProperty("delta").GetString());
                break;

            // Both end events carry usage inside response. Usage is read only when it is an
            // object, and each count only when it is a number.
            case "response.completed":
            case "response.incomplete":
                if (data.TryGetProperty("response", out var response))
                {
                    if (response.TryGetProperty("usage", out var usage) &&
                        usage.ValueKind == JsonValueKind.Object)
                    {
                        if (usage.TryGetProperty("input_tokens", out var input) &&
                            input.ValueKind == JsonValueKind.Number)
                            answer.InputTokens(input.GetInt64());
                        if (usage.TryGetProperty("output_tokens", out var output) &&
                            output.ValueKind == JsonValueKind.Number)
                            answer.OutputTokens(output.GetInt64());
                    }

                    // An incomplete response whose reason is content_filter is refused. Any other
                    // incomplete reason, or none, counts as truncated.
                    if (type == "response.incomplete" &&
                        response.TryGetProperty("incomplete_details", out var details) &&
                        details.ValueKind == JsonValueKind.Object &&
                        details.TryGetProperty("reason", out var why) &&
                        why.GetString() == "content_filter")
                        answer.Refused();
                    else if (type == "response.incomplete")
                        answer.Truncated();
                }
                // Runs even when the event has no response object, so either end event always
                // finishes the answer.
                answer.Finish();
                break;

            case "response.failed":
                // The failure details are passed from the response object when it is present;
                // otherwise the whole event is passed.
                answer.Fail(data.TryGetProperty("response", out var failed) ? failed : data);
                break;

            case "error":
                answer.Fail(data);
                break;
        }
    }
}
