using System.Data;
using System.Globalization;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using TorleVan.Core.Models;
using ExcelDataReader;
using TorleVan.Infrastructure.Previews;

namespace TorleVan.Infrastructure.Ai.Context;

/// <summary>
/// The text inside a document, for attaching one to a question: Word, Excel, and PDF.
///
/// This reads the *contents* of a file rather than its name and metadata, and a malformed file
/// can behave badly in a parser — hence the memory stream (no further disk access) and the
/// zip-bomb guard.
///
/// Honest about absence: a scanned PDF, or a file without a text layer, yields no text rather
/// than empty text passed off as content.
/// </summary>
internal static class DocumentText
{
    /// <summary>Largest file read.</summary>
    public const long MaxFileBytes = 50L * 1024 * 1024;

    /// <summary>Largest total unpacked size of an OOXML package (zip-bomb guard).</summary>
    public const long MaxUnpackedBytes = 200L * 1024 * 1024;

    /// <summary>Most PDF pages read; the rest are skipped.</summary>
    internal const int MaxPdfPages = 100;

    /// <summary>Most spreadsheet columns read per row; the rest are skipped.</summary>
    private const int MaxSheetColumns = 100;

    /// <summary>
    /// Most cells stepped through across a workbook. A column cap alone still leaves a million
    /// empty rows to walk, so the row walk has its own budget, and the rest is noted as left out.
    /// </summary>
    internal const long MaxCellsScanned = 1_000_000;

    /// <summary>Largest single part a package may expand into.</summary>
    public const long MaxUnpackedPartBytes = 50L * 1024 * 1024;

    /// <summary>Extensions of each document kind read.</summary>
    internal static readonly HashSet<string> Word = new() { ".docx", ".docm", ".dotx" };
    private static readonly HashSet<string> Spreadsheets = new() { ".xlsx", ".xlsm", ".xlsb", ".xls" };

    private const string WordNamespace = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    private const string Library = "pdfium";

    [DllImport(Library)] private static extern void FPDF_InitLibrary();
    [DllImport(Library)] private static extern nint FPDF_LoadMemDocument64(
        nint data, nuint size, [MarshalAs(UnmanagedType.LPStr)] string? password);
    [DllImport(Library)] private static extern uint FPDF_GetLastError();
    [DllImport(Library)] private static extern int FPDF_GetPageCount(nint document);
    [DllImport(Library)] private static extern nint FPDF_LoadPage(nint document, int index);
    [DllImport(Library)] private static extern void FPDF_ClosePage(nint page);
    [DllImport(Library)] private static extern void FPDF_CloseDocument(nint document);
    [DllImport(Library)] private static extern nint FPDFText_LoadPage(nint page);
    [DllImport(Library)] private static extern void FPDFText_ClosePage(nint textPage);
    [DllImport(Library)] private static extern int FPDFText_CountChars(nint textPage);
    [DllImport(Library)]
    private static extern int FPDFText_GetText(nint textPage, int start, int count, [Out] ushort[] result);

    static DocumentText()
    {
        // Legacy `.xls` files use code pages that aren't registered by default.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>Whether the app can pull text out of this kind of document.</summary>
    public static bool CanExtract(string extension) =>
        Word.Contains(extension) || Spreadsheets.Contains(extension) || extension == ".pdf";

    internal readonly record struct Extracted(
        string? Text,
        bool More,
        FolderContextLeftOut? Reason);

    /// <summary>The text within, up to <paramref name="maxChars"/> characters.</summary>
    public static Extracted Extract(byte[] bytes, string extension, int maxChars,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var text = new Limited(maxChars);

            // Every kind but legacy .xls and PDF is a zip container.
            if ((Word.Contains(extension) || (Spreadsheets.Contains(extension) && extension != ".xls"))
                && UnpacksTooLarge(bytes))
                return new Extracted(null, More: false, FolderContextLeftOut.TooLarge);

            if (Word.Contains(extension)) ReadWord(bytes, text, cancellationToken);
            else if (Spreadsheets.Contains(extension)) ReadSpreadsheet(bytes, text, cancellationToken);
            else if (extension == ".pdf")
            {
                // PDFium is bound only on these platforms. Elsewhere a PDF yields no text, with no
                // reason given, and is not reported as unreadable.
                if (!OperatingSystem.IsWindows() && !OperatingSystem.IsMacOS() && !OperatingSystem.IsLinux())
                    return new Extracted(null, More: false, Reason: null);
                ReadPdf(bytes, text, cancellationToken);
            }

            var full = text.ToString().Trim();
            // Whitespace-only text is reported as null, so a file with no text layer is never
            // passed off as content.
            return new Extracted(full.Length > 0 ? full : null, text.More, null);
        }
        catch (Exception e) when (e is not OperationCanceledException and not OutOfMemoryException)
        {
            // A file being unreadable is the user's situation, said plainly — not a system failure.
            return new Extracted(null, More: false, FolderContextLeftOut.Unreadable);
        }
    }

    /// <summary>
    /// Total size of the parts a package would expand to, checked before any are read.
    /// Called only on zip containers.
    /// </summary>
    private static bool UnpacksTooLarge(byte[] bytes)
    {
        using var archive = new ZipArchive(new MemoryStream(bytes, writable: false), ZipArchiveMode.Read);
        long total = 0;
        foreach (var entry in archive.Entries)
        {
            // The declared uncompressed sizes are summed before any part is inflated, so an
            // oversized package is refused without being unpacked.
            total += entry.Length;
            // Both the running total and each single entry are checked. A single huge part is
            // refused even when the whole package is under its cap.
            if (total > MaxUnpackedBytes || entry.Length > MaxUnpackedPartBytes) return true;
        }
        return false;
    }

    // --- Word ----------------------------------------------------------------------------------

    /// <summary>
    /// The main document part's paragraph text, in body order.
    ///
    /// Pulls with an <see cref="OpenXmlReader"/> rather than materializing an XDocument: the reader
    /// never holds the whole part as an element tree, so a document with a huge body can't turn one
    /// include into a memory hang.
    ///
    /// Paragraphs are structure, not spacing: block boundaries are newlines, tabs stay tabs, and
    /// table cells are tab-separated with rows on their own lines — inside a cell, breaks and tabs
    /// become spaces — so a timesheet's rows stay legible and aligned.
    /// </summary>
    private static void ReadWord(byte[] bytes, Limited text, CancellationToken ct)
    {
        using var word = WordprocessingDocument.Open(new MemoryStream(bytes, writable: false), isEditable: false);
        if (word.MainDocumentPart is not { } main) return;

        using var reader = OpenXmlReader.Create(main, readMiscNodes: true);
        int cellDepth = 0, entered = 0, choiceMark = -1;
        // Set when the most recently closed AlternateContentChoice produced text: its fallback is then
        // skipped, so one AlternateContent yields one copy of its text.
        bool fallbackForClosedChoice = false, insideUnknownText = false, advanced = false;
        // A Skip or element load leaves the reader on the next node; advanced records that, and
        // only a plain step calls Read again.
        while (!text.IsFull && (advanced ? !reader.EOF : reader.Read()))
        {
            advanced = false;
            if (++entered % 1024 == 0) ct.ThrowIfCancellationRequested();
            if (reader.IsMiscNode)
            {
                // The text of a w:t the SDK doesn't know arrives as a "#text" node of its own.
                if (insideUnknownText && reader.LocalName == "#text"
                    && reader.LoadCurrentElement() is { } miscNode)
                {
                    text.Append(miscNode.OuterXml);
                    // After LoadCurrentElement the reader already sits on the next node, so the
                    // next loop turn must test EOF instead of calling Read, or one node would be
                    // skipped.
                    advanced = true; // loading the node already moved the reader on; skip the re-read
                }
                continue;
            }

            bool opening = reader.IsStartElement,
                 closing = reader.IsEndElement;
            switch (KindOf(reader))
            {
                // The source of a tracked move holds the same text as its destination; skip it so the
                // text isn't read twice.
                case WordKind.MoveFrom when opening:
                    reader.Skip();
                    advanced = true;
                    break;

                // The fallback is read only when the choice before it produced nothing.
                case WordKind.Fallback when opening && fallbackForClosedChoice:
                    reader.Skip();
                    advanced = true;
                    break;

                case WordKind.UnknownText:
                    insideUnknownText = opening && !closing;
                    break;

                case WordKind.Choice:
                    if (opening) choiceMark = text.Length;
                    // Text produced since the choice opened means its fallback would repeat it.
                    // The mark is -1 until a choice opens, so a stray closing tag never sets the
                    // flag.
                    if (closing) fallbackForClosedChoice = choiceMark >= 0 && text.Length > choiceMark;
                    break;
                case WordKind.AlternateContent when opening:
                    fallbackForClosedChoice = false;
                    break;
                case WordKind.Paragraph when opening:
                    // A paragraph inside a cell is joined with a space so the cell stays on its
                    // row's line. No separator is added at the very start, after a newline, or
                    // after a cell's tab.
                    if (text.Last is { } previous && previous is not '\n' && (cellDepth <= 0 || previous != '\t'))
                        text.Append(cellDepth > 0 ? ' ' : '\n');
                    break;
                case WordKind.Text when opening:
                    text.Append(reader.GetText());
                    break;
                case WordKind.Tab when opening:
                    text.Append(cellDepth > 0 ? ' ' : '\t');
                    break;
                case WordKind.Break when opening:
                    text.Append(cellDepth > 0 ? ' ' : '\n');
                    break;
                case WordKind.Cell:
                    if (opening) cellDepth++;
                    if (closing)
                    {
                        // The depth never drops below zero, even when an end tag arrives without
                        // its opening tag.
                        cellDepth = Math.Max(0, cellDepth - 1);
                        text.Append('\t');
                    }
                    break;
                case WordKind.Row when opening && !closing:
                    if (text.Last is { } above && above is not '\n')
                        text.Append(cellDepth > 0 ? ' ' : '\n');
                    break;
                case WordKind.Row when closing:
                    if (cellDepth > 0)
                    {
                        // A nested table's row stays on its cell's line.
                        text.Append(' ');
                    }
                    else
                    {
                        // Rows are newline-terminated, with the last cell's tab shed first, so the
                        // row doesn't read as having one more column than it has.
                        text.TrimEndSpacing();
                        // Shedding the last cell's tab first keeps a row from reading as one
                        // column wider than it is.
                        text.Append('\n');
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// What reading should do with a Word element, classified by the OpenXml SDK's element types.
    /// An element the SDK doesn't know is matched by local name, and only in the wordprocessingml
    /// namespace.
    /// </summary>
    private static WordKind KindOf(OpenXmlReader reader)
    {
        var type = reader.ElementType;

        if (type == typeof(Paragraph)) return WordKind.Paragraph;
        if (type == typeof(global::DocumentFormat.OpenXml.Wordprocessing.Text)) return WordKind.Text;
        if (type == typeof(TabChar)) return WordKind.Tab;
        // w:br is a line break; w:cr is a carriage return — both are the same newline to a reader.
        if (type == typeof(Break) || type == typeof(CarriageReturn)) return WordKind.Break;
        if (type == typeof(TableCell)) return WordKind.Cell;
        if (type == typeof(TableRow)) return WordKind.Row;
        if (type == typeof(MoveFromRun)) return WordKind.MoveFrom;

        if (type == typeof(AlternateContent)) return WordKind.AlternateContent;
        if (type == typeof(AlternateContentChoice)) return WordKind.Choice;
        if (type == typeof(AlternateContentFallback)) return WordKind.Fallback;

        // OpenXmlUnknownElement is a single type, so the namespace has to accompany the local name.
        if (type == typeof(OpenXmlUnknownElement) && reader.NamespaceUri == WordNamespace)
        {
            return reader.LocalName switch
            {
                "p" => WordKind.Paragraph,
                "t" => WordKind.UnknownText,
                "tab" => WordKind.Tab,
                "br" or "cr" => WordKind.Break,
                "tc" => WordKind.Cell,
                "tr" => WordKind.Row,
                "moveFrom" => WordKind.MoveFrom,
                _ => WordKind.Other,
            };
        }

        return WordKind.Other;
    }

    private enum WordKind
    {
        Other, Paragraph, Text, UnknownText, Tab, Break, Cell, Row,
        MoveFrom, AlternateContent, Choice, Fallback,
    }

    // --- Spreadsheets --------------------------------------------------------------------------

    /// <summary>
    /// Visible sheets, row by row, tab-separated.
    /// </summary>
    private static void ReadSpreadsheet(byte[] bytes, Limited text, CancellationToken ct)
    {
        using var stream = new MemoryStream(bytes, writable: false);
        using var workbook = ExcelReaderFactory.CreateReader(stream);

        long cells = 0;
        do
        {
            // Hidden and very-hidden sheets are out: they're invisible to the user, and a
            // deliberately hidden sheet in a shared workbook is not something to send away.
            if (workbook.VisibleState is { } state && !state.Equals("visible", StringComparison.OrdinalIgnoreCase))
                continue;

            // Once the cell budget is spent, the remaining sheets are flagged as left out instead
            // of being walked.
            if (cells >= MaxCellsScanned) { text.MarkMore(); break; }
            // The ellipsis goes through Append, which only sets More once the text is full; it is
            // never stored.
            if (text.IsFull) { text.Append("…"); break; }

            if (text.Length > 0) text.Append('\n');
            text.Append($"Sheet \"{Cell(workbook.Name ?? "Sheet")}\":\n");

            while (!text.IsFull && workbook.Read())
            {
                ct.ThrowIfCancellationRequested();

                var width = Math.Min(workbook.FieldCount, MaxSheetColumns);
                // A row with no columns still counts as one cell, so a run of empty rows uses up
                // the budget and cannot go on forever.
                cells += Math.Max(1, width); // an empty row still costs its column count to step through
                if (cells > MaxCellsScanned) { text.MarkMore(); break; }

                var values = new string[width];
                for (var column = 0; column < width; column++)
                    values[column] = Cell(workbook.GetValue(column));

                // Trailing empties are noise, not structure.
                var last = Array.FindLastIndex(values, static cell => cell.Length > 0) + 1;
                // A row with no non-empty cells adds nothing, not even a newline.
                if (last == 0) continue;

                text.Append(string.Join('\t', values, 0, last));
                text.Append('\n');
            }
        }
        while (workbook.NextResult());
    }

    /// <summary>
    /// One cell, however the reader decided its type: dates, numbers and flags are rendered in the
    /// forms people write them in, invariantly, and line breaks and tabs become spaces so a cell
    /// stays within its column.
    /// </summary>
    internal static string Cell(object? value) => (value switch
    {
        null => "",
        DateTime date when date.TimeOfDay == TimeSpan.Zero
            => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        DateTime date => date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        double number => number.ToString("R", CultureInfo.InvariantCulture),
        bool flag => flag ? "TRUE" : "FALSE",
        IFormattable number => number.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? "",
    })
        .Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ').Trim();

    // --- PDF (PDFium) --------------------------------------------------------------------------

    /// <summary>
    /// The text layer, page by page. A PDF with no text layer — a scan — opens fine and yields
    /// nothing. A document PDFium can't open is reported as unreadable.
    ///
    /// PDFium is not thread-safe, so every use goes through the shared lock.
    /// </summary>
    [SupportedOSPlatform("windows")]
    [SupportedOSPlatform("macos")]
    [SupportedOSPlatform("linux")]
    private static void ReadPdf(byte[] bytes, Limited text, CancellationToken ct)
    {
        // PDFium is not thread-safe, so the shared lock is held across everything below, from init
        // to close. It is released only in the outer finally.
        Pdfium.Lock.Wait(ct);
        GCHandle handle = default;
        try
        {
            // The array stays pinned while PDFium reads from its address, so the GC cannot move
            // it.
            handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            FPDF_InitLibrary();
            var document = FPDF_LoadMemDocument64(handle.AddrOfPinnedObject(), (nuint)bytes.Length, null);
            if (document == nint.Zero)
                throw new InvalidDataException($"PDFium could not open the PDF ({FPDF_GetLastError()}).");

            try
            {
                var pages = Math.Min(FPDF_GetPageCount(document), MaxPdfPages);
                var truncated = false;
                for (var pageIndex = 0; pageIndex < pages && !text.IsFull && !truncated; pageIndex++)
                {
                    ct.ThrowIfCancellationRequested();

                    var page = FPDF_LoadPage(document, pageIndex);
                    if (page == nint.Zero) continue;
                    try
                    {
                        var textPage = FPDFText_LoadPage(page);
                        if (textPage == nint.Zero) continue;
                        try
                        {
                            var characters = FPDFText_CountChars(textPage);
                            if (characters <= 0) continue;

                            // A blank line separates pages. Empty pages are skipped before this
                            // point, so they add no separator.
                            if (text.Length > 0) text.Append("\n\n");

                            // Only as much as the budget needs: extracting a whole page just to cut
                            // most of it away afterwards is wasted work. Reading one char past what's
                            // kept says whether anything went unread; the terminating NUL is consumed,
                            // not counted.
                            var keep = Math.Min(characters, text.Room + 1);
                            var result = new ushort[keep + 1];
                            // The returned count includes the NUL terminator, and it is capped at
                            // the buffer length so the copy below can never index past the array.
                            var read = Math.Min(FPDFText_GetText(textPage, 0, keep, result), result.Length);
                            if (read > 1) // more than the NUL terminator
                            {
                                var chars = new char[read - 1];
                                for (var i = 0; i < chars.Length; i++) chars[i] = (char)result[i];
                                text.Append(Normalize(new string(chars)));
                            }

                            if (keep < characters)
                            {
                                text.MarkMore();
                                truncated = true;
                            }
                        }
                        finally { FPDFText_ClosePage(textPage); }
                    }
                    finally { FPDF_ClosePage(page); }
                }
            }
            finally { FPDF_CloseDocument(document); }
        }
        finally
        {
            // Free runs only if the handle was allocated; if the lock wait was cancelled, nothing
            // was pinned.
            if (handle.IsAllocated) handle.Free();
            Pdfium.Lock.Release();
        }
    }

    /// <summary>
    /// One page's extracted string, with control characters and the U+FFFE and U+FFFF
    /// noncharacters removed. Tab and newline stay as themselves, and a carriage return becomes
    /// a newline.
    /// </summary>
    internal static string Normalize(string pageText)
    {
        var text = new StringBuilder(pageText.Length);

        // CRLF is folded to a single newline first, so it doesn't become two.
        foreach (var c in pageText.Replace("\r\n", "\n"))
        {
            if (c == '\r') text.Append('\n');
            else if (c is not '\t' and not '\n' && (char.IsControl(c) || c is '\uFFFE' or '\uFFFF')) continue;
            else text.Append(c);
        }

        return text.ToString();
    }

    #region Budget

    /// <summary>Text held up to a character budget; the overrun is noted, not stored.</summary>
    private sealed class Limited
    {
        private int _budget;
        private readonly StringBuilder _text;

        public Limited(int max)
        {
            _budget = max;
            _text = new StringBuilder();
        }

        public bool More { get; private set; }

        /// <summary>
        /// A budget of zero or less is full from the start, so nothing is ever stored.
        /// </summary>
        public bool IsFull => _text.Length >= _budget;
        public int Length => _text.Length;
        public int Room => Math.Max(0, _budget - _text.Length);

        public void Append(string value)
        {
            if (value.Length == 0) return;

            if (IsFull) { More = true; return; }

            var room = _budget - _text.Length;
            if (value.Length > room)
            {
                More = true;
                // A cut between a surrogate pair's halves would leave a lone high surrogate.
                if (room > 0 && char.IsHighSurrogate(value[room - 1])) room--;
                _text.Append(value, 0, room);
            }
            else
            {
                _text.Append(value);
            }
        }

        public void Append(char value) => Append(value.ToString());

        public char? Last => _text.Length > 0 ? _text[^1] : null;

        /// <summary>Removes trailing spaces and tabs already held (a cell's row-ending tab).</summary>
        public void TrimEndSpacing()
        {
            var end = _text.Length;
            while (end > 0 && _text[end - 1] is '\t' or ' ') end--;
            _text.Length = end;
        }

        /// <summary>Notes that text was left out.</summary>
        public void MarkMore() => More = true;

        public override string ToString() => _text.ToString();
    }

    #endregion
}
