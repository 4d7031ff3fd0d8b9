using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorleVan.Core.Models;

namespace TorleVan.ViewModels;

/// <summary>The name-conflict prompt: either host warns when a move or copy names
/// something already at the place, before anything is written, phrased in the host's own words.</summary>
public sealed partial class NameConflictViewModel : ObservableObject
{
    public NameConflictViewModel(NameConflict conflict, bool move, bool finder, int count = 1, bool mayFollow = false, bool allFiles = true)
    {
        Conflict = conflict;
        Count = count;
        IsFinder = finder;
        // Only Explorer speaks for several conflicts at once; Finder always names one item,
        // whatever the count.
        IsMany = !finder && count > 1;
        // Apply to All shows only in Finder, and only when more conflicts may follow this one.
        ShowApplyToAll = finder && mayFollow;
        CanMerge = finder && conflict.CanMerge;
        // Replacing is withheld when the target holds the source, since replacing it would
        // overwrite what is being moved or copied; the many-conflict form keeps it because it
        // answers for them all.
        CanReplace = IsMany || !conflict.TargetHoldsSource;

        var name = Path.GetFileName(conflict.Target);
        var targetKind = conflict.TargetIsFolder ? "folder" : "file";
        // A file clashing with a folder, or a folder with a file, is called an item, since neither
        // word fits both.
        var itemKind = conflict.TargetIsFolder == conflict.SourceIsFolder ? targetKind : "item";

        // Explorer's sentence for an operation with several conflicts says how many there are rather
        // than naming one; Finder's, and Explorer's for one conflict, name it.
        Message = finder
            ? "An item named “" + name + "” already exists in this location."
            : IsMany
                ? $"The destination has {count} {(allFiles ? "files" : "items")} with the same names"
                : "The destination already has a " + targetKind + " named “" + name + "”";
        // Explorer puts the question in its buttons, so it gets an empty one. The
        // non-short-circuit & gives the same result as && here, both sides being plain bools.
        Question = finder & !IsMany
            ? "Do you want to replace it with the one you’re " + (move ? "moving" : "copying") + "?"
            : string.Empty;
        ReplaceText = finder
            ? "Replace"
            : IsMany ? "Replace the " + (allFiles ? "files" : "items") + " in the destination" : "Replace the " + itemKind + " in the destination";
        SkipText = IsMany ? "Skip these " + (allFiles ? "files" : "items") : "Skip this " + itemKind;
    }

    /// <summary>Whether Option is held, which turns Keep Both into Merge where merging is
    /// possible.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowMerge), nameof(ShowKeepBoth))]
    private bool isOptionDown;

    [ObservableProperty]
    private bool applyToAll;

    public NameConflict Conflict { get; }
    /// <summary>How many conflicts the prompt speaks for: Explorer counts them in its sentence where
    /// Finder names the one.</summary>
    public int Count { get; }
    /// <summary>The prompt's title: the application's name in Finder's, Explorer's own in
    /// Explorer's.</summary>
    public string Title => IsFinder ? "TorleVan" : "Replace or Skip Files";
    public string Message { get; }
    /// <summary>Empty for Explorer (its steadying buttons' own text is the ask).</summary>
    public string Question { get; }
    public string ReplaceText { get; }
    public string SkipText { get; }
    public bool ShowApplyToAll { get; }
    public bool ShowMerge => CanMerge && IsOptionDown;
    public bool ShowKeepBoth => IsFinder && !ShowMerge;
    /// <summary>Whether the host is Explorer.</summary>
    public bool IsExplorer => !IsFinder;
    public bool IsFinder { get; }
    public bool IsMany { get; }
    public bool CanMerge { get; }
    public bool CanReplace { get; }

    public NameConflictAnswer? Answer { get; private set; }

    /// <summary>Raised after a button sets <see cref="Answer"/>, so that the owner can close the
    /// window that supplies the view.</summary>
    public event EventHandler? CloseRequested;

    [RelayCommand]
    private void Choose(NameConflictAnswer answer)
    {
        // An answer the prompt does not offer is ignored.
        if (answer == NameConflictAnswer.Merge && !CanMerge ||
            answer == NameConflictAnswer.DecideEach && !IsMany ||
            answer == NameConflictAnswer.Replace && !CanReplace)
        {
            return;
        }

        Answer = answer;
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void Stop()
    {
        // A null answer means the whole operation stops, not that this item is skipped.
        Answer = null;
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }
}
