using TorleVan.Core.Models;
using System;

namespace TorleVan.ViewModels;

// The Ask AI gate: on only when the environment variable is set to "1".
public static class AskAiFeature
{
    // The one spelling the gate reads, named so a test sets what the
    // application reads instead of restating the literal.
    public const string EnvironmentVariable = "TORLEVAN_ASK_AI";

    /// <summary>
    /// The variable is read once, when the type is first used; changing it later has no effect on a
    /// running app.
    /// </summary>
    public static bool IsOn { get; } = IsOnFor(Environment.GetEnvironmentVariable(EnvironmentVariable));

    // "1" only rather than any non-empty value, so an empty variable or a
    // stray "0" can't switch it on. Null means the variable isn't there at all.
    public static bool IsOnFor(string? value) => value == "1";
}

// One run of an answer's text, with its typography and an optional file it
// refers to.
public sealed record AskInline(AskInlineKind Kind, string Text, bool IsBold = false, FolderContextItem? File = null);
