using TorleVan.Core.Models;

namespace TorleVan.Core.Abstractions;

/// <summary>
/// One of the places the AI panel can ask questions.
/// </summary>
public interface IAiProvider
{
    /// <summary>Identifies the provider to the rest of the application.</summary>
    AiProviderKind Kind { get; }

    /// <summary>What is shown for the provider.</summary>
    string Name { get; }

    /// <summary>
    /// The model used until the person names another.
    /// </summary>
    string DefaultModel { get; }

    /// <summary>
    /// Reads the provider's own list of the models it offers for the given key.
    /// </summary>
    Task<IReadOnlyList<AiModel>> ListModelsAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sends the request to the chosen model and brings the answer back, reporting it to
    /// <paramref name="onText"/> as it comes.
    /// </summary>
    Task<AiAnswer> AskAsync(string key, AiRequest request, Action<string> onText, CancellationToken cancellationToken = default);
}
