namespace TorleVan.Core.Models;

/// <summary>What a batch's conflicts came to, keyed by the target they'd overwrite.</summary>
public sealed class NameConflictChoices
{
    /// <summary>
    /// Linux file names differ by case, so targets there compare exactly; elsewhere "A.txt" and
    /// "a.txt" are the same target.
    /// </summary>
    private readonly Dictionary<string, NameConflictChoice> _choices =
        new(OperatingSystem.IsLinux() ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A fresh, empty set on every read, so one batch's choices never leak into another's.
    /// </summary>
    public static NameConflictChoices None => new();
    public NameConflictChoice this[string target]
    {
        // A target nobody decided on reads as KeepBoth, so no file is overwritten without an
        // explicit Replace.
        get =>
            _choices.TryGetValue(Normalize(target), out NameConflictChoice choice)
                ? choice : NameConflictChoice.KeepBoth;
        set => _choices[Normalize(target)] = value;
    }
    /// <summary>The targets everyone agreed to overwrite, for the batch to carry out.</summary>
    public IReadOnlyList<string> Replaced =>
        [.. _choices.Where(c => c.Value == NameConflictChoice.Replace).Select(c => c.Key)];
    public int Count => _choices.Count;
    public bool Contains(string target) => _choices.ContainsKey(Normalize(target));
    /// <summary>
    /// Uses the same comparer and trimming as the keys, so "C:\A\" and "c:\a" count as one target
    /// on Windows.
    /// </summary>
    public bool SameTarget(string target, string other) =>
        _choices.Comparer.Equals(Normalize(target), Normalize(other));
    // A trailing slash makes no difference to where a name lands.
    private static string Normalize(string path) => Path.TrimEndingDirectorySeparator(path);
}
