using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using TorleVan.Core.Models;
using TorleVan.ViewModels;
using Markdig;
using Markdig.Extensions.TaskLists;
using Markdig.Extensions.Tables;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace TorleVan.Desktop.Views.Previews;

/// <summary>
/// Renders a Markdown preview on the native control set.
///
/// Markdig parses the text into a tree of blocks and inlines, and each one
/// becomes a control: prose is a <see cref="SelectableTextBlock"/>, tables are
/// real grids, checkboxes are text, images are a bounded inline and links open
/// in the browser. Fonts, colours and backgrounds all follow the theme through
/// dynamic resources.
///
/// Raw HTML blocks are shown as their tags, not executed.
/// </summary>
public sealed class MarkdownView : UserControl
{
    private static readonly MarkdownPipeline Pipeline =
        new MarkdownPipelineBuilder().UseAdvancedExtensions().Build();

    private static readonly FontFamily Monospace =
        new("Cascadia Mono, Consolas, Menlo, SF Mono, monospace");

    // Font size per heading level; index 0 is unused.
    private static readonly double[] HeadingSizes = [0, 24, 20, 17, 15, 14, 13];

    private string _baseFolder = string.Empty;

    // Kept reachable so a test can await them; never awaited by the control
    // itself, because a broken image reference has no business holding up the
    // rest of the document.
    private readonly List<Task> _imageLoads = [];

    // Decoded pictures of the current document, disposed when the document is
    // replaced.
    private readonly List<Bitmap> _bitmaps = [];

    private int _version;
    private Task _rendered = Task.CompletedTask;

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Each change of document bumps the version; every await below compares against it so a
        // stale render or image load never touches the newer document.
        var version = ++_version;
        _imageLoads.Clear();
        // The old page is detached before its bitmaps are disposed, so no Image control still
        // shows a disposed bitmap.
        Content = null;
        foreach (var bitmap in _bitmaps)
            bitmap.Dispose();
        _bitmaps.Clear();
        _rendered = DataContext is MarkdownPreview preview
            ? RenderAsync(preview, version)
            : Task.CompletedTask;
    }

    /// <summary>The work done for the current document, for tests to await. The control does not need it.</summary>
    internal Task Rendered => _rendered;

    // Caps on how much of a document is turned into controls; a document that
    // hits one is cut and says so rather than stalling.
    internal const int MaxBlocks = 1_000;

    // Per block rather than per document, so a single enormous table fills
    // its share and no more.
    internal const int MaxPerBlock = 200;

    internal const int MaxCodeChars = 5_000;

    // Blocks built between yields to the dispatcher.
    private const int BlocksPerPass = 40;

    private async Task RenderAsync(MarkdownPreview preview, int version)
    {
        MarkdownDocument document;
        try
        {
            // Parsing runs off the UI thread; only building controls has to happen here.
            document = await Task.Run(() => Markdown.Parse(preview.Text, Pipeline));
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            if (version == _version) ShowError();
            return;
        }
        // Another document arrived during the parse, and its own render owns Content now.
        if (version != _version) return;
        // Set only after the version check, so a stale parse cannot point image paths at another
        // folder.
        _baseFolder = preview.BaseFolder;
        var page = new StackPanel { Spacing = 10, Margin = new Thickness(4, 2, 12, 12) };
        var scroller = new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = page,
        };
        Content = scroller;

        // The caps are reset per render because the rendering methods share them through fields.
        _budget = MaxBlocks;
        _cut = false;
        var builtAtLastPass = 0;
        try
        {
            foreach (var block in document)
            {
                // Let the window breathe now and then while a long document builds.
                if (MaxBlocks - _budget - builtAtLastPass >= BlocksPerPass)
                {
                    builtAtLastPass = MaxBlocks - _budget;
                    // An empty callback at Background priority lets input and layout run before
                    // building continues.
                    await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
                    // The document may have changed during the yield.
                    if (version != _version) return;
                }
                // The per-block and per-paragraph allowances start fresh for each top-level block;
                // only _budget spans the whole document.
                _blockBudget = MaxPerBlock;
                _inlinesLeft = MaxParagraphInlines;
                _charsLeft = MaxParagraphChars;
                // Once any cap has cut the output, nothing more is added, so the notice below is
                // the last thing shown.
                if (_cut || !Take()) break;
                page.Children.Add(RenderBlock(block));
            }
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            if (version == _version) ShowError();
            return;
        }

        // A cut by a cap wins over the 1 MB notice, so only one notice appears.
        if (_cut)
            page.Children.Add(
                Themed(new TextBlock { Text = "Showing the beginning of this file.", FontSize = 11, TextWrapping = TextWrapping.Wrap }, "SecondaryTextBrush"));
        else if (preview.IsTruncated)
            page.Children.Add(
                Themed(new TextBlock { Text = "Showing the first 1 MB.", FontSize = 11, TextWrapping = TextWrapping.Wrap }, "SecondaryTextBrush"));
    }

    private void ShowError()
    {
        var message = new TextBlock
        {
            Text = "This file can't be shown.",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        };
        message.Classes.Add("secondary");
        Content = message;
    }

    // State shared by the recursive rendering methods below, rather than
    // threaded through every signature.
    private int _budget;
    private int _blockBudget;
    private bool _cut;

    // Per block, for the same reason as MaxPerBlock.
    private int _inlinesLeft;

    // Bounds what a single paragraph materializes.
    internal const int MaxParagraphInlines = 2_000;
    internal const int MaxParagraphChars = 20_000;
    private int _charsLeft;

    /// <returns>true while another block may be rendered.</returns>
    private bool Take()
    {
        // Either running out marks the document cut; the per-block budget ending inside one table
        // also stops the whole document.
        if (_budget <= 0 || _blockBudget <= 0) { _cut = true; return false; }
        _budget--;
        _blockBudget--;
        return true;
    }

    /// <summary>
    /// Every block kind returns a control, with an empty Border for unknown kinds, so callers can
    /// always add the result.
    /// </summary>
    private Control RenderBlock(Block block) => block switch
    {
        HeadingBlock heading => Heading(heading),
        Markdig.Syntax.ParagraphBlock paragraph => Paragraph(paragraph.Inline),
        ListBlock list => List(list),
        FencedCodeBlock or CodeBlock => Code((LeafBlock)block),
        QuoteBlock quote => Quote(quote),
        ThematicBreakBlock => Themed(new Border
        {
            Height = 1,
            Margin = new Thickness(0, 4),
        }, "DividerBrush", Border.BackgroundProperty),
        Table table => Table(table),
        HtmlBlock html =>
            Themed(
                new SelectableTextBlock
                {
                    Text = Capped(html.Lines.ToString()),
                    FontFamily = Monospace,
                    FontSize = 11,
                    TextWrapping = TextWrapping.Wrap,
                },
                "SecondaryTextBrush"),
        ContainerBlock other => Stack(other),
        _ => new Border(),
    };

    private Control Heading(HeadingBlock heading)
    {
        var text = Paragraph(heading.Inline);
        // Clamped so a level outside 1 to 6 cannot index past the table or hit the unused slot 0.
        text.FontSize = HeadingSizes[Math.Clamp(heading.Level, 1, 6)];
        text.FontWeight = FontWeight.SemiBold;
        // NaN clears the fixed 20 line height from Paragraph so larger heading fonts are not
        // clipped.
        text.LineHeight = double.NaN;
        text.Margin = new Thickness(0, heading.Level <= 2 ? 8 : 4, 0, 0);

        // h1 and h2 get a rule underneath.
        if (heading.Level > 2)
            return text;

        var rule = Themed(new Border { Height = 1, Margin = new Thickness(0, 4, 0, 0) },
            "DividerBrush", Border.BackgroundProperty);
        return new StackPanel { Children = { text, rule } };
    }

    private SelectableTextBlock Paragraph(ContainerInline? inline)
    {
        var text = new SelectableTextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
            LineHeight = 20,
        };
        if (inline is not null)
            AddInlines(text.Inlines!, inline);
        return text;
    }

    private Control List(ListBlock list)
    {
        var panel = new StackPanel { Spacing = 4 };
        // A missing or unparsable start, such as an unordered list, counts from 1.
        var number = int.TryParse(list.OrderedStart, out var start) ? start : 1;

        foreach (var item in list.OfType<ListItemBlock>())
        {
            // Each item costs one unit of budget, on top of its children taken in Stack.
            if (!Take()) break;
            // A task item shows its checkbox in the text, so it gets no marker; the checkbox opens
            // its own first paragraph, and one in a list nested in it doesn't count.
            var firstTask = (item.FirstOrDefault() as Markdig.Syntax.ParagraphBlock)?.Inline?.FirstChild as TaskList;

            // The marker is docked left first so the body takes the remaining width and wraps
            // beside it.
            var marker = new TextBlock
            {
                Text = firstTask is not null
                    ? string.Empty
                    : list.IsOrdered ? $"{number++}." : "•",
                Width        = 22,
                FontSize     = 13,
                TextAlignment = TextAlignment.Right,
                Margin       = new Thickness(0, 0, 8, 0),
            };
            var body = Stack(item);
            DockPanel.SetDock(marker, Dock.Left);
            panel.Children.Add(new DockPanel { Children = { marker, body } });
        }
        return panel;
    }

    private Control Code(LeafBlock block)
    {
        // Trailing newlines are trimmed so the box does not end with a blank line.
        var text = Capped(block.Lines.ToString().TrimEnd('\n', '\r'));
        var code = new SelectableTextBlock
        {
            Text       = text,
            FontFamily = Monospace,
            FontSize   = 12,
        };
        var border = new Border
        {
            CornerRadius = new CornerRadius(6),
            Padding      = new Thickness(12, 10),
            Child = new ScrollViewer
            {
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                VerticalScrollBarVisibility   = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                Content = code,
            },
        };
        return Themed(border, "CodeBackgroundBrush", Border.BackgroundProperty);
    }

    private Control Quote(QuoteBlock quote)
    {
        var inner = Stack(quote);
        // The foreground is inherited by the quoted text blocks through TextElement.
        Themed(inner, "SecondaryTextBrush", TextElement.ForegroundProperty);

        var bar = new Border
        {
            BorderThickness = new Thickness(3, 0, 0, 0),
            Padding         = new Thickness(12, 2, 0, 2),
            Child = inner,
        };
        return Themed(bar, "DividerBrush", Border.BorderBrushProperty);
    }

    private Control Table(Markdig.Extensions.Tables.Table table)
    {
        var rows = table.OfType<TableRow>().ToList();
        // Rows may have different cell counts; the widest row sets the column count.
        var columns = rows.Count == 0 ? 0 : rows.Max(r => r.Count);

        var grid = new Grid();
        for (var c = 0; c < columns; c++)
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

        for (var r = 0; r < rows.Count; r++)
        {
            // Each row costs one unit of budget; cells inside still take units through Stack.
            if (!Take()) break;
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            for (var c = 0; c < rows[r].Count; c++)
            {
                var cell = (TableCell)rows[r][c]!;
                var body = Stack(cell);
                if (rows[r].IsHeader)
                    TextElement.SetFontWeight(body, FontWeight.SemiBold);

                var box = new Border
                {
                    BorderThickness = new Thickness(c == 0 ? 1 : 0, r == 0 ? 1 : 0, 1, 1),
                    Padding = new Thickness(8, 4),
                    Child = body,
                };
                Themed(box, "DividerBrush", Border.BorderBrushProperty);
                Grid.SetRow(box, r);
                Grid.SetColumn(box, c);
                grid.Children.Add(box);
            }
        }

        return new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility   = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = grid,
        };
    }

    private StackPanel Stack(ContainerBlock container)
    {
        var stack = new StackPanel { Spacing = 6 };
        foreach (var child in container)
        {
            if (!Take()) break;
            stack.Children.Add(RenderBlock(child));
        }
        return stack;
    }

    private string Capped(string text)
    {
        if (text.Length <= MaxCodeChars) return text;
        // Marking the cut lets the end-of-page notice appear even though only this text was
        // shortened.
        _cut = true;
        return text.Substring(0, MaxCodeChars);
    }

    // Counts characters and shortens the piece that crosses the boundary: a
    // long paragraph is a handful of inlines and every one of them passed
    // the inline count before its content was looked at.
    private string Spend(string text)
    {
        if (text.Length > _charsLeft)
        {
            // Math.Max guards against a negative allowance; with 5 characters left, a 12-character
            // literal keeps its first 5 and leaves 0.
            text = text.Substring(0, Math.Max(0, _charsLeft));
            _cut = true;
        }
        _charsLeft -= text.Length;
        return text;
    }

    private void AddInlines(InlineCollection target, ContainerInline container)
    {
        foreach (var inline in container)
        {
            // A cut here stops this container's remaining inlines; enclosing loops stop at their
            // next check because the allowances stay exhausted.
            if (_inlinesLeft <= 0 || _charsLeft <= 0) { _cut = true; break; }
            _inlinesLeft--;
            switch (inline)
            {
                case LiteralInline literal:
                    target.Add(new Run(Spend(literal.Content.ToString())));
                    break;
                case EmphasisInline emphasis:
                {
                    // Tilde means strikethrough; otherwise two or more delimiters make bold and
                    // one makes italic.
                    Span span = emphasis.DelimiterChar == '~'
                        ? new Span { TextDecorations = TextDecorations.Strikethrough }
                        : emphasis.DelimiterCount >= 2 ? new Bold() : new Italic();
                    AddInlines(span.Inlines, emphasis);
                    target.Add(span);
                    break;
                }
                case CodeInline code:
                    target.Add(Themed(
                        new Run(Spend(code.Content))
                        {
                            FontFamily = Monospace,
                            FontSize = 12,
                        },
                        "CodeBackgroundBrush", TextElement.BackgroundProperty));
                    break;
                case LinkInline { IsImage: true } image:
                    target.Add(Image(image));
                    break;
                case LinkInline link:
                    // The link label is flattened to its literal text, so emphasis inside it is
                    // dropped.
                    target.Add(Link(link.Url, Spend(string.Concat(
                        link.Descendants<LiteralInline>().Select(l => l.Content.ToString())))));
                    break;
                case AutolinkInline autolink:
                    // Markdig gives an email autolink the bare address, which is opened as mailto:.
                    target.Add(Link(autolink.IsEmail ? "mailto:" + autolink.Url : autolink.Url, autolink.Url));
                    break;
                case TaskList task:
                    target.Add(new Run(task.Checked ? "☑ " : "☐ "));
                    break;
                case LineBreakInline lineBreak:
                    // A soft line break becomes a space so wrapped source lines join.
                    target.Add(lineBreak.IsHard ? new LineBreak() : new Run(" "));
                    break;
                case HtmlInline inlineHtml:
                    target.Add(new Run(inlineHtml.Tag));
                    break;
                case HtmlEntityInline entity:
                    target.Add(new Run(entity.Transcoded.ToString()));
                    break;
                // Nested containers flatten into the same collection, sharing this paragraph's
                // allowances.
                case ContainerInline nested:
                    AddInlines(target, nested);
                    break;
            }
        }
    }

    private Avalonia.Controls.Documents.Inline Link(string url, string text)
    {
        var label = new TextBlock
        {
            Text = string.IsNullOrEmpty(text) ? url : text,
            Cursor = new Cursor(StandardCursorType.Hand),
            TextDecorations = TextDecorations.Underline,
            FontSize = 13,
        };
        Themed(label, "LinkBrush");
        label.Classes.Add("link");
        ToolTip.SetTip(label, url);
        label.PointerPressed += async (_, e) =>
        {
            // Marking handled keeps the press from starting a text selection in the surrounding
            // block.
            e.Handled = true;
            // Only absolute http, https and mailto addresses are launched; any other scheme or
            // relative target does nothing on click.
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
                uri.Scheme is "http" or "https" or "mailto")
                await (TopLevel.GetTopLevel(this)?.Launcher?.LaunchUriAsync(uri) ?? Task.CompletedTask);
        };
        // The label is hosted inline so it can have its own cursor, tooltip and pointer handler.
        return new InlineUIContainer(label) { BaselineAlignment = BaselineAlignment.TextBottom };
    }

    // An image that fails to load degrades to its alt text.
    private Avalonia.Controls.Documents.Inline Image(LinkInline image)
    {
        var alt = string.Concat(image.Descendants<LiteralInline>().Select(l => l.Content.ToString()));
        var fallback = "[" + (alt.Length > 0 ? alt : "image") + "]";
        // A null path means the reference is not a local image, and the alt text is shown.
        var path = PathText.LocalImage(_baseFolder, image.Url);

        if (path is null)
            return Themed(new Run(fallback), "SecondaryTextBrush", TextElement.ForegroundProperty);

        var holder = new ContentControl();
        // The current version is captured so a late load can tell the document moved on.
        _imageLoads.Add(ShowImageAsync(holder, path, fallback, _version));
        return new InlineUIContainer(holder);
    }

    private async Task ShowImageAsync(ContentControl holder, string path, string altText, int version)
    {
        Bitmap? bitmap = null;
        try
        {
            // Decoding runs off the UI thread; a failure leaves the bitmap null and falls back to
            // the alt text.
            bitmap = await Task.Run(() => DecodeImage(path));
        }
        catch (Exception e) when (e is not OutOfMemoryException) { }

        // The document moved on while this was loading.
        if (version != _version)
        {
            bitmap?.Dispose();
            return;
        }

        if (bitmap is null)
        {
            holder.Content = Themed(new TextBlock { Text = altText }, "SecondaryTextBrush");
            return;
        }

        // Tracked so it is disposed when the document is replaced.
        _bitmaps.Add(bitmap);
        holder.Content = new Image
        {
            Source           = bitmap,
            MaxWidth         = 600,
            Stretch          = Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly,
        };
    }

    private static Bitmap? DecodeImage(string path)
    {
        // A missing file yields null rather than an exception, leading to the same alt-text
        // fallback.
        if (!File.Exists(path)) return null;
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        // Decoded to a width of 800, enough for the 600 display cap without keeping full-size
        // pixels.
        return Bitmap.DecodeToWidth(file, 800, BitmapInterpolationMode.HighQuality);
    }

    internal Task ImagesLoaded => Task.WhenAll(_imageLoads);

    /// <summary>
    /// Binds a property of the target to a theme resource, so it follows
    /// theme changes.
    /// </summary>
    private static T Themed<T>(T target, string resourceKey, AvaloniaProperty? property = null)
        where T : AvaloniaObject
    {
        // Prefer the target's own resource scope and fall back to the
        // Application dictionary.
        var observable = target is IResourceHost host
            ? host.GetResourceObservable(resourceKey)
            : Application.Current!.GetResourceObservable(resourceKey);
        // With no property given, the foreground is bound.
        target.Bind(property ?? TextElement.ForegroundProperty, observable);
        return target;
    }
}
