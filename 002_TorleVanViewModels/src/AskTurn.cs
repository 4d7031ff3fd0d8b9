using TorleVan.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TorleVan.ViewModels;

/// <summary>One question in the Ask pane and its answer, as far as it has come.</summary>
public sealed partial class AskTurn(string question) : ObservableObject
{
    public string Question { get; } = question;

    /// <summary>The answer's text after cleaning; empty until the first words arrive.</summary>
    [ObservableProperty]
    public partial string Answer { get; set; } = "";

    /// <summary>The answer laid out in blocks, with its citations looked up.</summary>
    [ObservableProperty]
    public partial IReadOnlyList<AskBlock> Blocks { get; set; } = [];

    /// <summary>Who answered, shown under a finished answer; null until then.</summary>
    [ObservableProperty]
    public partial string? Footer { get; set; }
}

/// <summary>One paragraph, heading, list item or code block of an answer.</summary>
public sealed record AskBlock(AskBlockKind Kind, IReadOnlyList<AskInline> Inlines);

/// <summary>A connected provider offered for answering, and whether it is the one chosen.</summary>
public sealed record AskProviderChoice(AiProviderKind Kind, string Name, bool IsChosen);
