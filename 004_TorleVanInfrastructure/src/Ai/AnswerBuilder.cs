using System.Text;
using System.Text.Json;
using TorleVan.Core.Models;

namespace TorleVan.Infrastructure.Ai;

/// <summary>
/// Collects one streamed answer as a provider's events describe it. The text goes on to the
/// caller as it comes; the answer counts as whole only once the provider says it finished.
/// </summary>
public sealed class AnswerBuilder
{
    private readonly AiProviderBase _provider;
    private readonly Action<string> _onText;
    private readonly StringBuilder _text = new();
    private long _inputTokens;
    private long _outputTokens;
    private bool _truncated;
    private bool _refused;

    internal AnswerBuilder(AiProviderBase provider, Action<string> onText)
    {
        _provider = provider;
        _onText = onText;
    }

    internal bool IsFinished { get; private set; }

    public void Text(string? text)
    {
        if (string.IsNullOrEmpty(text)) return;
        _text.Append(text);
        _onText(text);
    }

    /// <summary>The answer stopped at the output limit.</summary>
    public void Truncated() => _truncated = true;

    /// <summary>The provider withheld the answer, or what text there is is its refusal.</summary>
    public void Refused() => _refused = true;

    public void Finish() => IsFinished = true;

    /// <summary>The provider reported a failure mid-stream; throws it as an AiException.</summary>
    public void Fail(JsonElement error) => throw _provider.Error(null, error, error.GetRawText());

    /// <summary>The latest count replaces any earlier one.</summary>
    public void InputTokens(long count) => _inputTokens = count;

    public void OutputTokens(long count) => _outputTokens = count;

    /// <summary>The finished answer; a stream that ended before it finished is incomplete.</summary>
    internal AiAnswer Build() => IsFinished
        ? new AiAnswer(_text.ToString(), new AiUsage(_inputTokens, _outputTokens), _truncated, _refused)
        : throw new AiException(AiErrorKind.Incomplete, $"{_provider.Name} stopped before the answer was finished.");
}
