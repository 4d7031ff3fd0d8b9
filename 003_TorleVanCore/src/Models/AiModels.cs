using System;
using System.Collections.Generic;

namespace TorleVan.Core.Models;

/// <summary>The role of an AI conversation message.</summary>
public enum AiRole
{
    /// <summary>
    /// Only user and assistant turns exist as roles, because the instructions travel separately in
    /// AiRequest.Instructions.
    /// </summary>
    User,
    Assistant,
}

/// <summary>One message in an AI conversation.</summary>
public sealed record AiMessage(AiRole Role, string Text);

/// <summary>
/// The model, free-form instructions and conversation messages for one AI request, with the
/// output-token limit.
/// </summary>
public sealed record AiRequest(
    string Model,
    string Instructions,
    IReadOnlyList<AiMessage> Messages,
    int MaxOutputTokens = 8192);

/// <summary>The input- and output-token totals of one completed request.</summary>
public sealed record AiUsage(long InputTokens, long OutputTokens);

/// <summary>A completed AI answer.</summary>
public sealed record AiAnswer(string Text, AiUsage Usage, bool Truncated = false, bool Refused = false);

/// <summary>One model offered by the active provider.</summary>
public sealed record AiModel(string Id, string? DisplayName = null);

/// <summary>How an AI request failed.</summary>
public enum AiErrorKind
{
    /// <summary>The input exceeded the model's context window.</summary>
    TooLargeInput,
    /// <summary>The response hit the output-token limit and was cut off.</summary>
    TooLargeOutput,
    /// <summary>The provider asked to slow down.</summary>
    RateLimited,
    /// <summary>A transport or decoding failure.</summary>
    Network,
    /// <summary>Authentication failed.</summary>
    Auth,
    /// <summary>The provider refused the request.</summary>
    Refused,
    /// <summary>The response was incomplete or unparseable.</summary>
    Incomplete,
    /// <summary>The key was refused.</summary>
    KeyRejected,
    /// <summary>The account has no credit left.</summary>
    NoCredit,
    /// <summary>The provider is overloaded.</summary>
    Busy,
    /// <summary>The provider did not answer at all.</summary>
    Unreachable,
    /// <summary>The model named is not one this provider offers.</summary>
    UnknownModel,
    /// <summary>Any failure that does not fit one of the kinds above.</summary>
    Other,
}

/// <summary>
/// A failure of an AI request. <see cref="Details"/> carries the provider's diagnostic text, and
/// <see cref="RetryAfter"/> the delay the provider asked for.
/// </summary>
public sealed class AiException : Exception
{
    /// <summary>
    /// The message becomes Exception.Message. Details and retryAfter default to null when the
    /// provider supplies neither.
    /// </summary>
    public AiException(AiErrorKind kind, string message, string? details = null, TimeSpan? retryAfter = null)
        : base(message)
    {
        Kind = kind;
        Details = details;
        RetryAfter = retryAfter;
    }

    /// <summary>
    /// Callers can branch on this value rather than parsing the message text. It is fixed at
    /// construction.
    /// </summary>
    public AiErrorKind Kind { get; }

    /// <summary>The provider's diagnostic text (may be null).</summary>
    public string? Details { get; }

    /// <summary>
    /// Null means no delay was given, which is distinct from a zero TimeSpan. It is set only
    /// through the constructor.
    /// </summary>
    public TimeSpan? RetryAfter { get; }
}

/// <summary>The provider API key could not be stored or read.</summary>
public sealed class AiKeyStoreException : Exception
{
    /// <summary>
    /// Only a message is carried, with no inner exception, so the underlying cause is not attached.
    /// </summary>
    public AiKeyStoreException(string message) : base(message) { }
}
