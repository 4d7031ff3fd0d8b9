using System.Collections.Generic;

namespace TorleVan.Core.Models;

/// <summary>Preview of a single spreadsheet sheet.</summary>
public sealed record SheetPreview(string Name, IReadOnlyList<string> Columns, IReadOnlyList<IReadOnlyList<string>> Rows, bool IsTruncated);

/// <summary>Preview of a document as structured blocks.</summary>
public sealed record DocumentPreview(IReadOnlyList<DocumentBlock> Blocks, bool IsTruncated) : PreviewContent;

/// <summary>
/// Base of the block kinds a DocumentPreview holds; each block is either a paragraph of formatted
/// spans or a table of plain cell strings.
/// </summary>
public abstract record DocumentBlock;

/// <summary>
/// A HeadingLevel of 0 means body text rather than a heading; list items are flagged here instead
/// of forming their own block kind.
/// </summary>
public sealed record ParagraphBlock(IReadOnlyList<TextSpan> Spans, int HeadingLevel = 0, bool IsListItem = false) : DocumentBlock;

/// <summary>
/// Each inner list is one row of cell texts; rows need not have equal lengths.
/// </summary>
public sealed record TableBlock(IReadOnlyList<IReadOnlyList<string>> Rows) : DocumentBlock;

/// <summary>A run of text with optional formatting.</summary>
public sealed record TextSpan(string Text, bool Bold = false, bool Italic = false, bool Underline = false);

/// <summary>Wraps an IPagedDocument implementation.</summary>
public sealed record PagedPreview(IPagedDocument Document) : PreviewContent;

/// <summary>Preview of Markdown text.</summary>
public sealed record MarkdownPreview(string Text, string BaseFolder, bool IsTruncated) : PreviewContent;

/// <summary>Preview of image or video file path.</summary>
public sealed record MediaPreview(string FilePath, bool IsVideo) : PreviewContent;
