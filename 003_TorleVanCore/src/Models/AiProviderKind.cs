namespace TorleVan.Core.Models;

/// <summary>
/// Every service the AI panel can ask.
/// </summary>
public enum AiProviderKind
{
    /// <summary>
    /// Each provider also keeps its own key in IAiKeyStore.
    /// </summary>
    Claude,
    OpenAi,
    Gemini
}
