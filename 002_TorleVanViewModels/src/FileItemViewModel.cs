using TorleVan.Core.Abstractions;
using TorleVan.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TorleVan.ViewModels;

/// <summary>
/// One row of the file list: a file or folder plus its display state.
/// Wraps a platform-free <see cref="FileSystemEntry"/> discovery result with the
/// icon, thumbnail, tag and editable-name state the item template's bindings need.
/// </summary>
public sealed partial class FileItemViewModel : ObservableObject
{
    /// <summary>
    /// Shows compares against this reference with ==, so a patched entry still matches only if it
    /// is the same object.
    /// </summary>
    private readonly FileSystemEntry entry;
    private readonly FileIcon icon;

    /// <summary>
    /// Supplies the register's own name for each file, so the name and type
    /// columns match File Explorer and Windows Search. Null falls back to the
    /// built-in approximations.
    /// </summary>
    private readonly IFileTypeService? types;

    /// <summary>
    /// The tags applied to the file, resolved by the view model layer.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TagColors), nameof(HasTags), nameof(HasColorTags), nameof(TagsText))]
    private IReadOnlyList<FileTag> tags = [];

    /// <summary>
    /// The tag colours used by the file list, in display order, without duplicates.
    /// </summary>
    public IReadOnlyList<TagColor> TagColors => Tags.Select(tag => tag.Color).Where(color => color != TagColor.None).Distinct().ToList();

    /// <summary>
    /// True when the file carries at least one tag.
    /// </summary>
    public bool HasTags => Tags.Count > 0;

    /// <summary>
    /// True when the file carries at least one coloured tag.
    /// </summary>
    public bool HasColorTags => Tags.Any(tag => tag.Color != TagColor.None);

    /// <summary>
    /// The tag names in display order, joined for compact details-mode display.
    /// </summary>
    public string TagsText => string.Join(", ", Tags.Select(tag => tag.Name));

    /// <summary>
    /// Tags and EditName are set to empty here so bindings never see null. The type service is
    /// optional, and without it the type column uses the built-in names.
    /// </summary>
    public FileItemViewModel(FileSystemEntry entry, FileIcon icon, IFileTypeService? types = null)
    {
        // The entry and icon are fixed for the row's lifetime, so every property derived from them
        // is stable. Only the thumbnail, icons, tags and rename state change.
        this.entry = entry;
        this.icon = icon;
        this.types = types;
        Tags = [];
        EditName = string.Empty;
    }

    /// <param name="entry">The file or folder this row represents.</param>
    public FileItemViewModel(FileSystemEntry entry)
        : this(entry, FileTypes.GetIcon(entry))
    {
    }

    /// <summary>
    /// The name as listed, which also gives the tooltip its first line and is the basis for
    /// NameStemLength.
    /// </summary>
    public string Name => entry.Name;

    /// <summary>
    /// The item's full path, used for the status bar and properties.
    /// </summary>
    public string FullPath => entry.FullPath;

    /// <summary>
    /// True when the file carries the given tag colour.
    /// </summary>
    public bool HasTag(TagColor color) => Tags.Any(tag => tag.Color == color);

    /// <summary>
    /// True when the entry is hidden.
    /// </summary>
    public bool IsHidden => entry.IsHidden;

    /// <summary>
    /// This is kept apart from IsFolder and IsPackage because IsZip and SizeDisplay both test
    /// IsDirectory.
    /// </summary>
    public bool IsDirectory => entry.IsDirectory;

    /// <summary>
    /// True for a file package folder.
    /// </summary>
    public bool IsPackage => entry.IsPackage;

    /// <summary>
    /// True when the entry is a folder.
    /// </summary>
    public bool IsFolder => entry.IsFolder;

    /// <summary>
    /// This is passed through raw. For a folder its meaning is whatever the entry holds, which is
    /// why SizeDisplay shows nothing for directories.
    /// </summary>
    public long Size => entry.Size;

    /// <summary>
    /// This is the raw time. ModifiedDisplay formats it with the current culture's short date and
    /// time pattern.
    /// </summary>
    public DateTime Modified => entry.LastModified;

    /// <summary>
    /// The built-in icon for the entry's type.
    /// </summary>
    public FileIcon Icon => icon;

    /// <summary>
    /// The row's own preview image. Setting it changes HasOwnIcon, and with it ListIcon, as well as
    /// both Large icons cell flags, so the image that is shown is recomputed from this one change.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasThumbnail), nameof(HasOwnIcon), nameof(ListIcon), nameof(HasListIcon), nameof(ShowsTileTypeIcon), nameof(ShowsTileGlyph))]
    private byte[]? thumbnail;

    /// <summary>
    /// Explorer's system icon for this row - the thumbnail's fallback in list
    /// views. Null when the register has no image for the entry.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ListIcon), nameof(HasListIcon))]
    private byte[]? systemIcon;

    /// <summary>
    /// Explorer's system icon at its large size, in Large icons when no thumbnail
    /// is available.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsTileTypeIcon), nameof(ShowsTileGlyph))]
    private byte[]? systemIconLarge;

    /// <summary>
    /// The icon for the row in list views: its own thumbnail when it has one,
    /// otherwise Explorer's system icon.
    /// </summary>
    public byte[]? ListIcon => HasOwnIcon ? Thumbnail : SystemIcon;

    /// <summary>
    /// Whether <see cref="ListIcon"/> has anything to show.
    /// </summary>
    public bool HasListIcon => ListIcon != null;

    /// <summary>
    /// The Large icons cell's file-type icon: shown while there is no
    /// <see cref="Thumbnail"/> but a large system icon is available.
    /// </summary>
    public bool ShowsTileTypeIcon => !HasThumbnail && SystemIconLarge != null;

    /// <summary>
    /// The Large icons cell's last-resort file-type glyph: shown when there is
    /// neither a thumbnail nor a large system icon.
    /// </summary>
    public bool ShowsTileGlyph => !HasThumbnail && SystemIconLarge == null;

    /// <summary>
    /// The directory listing entry this row wraps - for patching it with
    /// properties the card didn't have (e.g. a file's size).
    /// </summary>
    internal FileSystemEntry Entry => entry;

    /// <summary>
    /// True for .zip archives, which browse as folders.
    /// </summary>
    public bool IsZip => !entry.IsDirectory && entry.Extension.Equals(".zip", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The entry's original path, for tooltips and properties.
    /// </summary>
    public string OriginalPath => entry.OriginalPath;

    /// <summary>
    /// The parent folder's name, appended on its own line by List view's
    /// tooltip. Set only while the list is flat (searching or showing type
    /// results), where the name alone can't tell folders apart.
    /// </summary>
    public string? Folder { get; init; }

    /// <summary>
    /// The tooltip shown over a row - name, plus the folder line while the
    /// list is flat, so the same file in different folders is told apart.
    /// </summary>
    public string ToolTipText => Folder is null ? Name : $"{Name}\n{Folder}";

    /// <summary>
    /// Whether a <see cref="Thumbnail"/> is present.
    /// </summary>
    public bool HasThumbnail => Thumbnail != null;

    /// <summary>
    /// Whether the item's own <see cref="Thumbnail"/> is its icon - package folders
    /// carry one; plain folders don't.
    /// </summary>
    public bool HasOwnIcon => IsPackage && HasThumbnail;

    /// <summary>
    /// Whether <see cref="Thumbnail"/> has already been requested - so re-renders of
    /// an item don't request it again. Not observable.
    /// </summary>
    public bool IsThumbnailRequested { get; internal set; }

    /// <summary>
    /// Cached file-type description, so it is looked up only once.
    /// </summary>
    private string? _typeName;

    /// <summary>
    /// Cached on first read, so a type service that is supplied later, or a change in what it
    /// returns, does not affect an already-read row. The built-in lookup is used when no service
    /// was given or when it returns null.
    /// </summary>
    public string TypeName => _typeName ??= types?.GetTypeName(entry) ?? FileTypes.GetTypeName(entry);

    /// <summary>
    /// The size, in human-readable form - empty for a directory, which has none.
    /// </summary>
    public string SizeDisplay => entry.IsDirectory ? string.Empty : ByteSizeFormatter.Format(entry.Size);

    /// <summary>
    /// The modified date-time, localized.
    /// </summary>
    public string ModifiedDisplay => entry.LastModified.ToString("g", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// True while the row's name is being edited (F2).
    /// </summary>
    [ObservableProperty]
    public partial bool IsRenaming { get; set; }

    /// <summary>
    /// The editable text of the name while renaming.
    /// </summary>
    [ObservableProperty]
    public partial string EditName { get; set; }

    /// <summary>
    /// The length of the name's stem (the part Explorer selects on rename) -
    /// the full length when there is no extension.
    /// </summary>
    public int NameStemLength => entry.Extension.Length is 0 ? Name.Length : Name.Length - entry.Extension.Length;

    /// <summary>
    /// Whether this item wraps a given directory entry — the Details grid uses this
    /// to pick out the matching model item when applying a patch.
    /// </summary>
    internal bool Shows(FileSystemEntry current) => entry == current;
}
