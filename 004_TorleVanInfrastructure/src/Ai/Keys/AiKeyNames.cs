/*
 * Maps each supported AI provider to the fixed names its key is stored under. These are a shared
 * service and schema, a per-provider account and label, and a Windows target built from the
 * account. Any provider value other than the three known kinds throws ArgumentOutOfRangeException.
 */
namespace TorleVan.Infrastructure.Ai.Keys;

using TorleVan.Core.Models;

internal static class AiKeyNames
{
    public const string Service = "com.torlevan.ai";
    public const string Schema = "com.torlevan.AiKey";

    /// <summary>
    /// WindowsTarget is built from this account string, so changing it also changes the Windows
    /// target.
    /// </summary>
    public static string Account(AiProviderKind provider) => provider switch
    {
        AiProviderKind.Claude => "claude",
        AiProviderKind.OpenAi => "openai",
        AiProviderKind.Gemini => "gemini",
        _ => throw new ArgumentOutOfRangeException(nameof(provider), provider, null),
    };

    /// <summary>What the key is called wherever the OS lists it.</summary>
    public static string Label(AiProviderKind provider) => provider switch
    {
        AiProviderKind.Claude => "TorleVan: Claude API key",
        AiProviderKind.OpenAi => "TorleVan: OpenAI API key",
        AiProviderKind.Gemini => "TorleVan: Gemini API key",
        _ => throw new ArgumentOutOfRangeException(nameof(provider), provider, null),
    };

    /// <summary>
    /// For example, Claude gives "TorleVan/ai/claude".
    /// </summary>
    public static string WindowsTarget(AiProviderKind provider) => "TorleVan/ai/" + Account(provider);
}
