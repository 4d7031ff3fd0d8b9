using System.Text;
using System.Text.RegularExpressions;
using TorleVan.Core.Models;

namespace TorleVan.ViewModels;

/// <summary>
/// Lays out a model's answer in the plain form the instructions allow — paragraphs, headings, lists,
/// code, **bold** and `code` — with each citation such as [f12] or [f3, f7] turned into the files it
/// names among those sent.
/// </summary>
public static partial class AskAnswer
{
    /// <summary>The answer with its line endings made plain and the space around it trimmed.</summary>
    public static string Clean(string text) => text.Replace("\r\n", "\n").Replace('\r', '\n').Trim();

    /// <summary>The blocks of <paramref name="answer"/>, its citations looked up in <paramref name="files"/>.</summary>
    public static IReadOnlyList<AskBlock> Parse(string answer, IReadOnlyDictionary<int, FolderContextItem> files)
    {
        List<AskBlock> blocks = [];
        List<string> paragraph = [];
        List<string>? code = null;

        void EndParagraph()
        {
            // The lines of a paragraph keep their breaks.
            if (paragraph.Count > 0)
                blocks.Add(new AskBlock(AskBlockKind.Paragraph, Inlines(string.Join("\n", paragraph), files)));
            paragraph.Clear();
        }

        foreach (string line in answer.Split('\n'))
        {
            if (line.TrimStart().StartsWith("```", StringComparison.Ordinal))
            {
                // A fence opens a code block, and the next one closes it.
                if (code is null) { EndParagraph(); code = []; }
                else { blocks.Add(CodeBlock(code)); code = null; }
                continue;
            }
            if (code is not null) { code.Add(line); continue; }

            string trimmed = line.Trim();
            if (trimmed.Length == 0)
                EndParagraph();
            else if (Heading().Match(trimmed) is { Success: true } heading)
            {
                EndParagraph();
                blocks.Add(new AskBlock(AskBlockKind.Heading, Inlines(heading.Groups[1].Value, files)));
            }
            else if (ListItem().Match(trimmed) is { Success: true } item)
            {
                EndParagraph();
                blocks.Add(new AskBlock(AskBlockKind.ListItem, Inlines(item.Groups[1].Value, files)));
            }
            else
                paragraph.Add(trimmed);
        }

        // A fence not yet closed, as while the answer is still arriving, shows what came so far.
        if (code is not null) blocks.Add(CodeBlock(code));
        EndParagraph();
        return blocks;
    }

    /// <summary>The text of the blocks as it would be pasted: list items on their own lines, other blocks a blank line apart, files by name.</summary>
    public static string ToPlainText(IReadOnlyList<AskBlock> blocks)
    {
        StringBuilder text = new();
        for (int i = 0; i < blocks.Count; i++)
        {
            bool listItem = blocks[i].Kind == AskBlockKind.ListItem;
            if (i > 0) text.Append(listItem && blocks[i - 1].Kind == AskBlockKind.ListItem ? "\n" : "\n\n");
            // A numbered item keeps its own number; a bullet gets one back.
            if (listItem && blocks[i].Inlines is not [{ Text: [>= '0' and <= '9', ..] }, ..]) text.Append("• ");
            foreach (AskInline inline in blocks[i].Inlines) text.Append(inline.Text);
        }
        return text.ToString();
    }

    private static AskBlock CodeBlock(List<string> lines) =>
        new(AskBlockKind.Code, [new AskInline(AskInlineKind.Code, string.Join("\n", lines))]);

    private static List<AskInline> Inlines(string text, IReadOnlyDictionary<int, FolderContextItem> files)
    {
        List<AskInline> inlines = [];
        bool bold = false;
        int at = 0;

        void Add(string run)
        {
            if (run.Length > 0) inlines.Add(new AskInline(AskInlineKind.Text, run, bold));
        }

        foreach (Match token in Token().Matches(text))
        {
            Add(text[at..token.Index]);
            at = token.Index + token.Length;
            if (token.Value == "**")
                bold = !bold;
            else if (token.Value[0] == '`')
                inlines.Add(new AskInline(AskInlineKind.Code, token.Value[1..^1], bold));
            else
            {
                // Only numbers among the files sent become files; a citation naming none of them
                // stays as it was written.
                List<FolderContextItem> cited = [.. Number().Matches(token.Value)
                    .Select(number => int.TryParse(number.Value, out int n) ? files.GetValueOrDefault(n) : null)
                    .OfType<FolderContextItem>()];
                if (cited.Count == 0) Add(token.Value);
                for (int i = 0; i < cited.Count; i++)
                {
                    if (i > 0) Add(", ");
                    inlines.Add(new AskInline(AskInlineKind.File, Name(cited[i]), bold, cited[i]));
                }
            }
        }
        Add(text[at..]);
        return inlines;
    }

    private static string Name(FolderContextItem item)
    {
        string name = Path.GetFileName(Path.TrimEndingDirectorySeparator(item.RelativePath));
        return name.Length > 0 ? name : item.RelativePath;
    }

    [GeneratedRegex(@"^#{1,6}\s+(.*?)(?:\s+#+)?$")]
    private static partial Regex Heading();

    // A bullet loses its mark; a numbered item keeps its number.
    [GeneratedRegex(@"^(?:[-*•]\s+|(?=\d+[.)]\s))(.*)$")]
    private static partial Regex ListItem();

    [GeneratedRegex(@"\*\*|`[^`\n]+`|\[\s*f\d+(?:\s*,\s*f\d+)*\s*\]", RegexOptions.IgnoreCase)]
    private static partial Regex Token();

    [GeneratedRegex(@"\d+")]
    private static partial Regex Number();
}
