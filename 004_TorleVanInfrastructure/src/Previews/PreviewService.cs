using System.IO.Compression;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using ExcelDataReader;
using TorleVan.Core.Abstractions;
using TorleVan.Core.Models;
using TorleVan.Infrastructure.Ai.Context;

namespace TorleVan.Infrastructure.Previews;

/// <summary>
/// Reads a file for the preview pane and Quick Look, choosing what it is shown as by its
/// extension; anything that can't be shown gives NoPreview with the reason, or the system's
/// own preview where it has one.
/// </summary>
public sealed class PreviewService : IPreviewService
{
    /// <summary>Most bytes of a text file shown (the pane says "Showing the first 100 KB").</summary>
    internal const int MaxTextBytes = 100 * 1024;

    /// <summary>Most bytes of a Markdown file shown (the view says "Showing the first 1 MB").</summary>
    internal const int MaxMarkdownBytes = 1024 * 1024;

    /// <summary>Most rows and columns of a sheet, blocks of a document and entries of an archive.</summary>
    internal const int MaxRows = 500, MaxColumns = 100, MaxBlocks = 2000, MaxEntries = 1000;

    private static readonly HashSet<string> Markdown = new() { ".md", ".markdown" };
    private static readonly HashSet<string> Sheets = new()
        { ".xlsx", ".xlsm", ".xlsb", ".xls", ".csv", ".tsv" };
    private static readonly HashSet<string> Video = new()
        { ".mp4", ".mov", ".m4v", ".avi", ".mkv", ".wmv", ".webm" };
    private static readonly HashSet<string> Audio = new()
        { ".mp3", ".wav", ".flac", ".aac", ".m4a", ".ogg", ".wma", ".aiff" };
    private static readonly HashSet<string> Code = new()
    {
        ".cs", ".csproj", ".sln", ".slnx", ".xaml", ".axaml", ".js", ".ts", ".tsx", ".jsx", ".json", ".xml",
        ".yml", ".yaml", ".html", ".css", ".scss", ".py", ".java", ".kt", ".swift", ".go", ".rs", ".c",
        ".cpp", ".h", ".sh", ".ps1", ".sql", ".props", ".targets",
    };

    static PreviewService()
    {
        // Legacy .xls files and CSV in a local code page need the code pages registered.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    public Task<PreviewContent> LoadAsync(string path, CancellationToken cancellationToken = default) =>
        Task.Run(() => Load(path, cancellationToken), cancellationToken);

    private static PreviewContent Load(string path, CancellationToken cancellationToken)
    {
        if (Directory.Exists(path)) return new NoPreview("Folders have no preview.");
        if (!File.Exists(path)) return new NoPreview("This file no longer exists.");

        var extension = Path.GetExtension(path).ToLowerInvariant();
        try
        {
            if (ImageThumbnailGenerator.CanCreate(extension)) return new ImagePreview(path);
            if (Video.Contains(extension) || Audio.Contains(extension))
                return new MediaPreview(path, Video.Contains(extension));
            if (extension == ".pdf")
                return PdfPreviewProvider.Open(path) is { } document
                    ? new PagedPreview(document)
                    : new NoPreview("This PDF can't be opened.");
            if (DocumentText.Word.Contains(extension)) return ReadWord(path, cancellationToken);
            if (Sheets.Contains(extension)) return ReadSheets(path, extension, cancellationToken);
            if (extension == ".zip") return ReadZip(path, cancellationToken);
            return ReadText(path, extension);
        }
        catch (Exception e) when (e is not OperationCanceledException and not OutOfMemoryException)
        {
            return new NoPreview("This file can't be read.");
        }
    }

    /// <summary>The start of a text file; a file with null bytes and no UTF-16 mark is not text.</summary>
    private static PreviewContent ReadText(string path, string extension)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var buffer = new byte[(int)Math.Min(stream.Length, Markdown.Contains(extension) ? MaxMarkdownBytes : MaxTextBytes)];
        stream.ReadExactly(buffer);
        if (buffer.AsSpan().Contains((byte)0) && !TextFiles.HasUtf16Mark(buffer))
            return SystemPreview(path, extension);

        var truncated = stream.Length > buffer.Length;
        var text = TextFiles.Decode(buffer);
        // A cut through a character leaves a replacement character at the end.
        if (truncated) text = text.TrimEnd('\uFFFD');
        return Markdown.Contains(extension)
            ? new MarkdownPreview(text, Path.GetDirectoryName(Path.GetFullPath(path)) ?? "", truncated)
            : new TextPreview(text, Code.Contains(extension), truncated);
    }

    /// <summary>
    /// A file none of the readers here shows: the system's own preview shows it on macOS, and on Windows when a
    /// preview handler is registered for its extension; otherwise, and where that fails, there is no preview.
    /// </summary>
    private static PreviewContent SystemPreview(string path, string extension)
    {
        PreviewContent none = new NoPreview("There is no preview for this kind of file.");
        string? handler = null;
        if (OperatingSystem.IsMacOS()) handler = "";
        else if (OperatingSystem.IsWindows())
        {
            // The handler's CLSID, under the id of IPreviewHandler.
            using var key = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(
                extension + @"\shellex\{8895b1c6-b41f-4c1c-a562-0d564250836f}");
            handler = key?.GetValue("") as string;
        }
        return handler is null ? none : new NativePreview(path, handler, _ => Task.FromResult(none));
    }

    /// <summary>A Word document's body as paragraphs with their formatting and tables of cell text.</summary>
    private static PreviewContent ReadWord(string path, CancellationToken cancellationToken)
    {
        using var word = WordprocessingDocument.Open(path, isEditable: false);
        var blocks = new List<DocumentBlock>();
        var truncated = false;
        if (word.MainDocumentPart?.Document?.Body is { } body)
        {
            foreach (var element in body.Descendants())
            {
                // Tables read their own paragraphs, and a fallback repeats the choice before it.
                if (element is not (Paragraph or Table)
                    || element.Ancestors<Table>().Any() || element.Ancestors<AlternateContentFallback>().Any())
                    continue;
                if (blocks.Count == MaxBlocks) { truncated = true; break; }
                cancellationToken.ThrowIfCancellationRequested();
                blocks.Add(element is Table table
                    ? new TableBlock(table.Elements<TableRow>()
                        .Select(row => (IReadOnlyList<string>)row.Elements<TableCell>()
                            .Select(cell => string.Join(" ", cell.Elements<Paragraph>().Select(p => p.InnerText))).ToList())
                        .ToList())
                    : ToParagraph((Paragraph)element));
            }
        }
        return new DocumentPreview(blocks, truncated);
    }

    private static ParagraphBlock ToParagraph(Paragraph paragraph)
    {
        var spans = new List<TextSpan>();
        // Runs of this paragraph only, not of a text box's paragraphs inside it.
        foreach (var run in paragraph.Descendants<Run>().Where(r => r.Ancestors<Paragraph>().First() == paragraph))
        {
            var text = new StringBuilder();
            foreach (var part in run.ChildElements)
            {
                if (part is Text t) text.Append(t.Text);
                else if (part is TabChar) text.Append('\t');
                else if (part is Break or CarriageReturn) text.Append('\n');
            }
            if (text.Length == 0) continue;
            var format = run.RunProperties;
            spans.Add(new TextSpan(text.ToString(), IsOn(format?.Bold), IsOn(format?.Italic),
                format?.Underline is { } underline && underline.Val?.Value != UnderlineValues.None));
        }

        var properties = paragraph.ParagraphProperties;
        var style = properties?.ParagraphStyleId?.Val?.Value ?? "";
        var level = style.Equals("Title", StringComparison.OrdinalIgnoreCase) ? 1
            : style.StartsWith("Heading", StringComparison.OrdinalIgnoreCase)
              && int.TryParse(style.AsSpan(7), out var heading) ? Math.Clamp(heading, 1, 6) : 0;
        return new ParagraphBlock(spans, level, properties?.NumberingProperties is not null);
    }

    private static bool IsOn(OnOffType? toggle) => toggle is not null && (toggle.Val is null || toggle.Val.Value);

    /// <summary>Each visible sheet (a CSV file is one), its first rows under column letters.</summary>
    private static PreviewContent ReadSheets(string path, string extension, CancellationToken cancellationToken)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var reader = extension is ".csv" or ".tsv"
            ? ExcelReaderFactory.CreateCsvReader(stream)
            : ExcelReaderFactory.CreateReader(stream);
        var sheets = new List<SheetPreview>();
        do
        {
            if (reader.VisibleState is { } state && !state.Equals("visible", StringComparison.OrdinalIgnoreCase))
                continue;
            var rows = new List<IReadOnlyList<string>>();
            var width = 0;
            var truncated = false;
            while (reader.Read())
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (rows.Count == MaxRows) { truncated = true; break; }
                truncated |= reader.FieldCount > MaxColumns;
                var cells = Enumerable.Range(0, Math.Min(reader.FieldCount, MaxColumns))
                    .Select(column => DocumentText.Cell(reader.GetValue(column))).ToList();
                width = Math.Max(width, cells.Count);
                rows.Add(cells);
            }
            var name = string.IsNullOrEmpty(reader.Name) ? Path.GetFileNameWithoutExtension(path) : reader.Name;
            sheets.Add(new SheetPreview(name, Enumerable.Range(0, width).Select(ColumnName).ToList(), rows, truncated));
        }
        while (reader.NextResult());
        return new TablePreview(sheets);
    }

    /// <summary>A spreadsheet's column letters: A … Z, AA, AB …</summary>
    private static string ColumnName(int index) =>
        index < 26 ? ((char)('A' + index)).ToString() : ColumnName(index / 26 - 1) + (char)('A' + index % 26);

    /// <summary>The entries of a zip file, the first ones listed and all counted.</summary>
    private static PreviewContent ReadZip(string path, CancellationToken cancellationToken)
    {
        using var archive = ZipFile.OpenRead(path);
        cancellationToken.ThrowIfCancellationRequested();
        var entries = archive.Entries.Take(MaxEntries)
            .Select(entry => new ArchiveEntry(entry.FullName, entry.Length, entry.LastWriteTime.DateTime,
                entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\')))
            .ToList();
        return new ArchivePreview(entries, archive.Entries.Count);
    }
}
