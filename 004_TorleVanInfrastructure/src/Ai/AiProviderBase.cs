using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using TorleVan.Core.Abstractions;
using TorleVan.Core.Models;

namespace TorleVan.Infrastructure.Ai;

/// <summary>
/// What the three providers share: the models list, the streamed answer read from server-sent
/// events, and the provider's HTTP errors turned into <see cref="AiException"/>. Each provider
/// says only where to go, how the key travels, how its request is written and what each
/// event means.
/// </summary>
public abstract class AiProviderBase(HttpClient http) : IAiProvider
{
    /// <summary>Of an error body, only this much is read into the exception's details.</summary>
    private const int MaxErrorBody = 16 * 1024;

    private static readonly JsonSerializerOptions JsonOptions = new() { DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };

    public abstract AiProviderKind Kind { get; }
    public abstract string Name { get; }
    public abstract string DefaultModel { get; }
    protected abstract Uri ModelsUri { get; }
    /// <summary>The provider's API host, as named in messages about reaching it.</summary>
    protected abstract string Host { get; }

    protected abstract void AddKey(HttpRequestHeaders headers, string key);
    protected abstract IReadOnlyList<AiModel> ParseModels(JsonElement root);
    protected abstract HttpRequestMessage BuildAsk(AiRequest request, string model);
    protected abstract void ReadEvent(string? eventType, JsonElement data, AnswerBuilder answer);

    public async Task<IReadOnlyList<AiModel>> ListModelsAsync(string key, CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, ModelsUri);
        AddKey(request.Headers, key);
        using var response = await SendAsync(request, cancellationToken);
        try
        {
            using var document = await JsonDocument.ParseAsync(
                await response.Content.ReadAsStreamAsync(cancellationToken), default, cancellationToken);
            return ParseModels(document.RootElement);
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            throw new AiException(AiErrorKind.Incomplete, $"{Name} sent a list of models that couldn't be read.", exception.Message);
        }
        catch (Exception exception) when (exception is IOException or HttpRequestException)
        {
            throw new AiException(AiErrorKind.Network, $"The connection to {Name} broke off.", exception.Message);
        }
    }

    public async Task<AiAnswer> AskAsync(string key, AiRequest request, Action<string> onText, CancellationToken cancellationToken = default)
    {
        using var message = BuildAsk(request, request.Model);
        AddKey(message.Headers, key);
        using var response = await SendAsync(message, cancellationToken);
        var answer = new AnswerBuilder(this, onText);
        try
        {
            using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(cancellationToken), Encoding.UTF8);
            // One event is the lines up to a blank line: "event:" names it, each "data:" adds a
            // line to its payload, and a line starting with ":" is a comment.
            string? eventType = null;
            var data = new StringBuilder();
            while (!answer.IsFinished)
            {
                var line = await reader.ReadLineAsync(cancellationToken);
                if (line is null || line.Length == 0)
                {
                    if (data.Length > 0) Dispatch(eventType, data.ToString(), answer);
                    eventType = null;
                    data.Clear();
                    if (line is null) break;
                    continue;
                }
                if (line.StartsWith(':')) continue;
                var colon = line.IndexOf(':');
                var field = colon < 0 ? line : line[..colon];
                var value = colon < 0 ? "" : line[(colon + 1)..];
                if (value.StartsWith(' ')) value = value[1..];
                if (field == "event") eventType = value;
                else if (field == "data") (data.Length > 0 ? data.Append('\n') : data).Append(value);
            }
        }
        catch (Exception exception) when (exception is IOException or HttpRequestException)
        {
            throw new AiException(AiErrorKind.Network, $"The connection to {Name} broke off before the answer was finished.", exception.Message);
        }
        return answer.Build();
    }

    private void Dispatch(string? eventType, string data, AnswerBuilder answer)
    {
        // Some streams close with a bare marker rather than an event of their own.
        if (data == "[DONE]") return;
        try
        {
            using var document = JsonDocument.Parse(data);
            ReadEvent(eventType, document.RootElement, answer);
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            throw new AiException(AiErrorKind.Incomplete, $"{Name} sent part of the answer in a form that couldn't be read.", exception.Message);
        }
    }

    /// <summary>Sends the request and hands back a successful response, whose body is still to be read.</summary>
    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        HttpResponseMessage response;
        try
        {
            response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        }
        catch (HttpRequestException exception)
        {
            throw new AiException(AiErrorKind.Unreachable, $"{Host} couldn't be reached.", exception.Message);
        }
        catch (TaskCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            // HttpClient's own timeout, not the caller stopping.
            throw new AiException(AiErrorKind.Unreachable, $"{Host} didn't answer in time.", exception.Message);
        }
        if (response.IsSuccessStatusCode) return response;

        using (response)
        {
            string body;
            try
            {
                body = await response.Content.ReadAsStringAsync(cancellationToken);
                if (body.Length > MaxErrorBody) body = body[..MaxErrorBody];
            }
            catch (Exception exception) when (exception is IOException or HttpRequestException)
            {
                body = "";
            }
            var retry = response.Headers.RetryAfter;
            var retryAfter = retry?.Delta ?? (retry?.Date is { } date ? date - DateTimeOffset.UtcNow : null);
            JsonElement? error = null;
            try
            {
                using var document = JsonDocument.Parse(body);
                error = document.RootElement.Clone();
            }
            catch (JsonException) { }
            throw Error(response.StatusCode, error, body, retryAfter);
        }
    }

    /// <summary>
    /// The exception for a failure the provider reported, over HTTP (with its status) or inside
    /// the stream (status null). Each provider wraps its message in an "error" object, or is one.
    /// </summary>
    internal AiException Error(HttpStatusCode? status, JsonElement? body, string? raw = null, TimeSpan? retryAfter = null)
    {
        var error = body is { ValueKind: JsonValueKind.Object } root &&
                    root.TryGetProperty("error", out var inner) && inner.ValueKind == JsonValueKind.Object
            ? inner
            : body;
        string? providerMessage = null;
        var code = "";
        if (error is { ValueKind: JsonValueKind.Object } e)
        {
            if (e.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String) providerMessage = m.GetString();
            // Claude names the kind in "type", OpenAI in "code" and "type", Gemini in "status".
            foreach (var name in new[] { "type", "code", "status" })
                if (e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String) code += v.GetString() + " ";
            // Gemini says a key is wrong only in its details' reason.
            if (e.TryGetProperty("details", out var details) && details.ValueKind == JsonValueKind.Array)
                foreach (var detail in details.EnumerateArray())
                    if (detail.ValueKind == JsonValueKind.Object && detail.TryGetProperty("reason", out var r) && r.ValueKind == JsonValueKind.String)
                        code += r.GetString() + " ";
        }

        var kind = KindOf(code.ToLowerInvariant(), status);
        var message = kind switch
        {
            AiErrorKind.KeyRejected => $"{Name} didn't accept the key. Check it, or make a new one.",
            AiErrorKind.Auth => $"{Name} doesn't let this key do that.",
            AiErrorKind.NoCredit => $"The {Name} account has no credit left.",
            AiErrorKind.RateLimited => $"{Name} asked to slow down. Try again in a moment.",
            AiErrorKind.Busy => $"{Name} is busy right now. Try again in a moment.",
            AiErrorKind.UnknownModel => $"{Name} doesn't offer that model.",
            AiErrorKind.TooLargeInput => $"That's more than the model can read at once. Ask about a smaller folder, or send names only.",
            _ => $"{Name} couldn't answer" + (providerMessage is { Length: > 0 } ? ": " + providerMessage : status is { } s ? $" (error {(int)s})." : "."),
        };
        return new AiException(kind, message, providerMessage ?? raw, retryAfter);
    }

    private static AiErrorKind KindOf(string code, HttpStatusCode? status)
    {
        if (code.Contains("insufficient_quota") || code.Contains("billing")) return AiErrorKind.NoCredit;
        if (code.Contains("context_length") || code.Contains("too_large")) return AiErrorKind.TooLargeInput;
        if (code.Contains("authentication") || code.Contains("invalid_api_key") || code.Contains("api_key_invalid") || code.Contains("unauthenticated")) return AiErrorKind.KeyRejected;
        if (code.Contains("permission")) return AiErrorKind.Auth;
        if (code.Contains("model_not_found")) return AiErrorKind.UnknownModel;
        if (code.Contains("rate_limit") || code.Contains("resource_exhausted")) return AiErrorKind.RateLimited;
        if (code.Contains("overloaded") || code.Contains("unavailable") || code.Contains("server_error")) return AiErrorKind.Busy;
        return (int?)status switch
        {
            401 => AiErrorKind.KeyRejected,
            402 => AiErrorKind.NoCredit,
            403 => AiErrorKind.Auth,
            404 => AiErrorKind.UnknownModel,
            413 => AiErrorKind.TooLargeInput,
            429 => AiErrorKind.RateLimited,
            500 or 502 or 503 or 504 or 529 => AiErrorKind.Busy,
            _ => AiErrorKind.Other,
        };
    }

    protected static HttpContent Json(object body) =>
        new StringContent(JsonSerializer.Serialize(body, JsonOptions), Encoding.UTF8, "application/json");

    /// <summary>Gemini names a model "models/gemini-2.5-flash"; the id is the part after the prefix.</summary>
    protected static string WithoutModelsPrefix(string name) =>
        name.StartsWith("models/", StringComparison.Ordinal) ? name["models/".Length..] : name;
}
