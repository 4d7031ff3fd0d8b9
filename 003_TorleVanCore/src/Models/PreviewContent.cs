namespace TorleVan.Core.Models;

// The pane makes this into whatever its platform draws with. Images don't come pre-rendered:
// only the view that shows one decodes it, to the size it's shown at - the core must not
// know which platform's images those are.
public abstract record PreviewContent;
public sealed record NoPreview(string Message) : PreviewContent;
/// <summary>
/// FilePath is always set; EncodedImage, when present, lets the view decode bytes instead of
/// reading the file.
/// </summary>
public sealed record ImagePreview(string FilePath, byte[]? EncodedImage = null) : PreviewContent;
/// <summary>
/// IsTruncated tells the pane that only the start of the file is shown.
/// </summary>
public sealed record TextPreview(string Text, bool IsCode, bool IsTruncated) : PreviewContent;
public sealed record TablePreview(IReadOnlyList<SheetPreview> Sheets) : PreviewContent;
