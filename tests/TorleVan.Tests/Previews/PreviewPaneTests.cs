/*
 * Tests PreviewPaneViewModel and the preview views against the real PreviewService and
 * TextFileService, on small sample files written into a temporary folder. Write builds a valid
 * sample for each extension with SkiaSharp, Open XML, ZipFile or plain text, and Item wraps a path
 * as a FileItemViewModel. Each test calls ShowAsync and inspects the pane's Content or its editing
 * state. The paging race uses Fake-built documents and services. The scroll-bar and markdown tests
 * render real views in a headless Avalonia window, and the thumbnail test checks
 * ThumbnailService's scaling.
 */
using System.IO.Compression;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using SkiaSharp;
using TorleVan.Core.Abstractions;
using TorleVan.Core.Models;
using TorleVan.Desktop.Views;
using TorleVan.Desktop.Views.Previews;
using TorleVan.Infrastructure;
using TorleVan.Infrastructure.Previews;
using TorleVan.Infrastructure.Thumbnails;
using TorleVan.Tests.ViewModels;
using TorleVan.ViewModels;

namespace TorleVan.Tests.Previews;

public sealed class PreviewPaneTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("torlevan-preview-").FullName;
    /// <summary>
    /// The pane is created open so that ShowAsync loads a preview straight away in each test.
    /// </summary>
    private readonly PreviewPaneViewModel _pane = new(new PreviewService(), TimeSpan.Zero, new TextFileService()) { IsOpen = true };

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Theory]
    [InlineData("notes.txt")]
    [InlineData("Program.cs")]
    [InlineData("readme.md")]
    [InlineData("photo.png")]
    [InlineData("letter.docx")]
    [InlineData("people.csv")]
    [InlineData("bundle.zip")]
    [InlineData("paper.pdf")]
    [InlineData("song.mp3")]
    public async Task EachKindOfFileShowsAsItsPreview(string name)
    {
        var path = Path.Combine(_folder, name);
        Write(path);

        await _pane.ShowAsync([Item(path)]);

        switch (Path.GetExtension(name))
        {
            // "one\ntwo" is the default text that Write gives .txt, .cs and .md files.
            case ".txt": Assert.Equal(new TextPreview("one\ntwo", false, false), _pane.Content); break;
            case ".cs": Assert.True(Assert.IsType<TextPreview>(_pane.Content).IsCode); break;
            case ".md": Assert.Equal(_folder, Assert.IsType<MarkdownPreview>(_pane.Content).BaseFolder); break;
            case ".png": Assert.Equal(path, Assert.IsType<ImagePreview>(_pane.Content).FilePath); break;
            case ".docx":
                var blocks = Assert.IsType<DocumentPreview>(_pane.Content).Blocks;
                var heading = Assert.IsType<ParagraphBlock>(blocks[0]);
                // The Heading1 style on the first paragraph becomes heading level 1.
                Assert.Equal((1, "Dear Ann"), (heading.HeadingLevel, heading.Spans[0].Text));
                Assert.True(Assert.IsType<ParagraphBlock>(blocks[1]).Spans[0].Bold);
                Assert.Equal(["a", "b"], Assert.IsType<TableBlock>(blocks[2]).Rows[0]);
                break;
            case ".csv":
                var sheet = Assert.Single(Assert.IsType<TablePreview>(_pane.Content).Sheets);
                Assert.Equal(["A", "B"], sheet.Columns);
                // Columns are lettered rather than taken from the first line, so the header stays
                // a data row: Rows[0] is the header, Rows[1] the first person and Rows[2] the
                // "Bob,4" line.
                Assert.Equal(["Bob", "4"], sheet.Rows[2]);
                break;
            case ".zip":
                var archive = Assert.IsType<ArchivePreview>(_pane.Content);
                // The explicit "docs/" entry is listed before the file inside it and is flagged as
                // a directory.
                Assert.Equal(["docs/", "docs/a.txt"], archive.Entries.Select(entry => entry.Name));
                Assert.True(archive.Entries[0].IsDirectory);
                break;
            case ".pdf":
                var pager = Assert.IsType<PagedPreviewViewModel>(_pane.Content);
                // Page numbers are counted from zero here, so page 1 is the second of the two
                // pages.
                await pager.ShowPageAsync(1);
                Assert.Equal("Page 2 of 2", pager.PageText);
                using (var page = SKBitmap.Decode(pager.PageImage))
                    Assert.Equal((PagedPreviewViewModel.RenderWidth, 2 * PagedPreviewViewModel.RenderWidth), (page.Width, page.Height));
                break;
            // The sample holds 16 zero bytes, so the audio kind comes from the file name alone.
            case ".mp3": Assert.False(Assert.IsType<MediaPreview>(_pane.Content).IsVideo); break;
        }
    }

    [Fact]
    public async Task BinaryAndBrokenFilesSayWhyThereIsNoPreview()
    {
        var binary = Path.Combine(_folder, "data.bin");
        // The zero byte in the content makes this file count as binary.
        File.WriteAllBytes(binary, [1, 0, 2]);
        await _pane.ShowAsync([Item(binary)]);
        Assert.Equal("There is no preview for this kind of file.", Assert.IsType<NoPreview>(_pane.Content).Message);
        Assert.True(_pane.ShowsLargeIcon);

        var broken = Path.Combine(_folder, "broken.pdf");
        File.WriteAllText(broken, "not a PDF");
        await _pane.ShowAsync([Item(broken)]);
        // A .pdf that cannot be parsed gets its own message rather than the generic one.
        Assert.Equal("This PDF can't be opened.", Assert.IsType<NoPreview>(_pane.Content).Message);
    }

    [Fact]
    public async Task MarkdownIsShownToOneMegabyteAndOtherTextTo100KB()
    {
        var markdown = Path.Combine(_folder, "big.md");
        var text = Path.Combine(_folder, "big.txt");
        // 1536 KB of markdown is cut to exactly 1 MiB characters and marked truncated, while 200
        // KB of plain text is cut to 100 KB.
        File.WriteAllText(markdown, new string('a', 1536 * 1024));
        File.WriteAllText(text, new string('a', 200 * 1024));

        await _pane.ShowAsync([Item(markdown)]);
        var shown = Assert.IsType<MarkdownPreview>(_pane.Content);
        Assert.Equal((1024 * 1024, true), (shown.Text.Length, shown.IsTruncated));
        await _pane.ShowAsync([Item(text)]);
        Assert.Equal(100 * 1024, Assert.IsType<TextPreview>(_pane.Content).Text.Length);
    }

    [Fact]
    public async Task EditingUtf16TextSavesItInUtf16WithItsLineEndings()
    {
        var path = Path.Combine(_folder, "list.txt");
        // Encoding.Unicode writes UTF-16 little-endian with the FF FE byte-order mark and CRLF
        // line endings.
        File.WriteAllText(path, "one\r\ntwo", Encoding.Unicode);
        await _pane.ShowAsync([Item(path)]);
        Assert.Equal("one\r\ntwo", Assert.IsType<TextPreview>(_pane.Content).Text);

        await _pane.EditCommand.ExecuteAsync(null);
        _pane.EditText = "one\ntwo\nthree";
        await _pane.SaveCommand.ExecuteAsync(null);

        Assert.False(_pane.IsEditing);
        // The edit used bare \n, yet the saved file keeps the BOM, UTF-16 and the file's CRLF
        // endings.
        Assert.Equal([0xFF, 0xFE, .. Encoding.Unicode.GetBytes("one\r\ntwo\r\nthree")], File.ReadAllBytes(path));
        Assert.Equal("one\r\ntwo\r\nthree", Assert.IsType<TextPreview>(_pane.Content).Text);
    }

    [Fact]
    public async Task TextThatIsNotInItsEncodingIsNotOpenedForEditing()
    {
        var path = Path.Combine(_folder, "latin.txt");
        // The lone 0xE9 byte is not valid UTF-8, so the text cannot round-trip through an edit.
        File.WriteAllBytes(path, [(byte)'c', (byte)'a', (byte)'f', 0xE9]);
        await _pane.ShowAsync([Item(path)]);

        await _pane.EditCommand.ExecuteAsync(null);

        Assert.False(_pane.IsEditing);
        Assert.NotNull(_pane.EditError);
    }

    [Fact]
    public async Task SavingOverAFileChangedOnDiskIsRefusedAndCancelShowsItAsItIsNow()
    {
        var path = Path.Combine(_folder, "notes.txt");
        File.WriteAllText(path, "mine");
        await _pane.ShowAsync([Item(path)]);
        await _pane.EditCommand.ExecuteAsync(null);

        File.WriteAllText(path, "theirs");
        // Moving the write time a minute ahead keeps it from matching the time seen when editing
        // began, even if both writes fall in the same clock tick.
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(1));
        _pane.EditText = "mine, edited";
        await _pane.SaveCommand.ExecuteAsync(null);

        Assert.True(_pane.IsEditing);
        Assert.Contains("changed on disk", _pane.EditError);
        // The refused save leaves the other program's content on disk and the editor open with an
        // error.
        Assert.Equal("theirs", File.ReadAllText(path));

        await _pane.CancelEditCommand.ExecuteAsync(null);
        // Cancel shows the file as it now is on disk, not the text from before the edit.
        Assert.Equal("theirs", Assert.IsType<TextPreview>(_pane.Content).Text);
    }

    [Fact]
    public async Task QuickPageTurnsAllCountAndALateFailureLeavesTheNewerPageAlone()
    {
        // Rendering the page at index 1 waits on this source until the test fails it.
        var second = new TaskCompletionSource<byte[]>();
        // The fake document reports five pages and renders every page except index 1 at once as a
        // single byte.
        var document = Fake<IPagedDocument>.Of(("get_PageCount", _ => 5),
            ("RenderPageAsync", args => (int)args[0]! == 1 ? second.Task : Task.FromResult(new byte[] { 1 })));
        var pane = new PreviewPaneViewModel(Fake<IPreviewService>.Of(
            ("LoadAsync", _ => Task.FromResult<PreviewContent>(new PagedPreview(document)))), TimeSpan.Zero) { IsOpen = true };
        var path = Path.Combine(_folder, "pages.pdf");
        Write(path);
        await pane.ShowAsync([Item(path)]);
        var pager = Assert.IsType<PagedPreviewViewModel>(pane.Content);

        // The first turn goes to index 1 and hangs, and its task is kept; the second turn goes on
        // regardless, so both turns count and the pager ends at the third page.
        pane.TryTurnPage(1);
        var late = pager.NextPageCommand.ExecutionTask!;
        pane.TryTurnPage(1);
        Assert.Equal("Page 3 of 5", pager.PageText);

        // The older render fails after a newer page is already shown; its error must not be shown,
        // and the newer page's image must stay.
        second.SetException(new IOException("The page is gone."));
        await late;
        Assert.Null(pager.Error);
        Assert.Equal([1], pager.PageImage);
    }

    [AvaloniaFact]
    public async Task DraggingTheScrollBarLeavesThePreviewReadOnlyWhileAClickInTheTextEdits()
    {
        var path = Path.Combine(_folder, "long.txt");
        // Six hundred lines make the text box scroll, so it has a vertical thumb to drag.
        File.WriteAllLines(path, Enumerable.Range(1, 600).Select(line => $"line {line}"));
        var window = new Avalonia.Controls.Window { Width = 400, Height = 600, Content = new PreviewPaneView { DataContext = _pane } };
        window.Show();
        await _pane.ShowAsync([Item(path)]);
        Dispatcher.UIThread.RunJobs();
        // Only one TextBox is visible once the text preview is shown.
        var text = window.GetVisualDescendants().OfType<TextBox>().Single(box => box.IsEffectivelyVisible);
        var thumb = text.GetVisualDescendants().OfType<Thumb>()
            .First(thumb => thumb.FindAncestorOfType<ScrollBar>()!.Orientation == Orientation.Vertical);

        // The drag starts at the thumb's centre, converted to window coordinates.
        var start = thumb.TranslatePoint(new Point(thumb.Bounds.Width / 2, thumb.Bounds.Height / 2), window)!.Value;
        window.MouseDown(start, MouseButton.Left);
        window.MouseMove(start + new Point(0, 100));
        window.MouseUp(start + new Point(0, 100), MouseButton.Left);
        // A drag that starts no edit leaves ExecutionTask null, so the test waits on a completed
        // task in that case.
        await (_pane.EditCommand.ExecutionTask ?? Task.CompletedTask);
        Assert.False(_pane.IsEditing);

        // A click 40 pixels into the text box lands on the text itself.
        var inText = text.TranslatePoint(new Point(40, 40), window)!.Value;
        window.MouseDown(inText, MouseButton.Left);
        window.MouseUp(inText, MouseButton.Left);
        await _pane.EditCommand.ExecutionTask!;
        Assert.True(_pane.IsEditing);
    }

    [AvaloniaFact]
    public async Task MarkdownShowsEscapedImagesNumbersItemsAroundNestedTasksAndMailsAnEmailAutolink()
    {
        Write(Path.Combine(_folder, "my shot.png"));
        var view = new MarkdownView { DataContext = new MarkdownPreview(
            "![shot](my%20shot.png)\n\n1. First\n   - [ ] sub task\n2. Second\n3. Third\n\n<ann@example.com>\n", _folder, false) };
        new Avalonia.Controls.Window { Content = view }.Show();
        // The test waits for both the layout and the image load before inspecting the visual tree.
        await view.Rendered;
        await view.ImagesLoaded;
        Dispatcher.UIThread.RunJobs();

        Assert.Single(view.GetVisualDescendants().OfType<Image>());
        // List markers are the TextBlocks 22 wide. The nested task item's marker is empty, and the
        // numbering carries on as 2 and 3 after it.
        Assert.Equal(["1.", "", "2.", "3."],
            view.GetVisualDescendants().OfType<TextBlock>().Where(text => text.Width == 22).Select(text => text.Text));
        var link = view.GetVisualDescendants().OfType<TextBlock>().Single(text => text.Classes.Contains("link"));
        // The link shows the bare address, and its tooltip holds the mailto form.
        Assert.Equal(("ann@example.com", "mailto:ann@example.com"), (link.Text, ToolTip.GetTip(link)));
    }

    [Fact]
    public async Task ImageThumbnailFitsTheSquareKeepingItsShape()
    {
        var path = Path.Combine(_folder, "wide.png");
        Write(path);
        using var thumbnails = ThumbnailService.ForThisSystem();

        using var thumbnail = SKBitmap.Decode(await thumbnails.GetThumbnailAsync(path, 64));

        // The 200 by 100 red sample fitted into a 64 square keeps its 2:1 shape, giving 64 by 32
        // with red at the centre.
        Assert.Equal((64, 32), (thumbnail.Width, thumbnail.Height));
        Assert.Equal(SKColors.Red, thumbnail.GetPixel(32, 16));
    }

    private static FileItemViewModel Item(string path) =>
        new(new FileSystemEntry(Path.GetFileName(path), path, false, new FileInfo(path).Length, DateTime.Now));

    /// <summary>
    /// Each case writes a sample that the matching check in EachKindOfFileShowsAsItsPreview
    /// expects; any other extension gets two lines of text.
    /// </summary>
    private static void Write(string path)
    {
        switch (Path.GetExtension(path))
        {
            case ".png":
                using (var bitmap = new SKBitmap(200, 100))
                {
                    bitmap.Erase(SKColors.Red);
                    File.WriteAllBytes(path, bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray());
                }
                break;
            case ".docx":
                using (var word = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document))
                    word.AddMainDocumentPart().Document = new Document(new Body(
                        new Paragraph(new ParagraphProperties(new ParagraphStyleId { Val = "Heading1" }), new Run(new Text("Dear Ann"))),
                        new Paragraph(new Run(new RunProperties(new Bold()), new Text("Thanks"))),
                        new Table(new TableRow(new TableCell(new Paragraph(new Run(new Text("a")))),
                            new TableCell(new Paragraph(new Run(new Text("b"))))))));
                break;
            case ".zip":
                using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
                {
                    // A directory entry is added explicitly so that the archive lists it
                    // separately from the file inside it.
                    zip.CreateEntry("docs/");
                    using var entry = new StreamWriter(zip.CreateEntry("docs/a.txt").Open());
                    entry.Write("a");
                }
                break;
            case ".pdf":
                using (var file = File.Create(path))
                using (var pdf = SKDocument.CreatePdf(file))
                {
                    for (var page = 0; page < 2; page++)
                    {
                        // Two blank blue pages of 100 by 200 points each.
                        pdf.BeginPage(100, 200).Clear(SKColors.Blue);
                        pdf.EndPage();
                    }
                }
                break;
            case ".csv": File.WriteAllText(path, "Name,Age\nAnn,3\nBob,4"); break;
            case ".mp3": File.WriteAllBytes(path, new byte[16]); break;
            default: File.WriteAllText(path, "one\ntwo"); break;
        }
    }
}
