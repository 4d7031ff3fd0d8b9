/*
 * Adapts the shared provider base to the Gemini API. The key goes in the x-goog-api-key header,
 * the models list keeps only models that support generateContent, and each request streams from
 * that model's streamGenerateContent endpoint. Each chunk is read as a whole: visible text parts
 * are appended, finish and block reasons mark truncation or refusal, and usage metadata reports
 * tokens. Once a finish or block reason has been seen, the answer is finished after the rest of
 * that chunk has been read.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using TorleVan.Core.Models;

namespace TorleVan.Infrastructure.Ai;

/// <summary>
/// Gemini API: SSE; the key goes in a header, not the URL, so it can't end up
/// in an error report. Thinking tokens bill as output and stream as parts with
/// "thought": true, which would otherwise read as the answer.
/// </summary>
public sealed class GeminiProvider(HttpClient http) : AiProviderBase(http)
{
    public override AiProviderKind Kind => AiProviderKind.Gemini;
    public override string Name => "Gemini";
    public override string DefaultModel => "gemini-2.5-flash";
    protected override Uri ModelsUri { get; } = new("https://generativelanguage.googleapis.com/v1beta/models?pageSize=1000");
    protected override string Host => "generativelanguage.googleapis.com";

    private const string Base = "https://generativelanguage.googleapis.com/v1beta/";

    /// <summary>
    /// These finish reasons mean the content was withheld; any of them marks the answer refused.
    /// </summary>
    private static readonly HashSet<string> Withheld =
    [
        "SAFETY", "RECITATION", "BLOCKLIST", "PROHIBITED_CONTENT",
        "SPII", "IMAGE_SAFETY", "LANGUAGE",
    ];

    protected override void AddKey(HttpRequestHeaders headers, string key) =>
        headers.TryAddWithoutValidation("x-goog-api-key", key);

    /// <summary>
    /// Drops models with no supportedGenerationMethods list and passes each name through
    /// WithoutModelsPrefix. A response with no models property gives an empty list.
    /// </summary>
    protected override IReadOnlyList<AiModel> ParseModels(JsonElement root) =>
        root.TryGetProperty("models", out var models)
            ? models
                .EnumerateArray()
                .Where(m => m.TryGetProperty("supportedGenerationMethods", out var methods) &&
                            methods.EnumerateArray().Any(x => x.GetString() == "generateContent"))
                .Select(m => new AiModel(
                    WithoutModelsPrefix(m.GetProperty("name").GetString() ?? ""),
                    m.TryGetProperty("displayName", out var name) ? name.GetString() : null))
                .ToList()
            : new();

    /// <summary>
    /// alt=sse asks for server-sent events. The assistant role is called model here, and the
    /// instructions go in systemInstruction rather than as a turn.
    /// </summary>
    protected override HttpRequestMessage BuildAsk(AiRequest request, string model) =>
        new(HttpMethod.Post, new Uri(Base + "models/" + model + ":streamGenerateContent?alt=sse"))
        {
            Content = Json(new Dictionary<string, object?>
            {
                ["systemInstruction"] = new { parts = new[] { new { text = request.Instructions } } },
                ["contents"] = request.Messages
                    .Select(m => new
                    {
                        role = m.Role == AiRole.User ? "user" : "model",
                        parts = new[] { new { text = m.Text } },
                    })
                    .ToList(),
                ["generationConfig"] = new { maxOutputTokens = request.MaxOutputTokens },
            }),
        };

    protected override void ReadEvent(string? eventType, JsonElement data, AnswerBuilder answer)
    {
        // Set by a block or finish reason. Finish is held back until the end of this method, so
        // text and usage in the same chunk are still recorded first.
        var finished = false;

        if (data.TryGetProperty("error", out _)) answer.Fail(data);

        // A blockReason on the prompt means nothing is generated, so the answer is refused and
        // will be finished.
        if (data.TryGetProperty("promptFeedback", out var feedback) &&
            feedback.TryGetProperty("blockReason", out _))
        {
            answer.Refused();
            finished = true;
        }

        if (data.TryGetProperty("candidates", out var candidates) && candidates.GetArrayLength() > 0)
        {
            // Only the first candidate is read; any others are ignored.
            var candidate = candidates[0];
            if (candidate.TryGetProperty("content", out var content) &&
                content.TryGetProperty("parts", out var parts))
                foreach (var part in parts.EnumerateArray())
                {
                    // Parts flagged as thought are skipped, so only parts without a true thought
                    // flag add text.
                    if (part.TryGetProperty("thought", out var thought) &&
                        thought.ValueKind == JsonValueKind.True) continue;
                    if (part.TryGetProperty("text", out var text)) answer.Text(text.GetString());
                }

            if (candidate.TryGetProperty("finishReason", out var reason))
            {
                var value = reason.GetString();
                // Any non-null finish reason ends the answer. MAX_TOKENS marks it truncated and a
                // reason in Withheld marks it refused; any other reason just finishes it.
                if (value is not null)
                {
                    if (value == "MAX_TOKENS") answer.Truncated();
                    else if (Withheld.Contains(value)) answer.Refused();
                    finished = true;
                }
            }
        }

        if (data.TryGetProperty("usageMetadata", out var usage))
        {
            if (usage.TryGetProperty("promptTokenCount", out var input) &&
                input.ValueKind == JsonValueKind.Number)
                answer.InputTokens(input.GetInt64());

            // Output adds visible and thinking token counts, so 150 + 600 reports 750. A total of
            // zero is not reported.
            long output = 0;
            foreach (var key in new[] { "candidatesTokenCount", "thoughtsTokenCount" })
                if (usage.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number)
                    output += v.GetInt64();
            if (output > 0) answer.OutputTokens(output);
        }

        if (finished) answer.Finish();
    }
}
