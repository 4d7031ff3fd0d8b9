using System.Net;
using System.Net.Http.Headers;
using System.Text;
using TorleVan.Core.Models;
using TorleVan.Infrastructure.Ai;

namespace TorleVan.Tests.Infrastructure;

public class AiProviderTests
{
    private static readonly AiRequest Question = new("model-1", "Be brief.", [new AiMessage(AiRole.User, "Hello?")]);

    // Hands the provider a recorded response instead of going to the network.
    private sealed class Recorded(HttpStatusCode status, string body, TimeSpan? retryAfter = null) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var response = new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "text/event-stream") };
            if (retryAfter is { } delay) response.Headers.RetryAfter = new RetryConditionHeaderValue(delay);
            return Task.FromResult(response);
        }
    }

    private static HttpClient Client(string body, HttpStatusCode status = HttpStatusCode.OK, TimeSpan? retryAfter = null) =>
        new(new Recorded(status, body, retryAfter));

    private static async Task<(AiAnswer Answer, List<string> Pieces)> AskAsync(AiProviderBase provider)
    {
        var pieces = new List<string>();
        var answer = await provider.AskAsync("key", Question, pieces.Add, TestContext.Current.CancellationToken);
        return (answer, pieces);
    }

    [Fact]
    public async Task ClaudeAnswerIsAssembledFromItsEvents()
    {
        var (answer, pieces) = await AskAsync(new ClaudeProvider(Client("""
            event: message_start
            data: {"type":"message_start","message":{"usage":{"input_tokens":100,"cache_creation_input_tokens":2000,"cache_read_input_tokens":50,"output_tokens":1}}}

            : keep-alive

            event: content_block_delta
            data: {"type":"content_block_delta","index":0,"delta":{"type":"text_delta","text":"Hel"}}

            event: content_block_delta
            data: {"type":"content_block_delta","index":0,"delta":{"type":"thinking_delta","thinking":"hmm"}}

            event: content_block_delta
            data: {"type":"content_block_delta","index":0,"delta":{"type":"text_delta","text":"lo"}}

            event: message_delta
            data: {"type":"message_delta","delta":{"stop_reason":"max_tokens"},"usage":{"output_tokens":7}}

            event: message_stop
            data: {"type":"message_stop"}

            """)));

        Assert.Equal(["Hel", "lo"], pieces);
        Assert.Equal(new AiAnswer("Hello", new AiUsage(2150, 7), Truncated: true), answer);
    }

    [Fact]
    public async Task OpenAiAnswerIsAssembledFromItsEvents()
    {
        var (answer, _) = await AskAsync(new OpenAiProvider(Client("""
            event: response.output_text.delta
            data: {"type":"response.output_text.delta","delta":"Hi"}

            event: response.output_text.delta
            data: {"type":"response.output_text.delta","delta":" there"}

            event: response.incomplete
            data: {"type":"response.incomplete","response":{"incomplete_details":{"reason":"content_filter"},"usage":{"input_tokens":12,"output_tokens":3}}}

            """)));

        Assert.Equal(new AiAnswer("Hi there", new AiUsage(12, 3), Refused: true), answer);
    }

    [Fact]
    public async Task GeminiAnswerLeavesOutThoughtsAndCountsThemAsOutput()
    {
        var (answer, _) = await AskAsync(new GeminiProvider(Client("""
            data: {"candidates":[{"content":{"parts":[{"text":"pondering","thought":true},{"text":"Bon"}]}}]}

            data: {"candidates":[{"content":{"parts":[{"text":"jour"}]},"finishReason":"STOP"}],"usageMetadata":{"promptTokenCount":5,"candidatesTokenCount":2,"thoughtsTokenCount":3}}

            """)));

        Assert.Equal(new AiAnswer("Bonjour", new AiUsage(5, 5)), answer);
    }

    [Fact]
    public async Task GeminiListsOnlyTextModelsAndRejectsAWrongKey()
    {
        var models = await new GeminiProvider(Client("""
            {"models":[{"name":"models/gemini-2.5-flash","displayName":"Flash","supportedGenerationMethods":["generateContent"]},
                       {"name":"models/text-embedding-004","supportedGenerationMethods":["embedContent"]}]}
            """)).ListModelsAsync("key", TestContext.Current.CancellationToken);
        Assert.Equal([new AiModel("gemini-2.5-flash", "Flash")], models);

        var wrongKey = await Assert.ThrowsAsync<AiException>(() => new GeminiProvider(Client("""
            {"error":{"code":400,"message":"API key not valid.","status":"INVALID_ARGUMENT","details":[{"reason":"API_KEY_INVALID"}]}}
            """, HttpStatusCode.BadRequest)).ListModelsAsync("key", TestContext.Current.CancellationToken));
        Assert.Equal(AiErrorKind.KeyRejected, wrongKey.Kind);
    }

    [Fact]
    public async Task FailuresBecomeAiExceptionsOfTheirKind()
    {
        var limited = await Assert.ThrowsAsync<AiException>(() => AskAsync(new OpenAiProvider(Client(
            """{"error":{"message":"Slow down","type":"requests","code":"rate_limit_exceeded"}}""",
            HttpStatusCode.TooManyRequests, TimeSpan.FromSeconds(30)))));
        Assert.Equal((AiErrorKind.RateLimited, TimeSpan.FromSeconds(30), "Slow down"), (limited.Kind, limited.RetryAfter, limited.Details));

        // Claude reports an overload inside the stream, after the 200.
        var busy = await Assert.ThrowsAsync<AiException>(() => AskAsync(new ClaudeProvider(Client("""
            event: error
            data: {"type":"error","error":{"type":"overloaded_error","message":"Overloaded"}}

            """))));
        Assert.Equal(AiErrorKind.Busy, busy.Kind);

        // A stream that ends before the provider says it finished is not an answer.
        var cut = await Assert.ThrowsAsync<AiException>(() => AskAsync(new ClaudeProvider(Client("""
            data: {"type":"content_block_delta","delta":{"type":"text_delta","text":"Half"}}

            """))));
        Assert.Equal(AiErrorKind.Incomplete, cut.Kind);
    }
}
