using System.Globalization;
using System.IO.Enumeration;

namespace TorleVan.Core.Models;

/// <summary>
/// What a search asks for — one usage, every finder. A plain name match ignores case and accents
/// ("resume" finds "Résumé"); * and ? turn it into a wildcard pattern like "*.cs"; and a
/// content search narrows its matches to the files whose text contains every word, with
/// quotes around a word dropped — a wildcard pattern searches names only.
/// </summary>
public sealed class NameSearch
{
    public string Text { get; }
    public bool InContents { get; }
    public bool IsEmpty => Text.Length == 0;
    /// <summary>Whether there is anything to match files' text against.</summary>
    public bool SearchesContents => Words.Count > 0;
    /// <summary>The words a content search looks for.</summary>
    public IReadOnlyList<string> Words { get; }
    private readonly bool _isPattern;
    public NameSearch(string text, bool inContents = false)
    {
        Text = text.Trim();
        // Any * or ? makes the whole text a wildcard pattern, and a pattern never yields content
        // words.
        _isPattern = Text.IndexOfAny(['*', '?']) >= 0;
        InContents = inContents;
        // Splitting on null splits on any whitespace; a lone quoted word like "\"\"" trims to
        // nothing and is dropped.
        Words = InContents && !_isPattern
            ? [.. Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
                    .Select(word => word.Trim('"')).Where(word => word.Length > 0)]
            : [];
    }
    /// <returns>Whether the name belongs in the results — an empty search turns up everything.</returns>
    public bool Matches(string name) => IsEmpty
        ? true
        : _isPattern
            ? FileSystemName.MatchesSimpleExpression(Text, name, ignoreCase: true)
            : Compare.IndexOf(name, Text, Loose) >= 0;
    /// <returns>Whether the text has every word a content search looks for.</returns>
    public bool MatchesContents(string text) => SearchesContents && Words.Count > 0
        && Words.All(word => Compare.IndexOf(text, word, Loose) >= 0);
    /// <summary>
    /// Invariant culture keeps matching the same on every machine; IgnoreNonSpace drops accents so
    /// "resume" finds "Résumé".
    /// </summary>
    private static readonly CompareInfo Compare = CultureInfo.InvariantCulture.CompareInfo;
    private const CompareOptions Loose = CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace;
}
